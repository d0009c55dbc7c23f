using Contracts.Dto.LocalGit;

namespace Contracts.Dto.Tasks;

/// <summary>
/// Starting or resuming work on a task: the task, its chat thread, the git outcome of opening its branch,
/// and the project's file trees (as on disk, and as the architecture model groups them) with changed files marked.
/// </summary>
public class WorkTaskWithFileTreesResultDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public PlannedTaskDto? Task { get; set; }
    public Guid ThreadId { get; set; }
    public bool NewThread { get; set; }
    public bool ShouldRefreshThread { get; set; }
    public bool HasPendingToolCall { get; set; }
    public string? RefreshThreadToken { get; set; }
    public LocalGitOperationResultDto? GitOperation { get; set; }
    public FileTreeDirectoryDto? PhysicalFileTree { get; set; }
    public FileTreeDirectoryDto? ArchitectureModelFileTree { get; set; }
}

public class MarkTaskInProgressRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
    public string BranchName { get; set; } = string.Empty;
}

public class BeginTaskCompletionReviewRequestDto
{
    public string ThreadId { get; set; } = string.Empty;
}

public class CompleteTaskRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
}

/// <summary>The cloud's answer to completing a task: whether the task branch was merged into main.</summary>
public class CompleteTaskResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}

/// <summary>The outcome of committing a task's branch.</summary>
public class TaskBranchCommitResultDto
{
    public bool Success { get; set; }
    public GitFailureInfoDto? Failure { get; set; }
}
