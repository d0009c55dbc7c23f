/*
 * Message kinds of a conversation history, sharing the base's identity, time and text; only the AI
 * kind adds anything, a list of attachments.
 */
namespace Contracts.Domain.Database.ChatMessages
{
    /// <summary>
    /// A message of a chat thread's conversation history.
    /// </summary>
    public abstract class BaseMessage
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        /// <summary>
        /// UTC, set when the object is built.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        public string Content { get; set; } = string.Empty;
    }

    public class SystemMessage : BaseMessage
    {
    }

    public class AIMessage : BaseMessage
    {
        public List<string> Attachments { get; set; } = new();
    }

    public class ToolCallMessage : BaseMessage
    {
    }
}
