using System;

namespace Contracts.Dto
{
    /// <summary>
    /// Request DTO for rewinding a chat thread
    /// </summary>
    public class RewindChatRequestDto
    {
        /// <summary>
        /// The thread ID to rewind
        /// </summary>
        public string? ThreadId { get; set; }

        /// <summary>
        /// Target message ID to rewind to (that message becomes the last message).
        /// All messages after this message will be deleted.
        /// </summary>
        public System.Guid MessageId { get; set; }
    }
}
