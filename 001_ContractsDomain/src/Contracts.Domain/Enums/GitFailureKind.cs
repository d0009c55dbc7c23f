namespace Contracts.Domain.Enums;

/// <summary>
/// What made a git operation fail, as GitFailureDetector reads it from the exception.
/// </summary>
public enum GitFailureKind
{
    Unknown,
    GitMergeConflicts,
    GitRebaseApplyInProgress,
    GitUntrackedFileWouldBeOverwritten,
    GitWouldOverwriteLockedFiles,
    RemoteAuthenticationRequired,
    MergeConflicts,
    DirtyWorkingTree,
    UntrackedBlocking,
    IndexLocked,
    RebaseInProgress,
    DetachedHead,
    AuthOrRemote,
    NonFastForward
}

/// <summary>
/// A handled git failure as LocalGitRepositoryAccessor reports it to the front end.
/// </summary>
public enum LocalGitFailureKind
{
    GitWouldOverwriteLockedFiles,
    GitUntrackedFileWouldBeOverwritten
}

public enum LocalGitOperationResultKind
{
    Success,
    HandledFailure,
    ConflictedNeedsResolution
}

public enum LocalGitConflictKind
{
    MergeInProgressConflict,
    BranchUpdatedConflict,
    Checkout
}

public enum GitCheckoutBlockedCtaKind
{
    SaveFlow,
    OpenTask,
    AbortTask
}
