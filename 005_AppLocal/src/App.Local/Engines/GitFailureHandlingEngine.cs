/*
 * Turns git failures from task checkout, resume and mark-as-done into two texts: guidance returned
 * to the caller, and a system message posted to a chat thread for the agent. Checkout results are
 * first sorted by their flags (file in use, missing branch). A failure record is then wrapped in
 * an exception and sent down the resume path. Resume and mark-as-done both read the project's
 * conflicted file paths through the git accessor and classify the exception with
 * GitFailureDetector. They then build guidance keyed by the resulting kind and post the agent text
 * through the cloud ChatManager call, swallowing any error from that call. Every result built here
 * has Success false and carries the caller's file trees or build results through unchanged.
 */
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.Chat;
using Contracts.Dto.Tasks;
using App.Local.Accessors;
using App.Local.Utilities;
using App.Local.Utilities.Helpers;

namespace App.Local.Engines;

/// <summary>
/// Kind is the detected failure class. UserGuidance becomes the returned Message.
/// SystemMessageContent is what gets posted to the thread.
/// </summary>
public record GitFailureHandlingResult(GitFailureKind Kind, string UserGuidance, string SystemMessageContent);

/// <summary>
/// Holds no per-call state beyond the two accessors, so one instance can serve successive failures.
/// </summary>
public class GitFailureHandlingEngine
{
    /// <summary>
    /// Used only to post system messages to a thread via the ChatManager AddSystemMessageToThread
    /// method.
    /// </summary>
    private readonly CloudServiceAccessor _cloud;
    /// <summary>
    /// Used only to list conflicted file paths under the project root.
    /// </summary>
    private readonly LocalGitRepositoryAccessor _git;

    private const string CommonAgentInstructions =
        $"Agent instructions:\n" +
        $"- FIRST: Tell the user, in non-technical (non-git) language, that there are conflicting updates that must be reconciled before work can continue.\n" +
        $"- Ask the user for permission to reconcile those updates in this instance (they can say yes/no).\n" +
        $"- Do NOT suggest git commands the agent cannot run (commit/push/pull/stash).\n" +
        $"- Work only by editing files in the working tree.\n" +
        $"- If this is a merge conflict: inspect the repo's conflict list and open those exact files; do not rely on a blind search.\n" +
        $"- After you have the user's permission: propose precise file edits to resolve conflicts and remove markers.\n" +
        $"- If the issue is not resolvable purely by file edits (e.g., rebase-in-progress, detached HEAD, untracked blocking), state exactly what is blocking and what the user must do in git.";

    /// <summary>
    /// Used only for a file-in-use checkout result whose own Message is blank, prefixed there with
    /// GIT_DIRECTORY_IN_USE.
    /// </summary>
    private const string DirectoryInUseFallbackMessage =
        "Project files are in use by another program. Close VS Code, Visual Studio, IntelliJ, terminals (PowerShell/cmd), dev servers (dotnet run, vite), or File Explorer, then retry.";

    public GitFailureHandlingEngine(CloudServiceAccessor cloud, LocalGitRepositoryAccessor git)
    {
        _cloud = cloud;
        _git = git;
    }

    /// <summary>
    /// With conflicts and paths ["a.cs", "b.cs"] the third line reads "ConflictedPaths: a.cs,
    /// b.cs". A null path list yields nothing after the colon rather than throwing.
    /// </summary>
    public string CreateResumeAutoStashPullSystemMessage(TaskBranchCheckoutResultDto result)
    {
        var conflicts = result.AutoStashConflictsAfterApply
            ? $"ConflictsAfterApply: true\nConflictedPaths: {string.Join(", ", result.AutoStashConflictedPaths ?? new List<string>())}"
            : "ConflictsAfterApply: false (stash applied cleanly)";

        return $"Resume Task: auto-stash pull\nStash: {result.AutoStashMessage}\n{conflicts}";
    }

