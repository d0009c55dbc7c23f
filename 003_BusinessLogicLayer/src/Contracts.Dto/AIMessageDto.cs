/*
 * Carries one AI chat message for serialization. It is built either by the JSON deserializer
 * through the attributed constructor or from a domain AIMessage. Type is set to the class name
 * whichever constructor runs.
 */
using System.Text.Json.Serialization;
using Contracts.Domain.Database.ChatMessages;

namespace Contracts.Dto;

public class AIMessageDto
{
    public string Type { get; }
    public Guid Id { get; }
    public DateTime Timestamp { get; }

    public string Content { get; }
    public List<string> Attachments { get; }

    [JsonConstructor]
    public AIMessageDto(
        Guid id,
        DateTime timestamp,
        string content,
        List<string> attachments)
    {
        Type = nameof(AIMessageDto);
        Id = id;
        Timestamp = timestamp;
        Content = content;
        Attachments = attachments;
    }

    public AIMessageDto(AIMessage aiMessage)
    {
        Type = nameof(AIMessageDto);
        Id = aiMessage.Id;
        Timestamp = aiMessage.Timestamp;
        Content = aiMessage.Content;
        // The spread creates a new list, so adding or removing attachments on the DTO leaves the
        // domain message's collection unchanged.
        Attachments = [..aiMessage.Attachments];
    }
}
