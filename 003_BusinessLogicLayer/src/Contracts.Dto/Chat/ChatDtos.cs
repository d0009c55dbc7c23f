using Contracts.Domain.Enums;

namespace Contracts.Dto.Chat;

public class InitiateChatRequestDto
{
    public Guid ProjectId { get; set; }
    public AgentType AgentType { get; set; }
    public Guid? TaskId { get; set; }
}

public class InitiateChatResponseDto
{
    public bool Success { get; set; }
    public string ThreadId { get; set; } = string.Empty;
}

public class RefreshCodingAgentContextOnResumeRequestDto
{
    public Guid ProjectId { get; set; }
    public string ThreadId { get; set; } = string.Empty;
}

public class RefreshCodingAgentContextOnResumeResponseDto
{
    public bool Success { get; set; }
}

public class GetThreadRequestDto
{
    public string ThreadId { get; set; } = string.Empty;
}

/// <summary>A chat thread; its messages keep the cloud's JSON, each with a "Type" that names its kind.</summary>
public class ThreadDto
{
    public Guid Id { get; set; }
    public List<object> Messages { get; set; } = new();
}

/// <summary>A tool call the agent made; Response stays empty until the tool has answered.</summary>
public class ToolCallMessageDto
{
    public string? Response { get; set; }
}

public class AddSystemMessageToThreadRequestDto
{
    public string ThreadId { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}

public class AddSystemMessageToThreadResponseDto
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
