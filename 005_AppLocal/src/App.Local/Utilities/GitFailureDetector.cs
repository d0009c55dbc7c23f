/*
 * Walks an exception and its inner exceptions and gives the first kind a message check recognises.
 * The checks run in a fixed order, and the first match wins, so broad words are tested after
 * narrower ones.
 */
using Contracts.Domain.Enums;

namespace App.Local.Utilities;

/// <summary>
/// Reads what kind of git failure an exception is (LibGit2Sharp or the git CLI), from its type and message.
/// </summary>
public static class GitFailureDetector
{
    public static GitFailureKind DetectKind(Exception ex)
    {
        // The outermost exception is tried first; an inner one is read only while every outer one
        // gave Unknown.
        for (var e = ex; e != null; e = e.InnerException)
        {
            var kind = DetectFromMessage(e);
            if (kind != GitFailureKind.Unknown) return kind;
        }
        return GitFailureKind.Unknown;
    }

    private static GitFailureKind DetectFromMessage(Exception ex)
    {
        // Lower-casing makes every check case-insensitive, and a null message is treated as empty.
        var msg = (ex.Message ?? string.Empty).ToLowerInvariant();
        bool Has(string s) => msg.Contains(s);

        if (ex is LibGit2Sharp.NonFastForwardException || Has("non-fast-forward") || Has("non-fastforwardable") || Has("fetch first"))
            return GitFailureKind.NonFastForward;
        // This comes before the locked-files check, so "permission denied (publickey" is an
        // authentication failure, not a locked file.
        if (Has("authentication") || Has("401") || Has("403") || Has("too many redirects") || Has("could not read username") || Has("permission denied (publickey"))
            return GitFailureKind.RemoteAuthenticationRequired;
        // This must stay above the dirty-tree check, which also matches "would be overwritten".
        if (Has("untracked") && Has("would be overwritten"))
            return GitFailureKind.GitUntrackedFileWouldBeOverwritten;
        if (Has("used by another process") || Has("access is denied") || Has("permission denied") || Has("could not rmdir"))
            return GitFailureKind.GitWouldOverwriteLockedFiles;
        if (Has("index.lock"))
            return GitFailureKind.IndexLocked;
        if (Has("rebase") && (Has("in progress") || Has("apply")))
            return GitFailureKind.GitRebaseApplyInProgress;
        if (ex is LibGit2Sharp.CheckoutConflictException || Has("would be overwritten") || Has("conflicts prevent checkout") || Has("local changes"))
            return GitFailureKind.DirtyWorkingTree;
        if (Has("conflict") || Has("unmerged"))
            return GitFailureKind.GitMergeConflicts;
        if (Has("detached head"))
            return GitFailureKind.DetachedHead;
        // "remote" is the broadest word, so it is tested last; "remote: authentication failed" has
        // already matched as an authentication failure.
        if (Has("remote") || Has("could not resolve host") || Has("failed to connect") || Has("unable to access"))
            return GitFailureKind.AuthOrRemote;
        return GitFailureKind.Unknown;
    }
}
