namespace Contracts.Dto.Environments;

/// <summary>
/// One streamed item of an environment operation, in both shapes its readers use: the older single step
/// {StepName, Status, Description} and the newer snapshot {EnvironmentName, Steps, ErrorMessage, flags, Completed, Success}.
/// Where Status is not set it follows Completed and Success ("Running", "Succeeded" or "Failed").
/// </summary>
public class EnvironmentOperationProgressDto
{
    private string? _status;

    public string StepName { get; set; } = string.Empty;
    public string Status { get => _status ?? (!Completed ? "Running" : Success ? "Succeeded" : "Failed"); set => _status = value; }
    public string? Description { get; set; }

    public string EnvironmentName { get; set; } = string.Empty;
    public List<EnvironmentOperationStepDto> Steps { get; set; } = new();
    public string? ErrorMessage { get; set; }
    public bool SupabaseTokenExpired { get; set; }
    public bool AzureReauthRequired { get; set; }
    public bool Completed { get; set; }
    public bool Success { get; set; }

    /// <summary>A snapshot: later changes to this progress do not show in it.</summary>
    public EnvironmentOperationProgressDto Clone()
    {
        var copy = (EnvironmentOperationProgressDto)MemberwiseClone();
        copy.Steps = Steps.Select(s => new EnvironmentOperationStepDto { StepName = s.StepName, IsCompleted = s.IsCompleted, ErrorMessage = s.ErrorMessage }).ToList();
        return copy;
    }

    public EnvironmentOperationProgressDto DeepClone() => Clone();

    /// <summary>Marks the operation finished and failed with the message; returns a snapshot.</summary>
    public EnvironmentOperationProgressDto Failed(string? errorMessage)
    {
        ErrorMessage = errorMessage;
        Completed = true;
        Success = false;
        return Clone();
    }

    public EnvironmentOperationProgressDto Abort(string? errorMessage) => Failed(errorMessage);

    public EnvironmentOperationProgressDto SetStepFailure(string? errorMessage) => Failed(errorMessage);

    /// <summary>Marks the operation finished and successful; returns a snapshot.</summary>
    public EnvironmentOperationProgressDto Complete()
    {
        Completed = true;
        Success = true;
        return Clone();
    }

    public EnvironmentOperationProgressDto GetCompleted() => Complete();

    public EnvironmentOperationProgressDto SetCompletion() => Complete();
}

public class EnvironmentOperationStepDto
{
    public string StepName { get; set; } = string.Empty;
    public bool IsCompleted { get; set; }
    public string? ErrorMessage { get; set; }
}
