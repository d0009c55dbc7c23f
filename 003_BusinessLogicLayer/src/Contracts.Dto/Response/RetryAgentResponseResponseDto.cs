namespace Contracts.Dto
{
    /// <summary>
    /// Response DTO for retry agent response operation
    /// </summary>
    public class RetryAgentResponseResponseDto
    {
        /// <summary>
        /// Whether the retry operation was successful
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Error message if the operation failed
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Whether the error was due to token limit being exceeded
        /// </summary>
        public bool IsOutOfTokens { get; set; }
    }
}
