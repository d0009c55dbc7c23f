/*
 * Bundles a project's and its workspace's identifiers and names with the repository, organization,
 * Supabase organization, Azure subscription and tenant identifiers; every string member defaults
 * to empty rather than null.
 */
using System;

namespace Contracts.Dto
{
    public class ProjectProvisioningInfoDto
    {
        public Guid ProjectId { get; set; }
        public Guid WorkspaceId { get; set; }
        public string ProjectName { get; set; } = string.Empty;
        public string ProjectDescription { get; set; } = string.Empty;
        public string GiteaRepoName { get; set; } = string.Empty;
        public string WorkspaceName { get; set; } = string.Empty;
        public string GiteaOrgName { get; set; } = string.Empty;
        public string SupabaseOrganizationId { get; set; } = string.Empty;
        public string AzureSubscriptionId { get; set; } = string.Empty;
        public string AzureTenantId { get; set; } = string.Empty;
    }
}
