namespace Contracts.Dto.Chat;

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
