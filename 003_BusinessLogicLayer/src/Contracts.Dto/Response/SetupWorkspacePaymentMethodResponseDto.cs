namespace Contracts.Dto
{
    /// <summary>
    /// Response containing the setup intent client secret for payment method collection
    /// </summary>
    public class SetupWorkspacePaymentMethodResponseDto
    {
        /// <summary>
        /// Indicates whether the operation was successful
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Error message if the operation failed
        /// </summary>
        public string? Message { get; set; }

        /// <summary>
        /// Payment provider client secret for client-side confirmation
        /// </summary>
        public string? ClientSecret { get; set; }

        /// <summary>
        /// Payment provider setup intent ID for tracking
        /// </summary>
        public string? SetupIntentId { get; set; }
    }
}
