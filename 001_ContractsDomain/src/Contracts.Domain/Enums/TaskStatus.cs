namespace Contracts.Domain.Enums;

/// <summary>
/// Task status in the task planning workflow
/// </summary>
public enum TaskStatus
{
    Planned,
    InProgress,
    MergeBlocked,
    Complete,
    InReview,
    NeedsChanges
}
