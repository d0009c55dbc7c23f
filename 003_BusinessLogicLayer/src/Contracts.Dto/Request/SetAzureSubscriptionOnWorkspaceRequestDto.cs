/*
 * Assigns an Azure subscription, by id and name, and its tenant to a workspace; the strings
 * default to empty.
 */
using Contracts.Domain;
using System;

namespace Contracts.Dto
{
    public class SetAzureSubscriptionOnWorkspaceRequestDto
    {
        public Guid WorkspaceId { get; set; }
        public string AzureSubscriptionId { get; set; } = string.Empty;
        public string AzureSubscriptionName { get; set; } = string.Empty;
        public string AzureTenantId { get; set; } = string.Empty;
    }
}
