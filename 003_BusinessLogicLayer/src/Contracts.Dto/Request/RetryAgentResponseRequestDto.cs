namespace Contracts.Dto
{
    /// <summary>
    /// Request DTO for retrying an agent response in a task thread
    /// </summary>
    public class RetryAgentResponseRequestDto
    {
        /// <summary>
        /// The thread ID where the retry response should be generated
        /// </summary>
        public string ThreadId { get; set; } = string.Empty;

        /// <summary>
        /// Optional model to use (gpt-4, gpt-4-turbo, gpt-5, gpt-5-mini, gpt-5-nano, gpt-5-pro, gpt-5-codex)
        /// </summary>
        public string? Model { get; set; }

        /// <summary>
        /// Optional reasoning effort level (minimal, low, medium, high) - only supported by GPT-5 models
        /// </summary>
        public string? ReasoningEffort { get; set; }

        /// <summary>
        /// Optional verbosity level (low, medium, high) - only supported by GPT-5 models
        /// </summary>
        public string? Verbosity { get; set; }
    }
}
