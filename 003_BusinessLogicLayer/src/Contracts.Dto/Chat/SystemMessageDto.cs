using Contracts.Domain.Database.ChatMessages;
using System.Text.Json.Serialization;

namespace Contracts.Dto
{
    /// <summary>
    /// DTO for system messages that contains the essential information for polymorphic serialization
    /// </summary>
    public class SystemMessageDto
    {
        public string Type { get; }
        public string Content { get; }

        [JsonConstructor]
        public SystemMessageDto(string content)
        {
            Type = nameof(SystemMessageDto);
            Content = content;
        }

        public SystemMessageDto(SystemMessage message)
        {
            Type = nameof(SystemMessageDto);
            Content = message.Content;
        }
    }
}
