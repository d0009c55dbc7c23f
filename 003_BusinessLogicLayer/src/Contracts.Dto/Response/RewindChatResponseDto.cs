using System.Collections.Generic;

namespace Contracts.Dto
{
    /// <summary>
    /// Response DTO for rewind chat operation.
    /// Contains the updated thread messages after rewinding the thread.
    /// </summary>
    public class RewindChatResponseDto
    {
        /// <summary>
        /// Indicates whether the rewind operation was successful.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// The updated list of messages in the thread after rewinding.
        /// </summary>
        public List<object> Messages { get; set; } = new();

        /// <summary>
        /// Error message if the operation failed.
        /// </summary>
        public string? ErrorMessage { get; set; }
    }
}
