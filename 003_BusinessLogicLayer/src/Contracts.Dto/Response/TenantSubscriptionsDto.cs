/*
 * Groups an Azure tenant with its subscriptions; both start as empty objects, and ErrorMessage is
 * null unless set.
 */
using Contracts.Domain;
using Contracts.Domain.Enums;
using System.Collections.Generic;

namespace Contracts.Dto
{
    public class TenantSubscriptionsDto
    {
        public AzureTenantDto Tenant { get; set; } = new AzureTenantDto();
        public List<SubscriptionDto> Subscriptions { get; set; } = new List<SubscriptionDto>();
        public string? ErrorMessage { get; set; }
    }
}
