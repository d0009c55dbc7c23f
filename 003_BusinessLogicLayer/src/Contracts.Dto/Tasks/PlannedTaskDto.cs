namespace Contracts.Dto.Tasks;

/// <summary>
/// A planned task as the cloud's TaskManager hands it out.
/// </summary>
public class PlannedTaskDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string BranchName { get; set; } = string.Empty;
    public Guid? AssignedToUserId { get; set; }
    public List<TaskThreadDto> ImplementationThreads { get; set; } = new();
    public Contracts.Domain.Enums.TaskStatus Status { get; set; }
    public List<ConfigDiffDto>? ConfigDiffs { get; set; } = new();
    public List<TaskReviewCommentDto> ReviewComments { get; set; } = new();
}

public class TaskThreadDto
{
    public Guid ThreadId { get; set; }
    public DateTime LastUpdated { get; set; }
}

/// <summary>A reviewer's comment on a task's file; once resolved, the commit that resolved it.</summary>
public class TaskReviewCommentDto
{
    public string? FilePath { get; set; }
    public string? FileName { get; set; }
    public bool IsResolved { get; set; }
    public string? ResolvedCommitSha { get; set; }
    public DateTime? ResolvedTimestamp { get; set; }
}