    /// <summary>
    /// Posts only when a thread is known and an auto-stash actually happened; otherwise it returns
    /// without any cloud call.
    /// </summary>
    public async Task TryAppendResumeAutoStashPullMessageAsync(Guid threadId, TaskBranchCheckoutResultDto result)
    {
        if (threadId == Guid.Empty)
        {
            return;
        }

        if (!result.AutoStashPerformed)
        {
            return;
        }

        await TryAppendSystemMessageAsync(threadId, CreateResumeAutoStashPullSystemMessage(result));
    }

    /// <summary>
    /// Checks run in a fixed priority: FileInUse beats MissingBranch, which beats a Failure record,
    /// which beats the generic fallback. Only the Failure branch posts to the thread and fills
    /// Task, ThreadId and NewThread; the other branches return just the file trees.
    /// </summary>
    public async Task<WorkTaskWithFileTreesResultDto> HandleWorkTaskCheckoutFailureAsync(
        TaskBranchCheckoutResultDto result,
        PlannedTaskDto plannedTask,
        ProjectFullDto project,
        TaskRequestDto request,
        FileTreeDirectoryDto physicalFileTree,
        FileTreeDirectoryDto architectureFileTree,
        Guid threadId,
        bool newThread)
    {
        // A caller-supplied Message wins when non-blank; otherwise the fallback text with its
        // GIT_DIRECTORY_IN_USE prefix is used.
        if (result.FileInUse)
        {
            return new WorkTaskWithFileTreesResultDto
            {
                Success = false,
                Message = string.IsNullOrWhiteSpace(result.Message) ? "GIT_DIRECTORY_IN_USE: " + DirectoryInUseFallbackMessage : result.Message,
                PhysicalFileTree = physicalFileTree,
                ArchitectureModelFileTree = architectureFileTree
            };
        }

        if (result.MissingBranch)
        {
            return new WorkTaskWithFileTreesResultDto
            {
                Success = false,
                Message = "GIT_BRANCH_NOT_AVAILABLE: rIDE could not find the task branch on the remote. To continue, you'll need to decide whether to upload your local branch or re-sync from the remote branch if it exists under a different name.",
                PhysicalFileTree = physicalFileTree,
                ArchitectureModelFileTree = architectureFileTree
            };
        }

        // The failure record's message is wrapped in an exception so it is classified and posted
        // exactly as a thrown resume exception would be; a null message becomes an empty one.
        if (result.Failure != null)
        {
            var failureResult = await HandleResumeGitFailureAsync(
                new InvalidOperationException(result.Failure.Message ?? string.Empty),
                plannedTask,
                project,
                request,
                physicalFileTree,
                architectureFileTree,
                threadId,
                newThread);
            return failureResult;
        }

        // Reached when no flag is set and no Failure record exists; the result's own Message is
        // preferred when non-blank.
        return new WorkTaskWithFileTreesResultDto
        {
            Success = false,
            Message = string.IsNullOrWhiteSpace(result.Message)
                ? "GIT_ERROR: Git could not checkout/pull the task branch. Resolve the git state and retry."
                : result.Message,
            PhysicalFileTree = physicalFileTree,
            ArchitectureModelFileTree = architectureFileTree
        };
    }

