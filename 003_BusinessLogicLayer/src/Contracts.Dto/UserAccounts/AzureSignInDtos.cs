/*
 * Request and response shapes for Azure sign-in: an auth URL, for any tenant or a named one, the
 * OAuth callback URL handed back, an access check, and the subscriptions found, both flat and
 * grouped per tenant.
 */
using System.Collections.Generic;

namespace Contracts.Dto
{
    public class GetAzureAuthUrlResponseDto
    {
        public string Url { get; set; } = string.Empty;
    }

    public class GetAzureAuthUrlForTenantRequestDto
    {
        /// <summary>
        /// Nullable, so a request may name no tenant.
        /// </summary>
        public string? TenantId { get; set; }
    }

    public class AzureOAuthCallbackRequestDto
    {
        public string CallbackUrl { get; set; } = string.Empty;
    }

    public class EnsureAzureAccessRequestDto
    {
        public string? TenantId { get; set; }
    }

    public class AuthenticateAzureResponseDto
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Both lists start empty, so a response built without them still hands callers non-null
        /// collections.
        /// </summary>
        public List<SubscriptionDto> Subscriptions { get; set; } = new();
        public List<TenantSubscriptionsDto> TenantSubscriptions { get; set; } = new();
    }

    public class UpdateMicrosoftAccountInfoRequestDto
    {
        public string UserId { get; set; } = string.Empty;
        public string MicrosoftId { get; set; } = string.Empty;
    }
}
