namespace Contracts.Domain.Enums;

/// <summary>
/// The kind of assignee for a task code responsibility.
/// </summary>
public enum ResponsibilityAssigneeKind
{
    None,
    InternalTeamBucket,
    CodeBuddyUser
}