    /// <summary>
    /// Builds the failure texts, posts the agent text to the most recently updated implementation
    /// thread, and returns guidance with both build results. CommitSha is null and
    /// ShouldRefreshThread is true so the caller reloads the thread.
    /// </summary>
    public async Task<TaskCompletionResultDto> HandleMarkAsDoneGitFailureAsync(
        TaskBranchCommitResultDto result,
        PlannedTaskDto plannedTask,
        ProjectFullDto project,
        BuildResultDto backendBuildDto,
        BuildResultDto frontendBuildDto)
    {
        var projectRoot = ProjectPathHelper.GetProjectRoot(project.Name);
        var conflictedCsv = string.Join(", ", _git.GetConflictedFilePaths(projectRoot));

        // A missing Failure record still yields an exception, with a generic GIT_ERROR message, so
        // classification always has something to inspect.
        var ex = result.Failure == null
            ? new InvalidOperationException("GIT_ERROR: Git operation failed.")
            : new InvalidOperationException(result.Failure.Message ?? string.Empty);

        var failure = CreateMarkAsDoneFailure(ex, conflictedCsv);

        // The empty catch covers both the thread lookup and the cloud call, so a posting problem
        // never prevents the failure result from being returned.
        try
        {
            // Picks the thread with the latest LastUpdated; with no implementation threads the
            // lookup gives Guid.Empty.
            var newestThreadId = plannedTask.ImplementationThreads
                .OrderByDescending(a => a.LastUpdated)
                .FirstOrDefault()?.ThreadId ?? Guid.Empty;

            // Guid.Empty means there is no thread to post to, so posting is skipped.
            if (newestThreadId != Guid.Empty)
            {
                // Same request shape and flag arguments as TryAppendSystemMessageAsync, but posted
                // directly to the newest thread rather than a caller-given one.
                await _cloud.InvokeCloudMethodAsync<AddSystemMessageToThreadResponseDto>(
                    "ChatManager",
                    "AddSystemMessageToThread",
                    new AddSystemMessageToThreadRequestDto
                    {
                        ThreadId = newestThreadId.ToString(),
                        Content = failure.SystemMessageContent
                    },
                    false,
                    false,
                    false);
            }
        }
        catch
        {
        }

        // ThreadId repeats the newest-thread lookup and is null when there are no implementation
        // threads. NewThread is false because this path never creates one.
        return new TaskCompletionResultDto
        {
            Success = false,
            Message = failure.UserGuidance,
            BackendBuild = backendBuildDto,
            FrontendBuild = frontendBuildDto,
            CommitSha = null,
            ThreadId = plannedTask.ImplementationThreads
                .OrderByDescending(a => a.LastUpdated)
                .FirstOrDefault()?.ThreadId.ToString(),
            NewThread = false,
            ShouldRefreshThread = true
        };
    }

    /// <summary>
    /// Classifies the exception, posts up to two system messages in order, and returns guidance
    /// along with the task, thread and file trees the caller passed in. Both posts go through
    /// TryAppendSystemMessageAsync, so an empty threadId sends nothing.
    /// </summary>
    public async Task<WorkTaskWithFileTreesResultDto> HandleResumeGitFailureAsync(
        Exception ex,
        PlannedTaskDto plannedTask,
        ProjectFullDto project,
        TaskRequestDto request,
        FileTreeDirectoryDto physicalFileTree,
        FileTreeDirectoryDto architectureFileTree,
        Guid threadId,
        bool newThread)
    {
        var projectRoot = ProjectPathHelper.GetProjectRoot(project.Name);
        var conflictedCsv = string.Join(", ", _git.GetConflictedFilePaths(projectRoot));

        var failure = CreateResumeFailure(ex, conflictedCsv);

        // A case-insensitive substring match on the stash-apply conflict code adds an extra note.
        // It is posted before the main failure message, so it appears first in the thread.
        if ((ex.Message ?? string.Empty).Contains(GitFailureCodes.ConflictAfterStashApply, StringComparison.OrdinalIgnoreCase))
        {
            await TryAppendSystemMessageAsync(threadId, $"Resume Task: auto-stash pull produced conflicts\nException: {ex.Message}\nAgent instructions:\n- Open the conflicted files listed above and resolve inline conflict markers.\n- After resolving, ensure no conflict markers remain.");
        }

        await TryAppendSystemMessageAsync(threadId, failure.SystemMessageContent);

        return new WorkTaskWithFileTreesResultDto
        {
            Success = false,
            Message = failure.UserGuidance,
            Task = plannedTask,
            ThreadId = threadId,
            NewThread = newThread,
            PhysicalFileTree = physicalFileTree,
            ArchitectureModelFileTree = architectureFileTree
        };
    }

