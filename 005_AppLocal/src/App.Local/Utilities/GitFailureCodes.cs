namespace App.Local.Utilities;

/// <summary>
/// Canonical failureCode values returned on the wire across Local/UI boundary
/// (rIDE.Local API DTOs, UiLocalClient results, and UI state/labels).
/// </summary>
public static class GitFailureCodes
{
    // Merge/Conflict
    public const string MergeConflicts = "GIT_MERGE_CONFLICTS";
    /// <summary>
    /// The string values, not the constant names, are what crosses the boundary, so changing one
    /// breaks any side still sending or matching the old text.
    /// </summary>
    public const string MainMergeConflicts = "GIT_MAIN_MERGE_CONFLICTS";
    public const string MergeInProgress = "GIT_MERGE_IN_PROGRESS";
    public const string ConflictPreventsCheckout = "GIT_CONFLICT_PREVENTS_CHECKOUT";
    public const string ConflictAfterStashApply = "GIT_CONFLICT_AFTER_STASH_APPLY";

    // Checkout / filesystem
    public const string DirectoryInUse = "GIT_DIRECTORY_IN_USE";
    public const string CheckoutFailed = "GIT_CHECKOUT_FAILED";
    public const string BranchNotAvailable = "GIT_BRANCH_NOT_AVAILABLE";

    // General Local failure vocabulary
    public const string Conflict = "GIT_CONFLICT";
    /// <summary>
    /// Each value must stay distinct from every other here, or two failures become
    /// indistinguishable to the receiver.
    /// </summary>
    public const string Dirty = "GIT_DIRTY";
    public const string UntrackedBlocking = "GIT_UNTRACKED_BLOCKING";
    public const string Locked = "GIT_LOCKED";
    public const string RebaseInProgress = "GIT_REBASE_IN_PROGRESS";
    public const string DetachedHead = "GIT_DETACHED_HEAD";
    public const string AuthOrRemoteError = "GIT_AUTH_OR_REMOTE_ERROR";
    public const string NonFastForward = "GIT_NON_FAST_FORWARD";
    public const string Error = "GIT_ERROR";
}
