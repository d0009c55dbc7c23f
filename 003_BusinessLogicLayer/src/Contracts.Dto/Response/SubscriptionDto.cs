namespace Contracts.Dto
{
    /// <summary>
    /// Represents a subscription with its basic information
    /// </summary>
    public class SubscriptionDto
    {
        /// <summary>
        /// The unique identifier for the subscription
        /// </summary>
        public string SubscriptionId { get; set; } = string.Empty;

        /// <summary>
        /// The display name of the subscription
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;
    }
}