    /// <summary>
    /// Returns without calling the cloud when the thread id is empty or the content is blank. Any
    /// exception from the call is swallowed, so callers cannot tell whether the post succeeded.
    /// </summary>
    public async Task TryAppendSystemMessageAsync(Guid threadId, string content)
    {
        if (threadId == Guid.Empty)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(content))
        {
            return;
        }

        try
        {
            await _cloud.InvokeCloudMethodAsync<AddSystemMessageToThreadResponseDto>(
                "ChatManager",
                "AddSystemMessageToThread",
                new AddSystemMessageToThreadRequestDto
                {
                    ThreadId = threadId.ToString(),
                    Content = content
                },
                false,
                false,
                false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Maps the detected kind to guidance that starts with a code prefix; any kind not listed falls
    /// to the GIT_ERROR text. For example, kind IndexLocked gives "GIT_LOCKED: ..." and a "Kind:
    /// IndexLocked" line in the system message.
    /// </summary>
    public GitFailureHandlingResult CreateResumeFailure(Exception ex, string conflictedFilesCsv)
    {
        var kind = GitFailureDetector.DetectKind(ex);

        string userGuidance = kind switch
        {
            GitFailureKind.MergeConflicts => "GIT_CONFLICT: Your branch has merge conflicts. Resolve them in your editor (look for conflict markers), then retry Resume.",
            GitFailureKind.DirtyWorkingTree => "GIT_DIRTY: You have local changes that block switching/updating the branch. Commit or stash your changes (or revert them) and retry.",
            GitFailureKind.UntrackedBlocking => "GIT_UNTRACKED_BLOCKING: Untracked files would be overwritten by checkout/pull. Move/delete those files, or add/commit them, then retry.",
            GitFailureKind.IndexLocked => "GIT_LOCKED: Git is locked (index.lock). Close other git processes/tools and retry.",
            GitFailureKind.RebaseInProgress => "GIT_REBASE_IN_PROGRESS: A rebase is in progress. Finish or abort the rebase, then retry Resume.",
            GitFailureKind.DetachedHead => "GIT_DETACHED_HEAD: Repository is in detached HEAD. Checkout your task branch and retry Resume.",
            GitFailureKind.AuthOrRemote => "GIT_AUTH_OR_REMOTE_ERROR: Could not reach remote or authenticate. Check your connection and credentials, then retry.",
            GitFailureKind.NonFastForward => "GIT_NON_FAST_FORWARD: The remote branch has new updates that must be brought into your local copy before you can continue. Please sync the branch, resolve any file conflicts, then retry Resume.",
            _ => "GIT_ERROR: Git could not checkout/pull the task branch. Resolve the git state and retry."
        };

        // The conflicted-file list is included for every kind and is empty when git reports no
        // conflicts, unlike the mark-as-done text, which limits it to merge conflicts.
        var systemMessageContent =
            $"Resume Task: git failure\n" +
            $"Kind: {kind}\n" +
            $"User-facing guidance: {userGuidance}\n" +
            $"Exception: {ex.Message}\n\n" +
            $"Agent instructions:\n" +
            $"- FIRST: Tell the user, in non-technical (non-git) language, that there are conflicting updates that must be reconciled before work can continue.\n" +
            $"- Ask the user for permission to reconcile those updates in this instance (they can say yes/no).\n" +
            $"- Do NOT suggest git commands the agent cannot run (commit/push/pull/stash).\n" +
            $"- Work only by editing files in the working tree.\n" +
            $"- If this is a merge conflict: inspect the repo's conflict list and open those exact files; do not rely on a blind search.\n" +
            $"- After you have the user's permission: propose precise file edits to resolve conflicts and remove markers.\n" +
            $"- If the issue is not resolvable purely by file edits (e.g., rebase-in-progress, detached HEAD, untracked blocking), state exactly what is blocking and what the user must do in git.\n" +
            $"- Conflicted files: {conflictedFilesCsv}\n" +
            $"- In each conflicted file, inspect the exact diff blocks (<<<<<<< / ======= / >>>>>>>) and reconcile them.\n" +
            $"- Reconcile intentionally: preserve required behavior from BOTH sides, but remove code that is not desired per the task/workflow intent.\n" +
            $"- Avoid accidental regressions: scan for removed method calls, changed signatures, missing imports, config keys, renamed files, and altered control flow.\n" +
            $"- After resolving, ensure no conflict markers remain.";

        return new GitFailureHandlingResult(kind, userGuidance, systemMessageContent);
    }

    /// <summary>
    /// Same classification as the resume path, but the guidance has no code prefixes and can be
    /// overridden by codes found in the exception message.
    /// </summary>
    public GitFailureHandlingResult CreateMarkAsDoneFailure(Exception ex, string conflictedFilesCsv)
    {
        var kind = GitFailureDetector.DetectKind(ex);

        // Null-guarded copy used only for the code checks below; the system message still uses
        // ex.Message.
        var message = ex.Message ?? string.Empty;

        string userGuidance = kind switch
        {
            GitFailureKind.MergeConflicts => "Git has merge conflicts. Resolve the conflicts, then try Mark as Done again.",
            GitFailureKind.DirtyWorkingTree => "Your working tree has local changes that block this operation. Commit/stash/revert them, then try again.",
            GitFailureKind.UntrackedBlocking => "Untracked files would be overwritten by a git operation. Move/delete/add them, then try again.",
            GitFailureKind.RebaseInProgress => "A rebase is in progress. Finish or abort the rebase, then try again.",
            GitFailureKind.DetachedHead => "Repository is in detached HEAD. Checkout your task branch and try again.",
            GitFailureKind.IndexLocked => "Git is locked (index.lock). Close other git tools/processes and try again.",
            GitFailureKind.AuthOrRemote => "Git remote/authentication failed. Check credentials/network and try again.",
            GitFailureKind.NonFastForward => "Push was rejected (non-fast-forward). Pull/rebase from remote and try again.",
            _ => "Git operation failed. Resolve the git state and try again."
        };

        // These overrides depend only on the message text, not on the detected kind. The
        // main-branch check runs second, so a message holding both codes gets the main-branch
        // wording.
        if (message.Contains(GitFailureCodes.MergeConflicts, StringComparison.OrdinalIgnoreCase))
        {
            userGuidance = "Git has merge conflicts. Resolve the conflicts in the files (<<<<<<< markers), then try Mark as Done again.";
        }

        if (message.Contains(GitFailureCodes.MainMergeConflicts, StringComparison.OrdinalIgnoreCase))
        {
            userGuidance = "Git has merge conflicts between your work and the latest main branch. Resolve the conflicts in the files (<<<<<<< markers), then try Mark as Done again.";
        }

        // For example, kind DirtyWorkingTree gives "(not applicable)" even if git lists conflicted
        // files.
        var conflictsLine = kind == GitFailureKind.MergeConflicts
            ? conflictedFilesCsv
            : "(not applicable)";

        var systemMessageContent =
            $"Mark Task as Done: git failure\n" +
            $"Kind: {kind}\n" +
            $"User-facing guidance: {userGuidance}\n" +
            $"Exception: {ex.Message}\n\n" +
            $"Agent instructions:\n" +
            $"- FIRST: Tell the user, in non-technical (non-git) language, that there are conflicting updates that must be reconciled before the task can be completed.\n" +
            $"- Ask the user for permission to reconcile those updates in this instance (they can say yes/no).\n" +
            $"- Do NOT suggest git commands the agent cannot run (commit/push/pull/stash).\n" +
            $"- Work only by editing files in the working tree.\n" +
            $"- If this is a merge conflict: inspect the repo's conflict list and open those exact files; do not rely on a blind search.\n" +
            $"- Conflicted files (ONLY if Kind=MergeConflicts): {conflictsLine}\n" +
            $"- After you have the user's permission: propose precise file edits to resolve conflicts and remove markers.\n" +
            $"- If the issue is not resolvable purely by file edits, state exactly what is blocking and what the user must do in git.";

        return new GitFailureHandlingResult(kind, userGuidance, systemMessageContent);
    }
}
