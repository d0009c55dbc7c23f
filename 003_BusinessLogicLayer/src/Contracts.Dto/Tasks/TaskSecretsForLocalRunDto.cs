namespace Contracts.Dto.Tasks;

public class GetTaskSecretsForLocalRunRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
}

/// <summary>Environment variables a task's local run gets: the backend process's and the frontend's VITE_* ones.</summary>
public class TaskSecretsForLocalRunDto
{
    public Dictionary<string, string>? BackEndEnvVars { get; set; }
    public Dictionary<string, string>? FrontEndEnvVars { get; set; }
}
