/*
 * Reports the outcome of a branch checkout. Git failure details sit in a separate
 * GitFailureInfoDto, typed by GitFailureKind, next to the fields that describe the automatic
 * stash.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Tasks;

/// <summary>
/// The outcome of opening a task's branch in the local repository.
/// </summary>
public class TaskBranchCheckoutResultDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public GitFailureInfoDto? Failure { get; set; }
    public bool AutoStashPerformed { get; set; }
    public string? AutoStashMessage { get; set; }
    public bool AutoStashConflictsAfterApply { get; set; }
    /// <summary>
    /// Nullable, unlike the bool flags around it, so callers check for null before reading the
    /// paths.
    /// </summary>
    public List<string>? AutoStashConflictedPaths { get; set; }
    public bool FileInUse { get; set; }
    public bool MissingBranch { get; set; }
}

public class GitFailureInfoDto
{
    public GitFailureKind Kind { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Both strings start empty instead of null, unlike the nullable Message on the checkout
    /// result.
    /// </summary>
    public string DiagnosticDetails { get; set; } = string.Empty;
}
