namespace Contracts.Dto;

public class OperationResultDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// One invocation that the service invoker served, as it is logged to the cloud's InsightsManager.
/// </summary>
public class LogInvocationRequestDto
{
    public string ManagerName { get; set; } = string.Empty;
    public string MethodName { get; set; } = string.Empty;
    public bool Succeeded { get; set; }
    public long DurationMs { get; set; }
    public string? ErrorMessage { get; set; }
}
