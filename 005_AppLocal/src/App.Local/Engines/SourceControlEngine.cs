/*
 * Runs a user's local git operations on task branches and reports their conflicts back to the
 * cloud service. Each git call is wrapped in WithValidGitPassword, which reads the user's stored
 * git password or has one reset through the cloud, and retries once with a new password when
 * authentication fails. Failed operations that end in a conflict needing resolution are turned
 * into a system message for a chat thread; these diagnostics are best-effort and never change the
 * git result returned. Opening a task branch can also look up the task behind a conflicting
 * branch, or abort a blocking merge and try again once. Separately, a starter-kit folder tree can
 * be copied into a repository, skipping build and tooling folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.Local.Accessors;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.Chat;
using Contracts.Dto.LocalGit;
using Contracts.Dto.Tasks;

namespace App.Local.Engines
{
    public partial class SourceControlEngine
    {
        /// <summary>
        /// Git accessor that does the actual repository work; every public git method here hands it
        /// the password obtained by WithValidGitPassword.
        /// </summary>
        private readonly LocalGitRepositoryAccessor _git;
        private readonly CloudServiceAccessor _cloudServiceAccessor;
        private readonly LocalAppConfiguration _config;
        private readonly LocalUserContextService _userContextService;
        private readonly LocalizerFactory _localizerFactory;

        /// <summary>
        /// All dependencies are injected and stored without null checks; a null one only fails when
        /// a method first uses it.
        /// </summary>
        public SourceControlEngine(
            LocalGitRepositoryAccessor gitAccessor, 
            CloudServiceAccessor cloudServiceAccessor,
            LocalAppConfiguration config,
            LocalUserContextService userContextService,
            LocalizerFactory localizerFactory)
        {
            _git = gitAccessor;
            _cloudServiceAccessor = cloudServiceAccessor;
            _config = config;
            _userContextService = userContextService;
            _localizerFactory = localizerFactory;
        }

        /// <summary>
        /// Shared bullet list placed inside every conflict system message; the per-conflict bullets
        /// appended after it continue the same list.
        /// </summary>
        private const string CommonAgentInstructions =
            "Agent instructions:\n" +
            "- FIRST: Tell the user, in non-technical (non-git) language, that there are conflicting updates that must be reconciled before work can continue.\n" +
            "- Ask the user for permission to reconcile those updates in this instance (they can say yes/no).\n" +
            "- Do NOT suggest git commands the agent cannot run (commit/push/pull/stash).\n" +
            "- Work only by editing files in the working tree.\n" +
            "- If this is a merge conflict: inspect the repo's conflict list and open those exact files; do not rely on a blind search.\n" +
            "- After you have the user's permission: propose precise file edits to resolve conflicts and remove markers.\n" +
            "- If the issue is not resolvable purely by file edits (e.g., rebase-in-progress, detached HEAD, untracked blocking), state exactly what is blocking and what the user must do in git.";

        private static string CreateConflictSystemMessageFromGitResult(string operationDisplayName, string branchName, LocalGitOperationResultDto gitResult)
        {
            // A null Conflict or a null Files list yields an empty string here, so the message
            // still builds; files a.cs and b.cs give "a.cs, b.cs".
            var files = gitResult.Conflict?.Files?.Select(f => f.Path);
            var conflicted = string.Join(", ", files ?? Enumerable.Empty<string>());
            // A blank user message from git is replaced by a fixed default guidance line, so the
            // message never has an empty guidance field.
            var userMessage = string.IsNullOrWhiteSpace(gitResult.UserMessage)
                ? "GIT_CONFLICT: Conflicting updates were detected. Resolve conflicts in the listed files, then retry."
                : gitResult.UserMessage;
            return
                $"{operationDisplayName}: git conflicts\n" +
                $"Branch: {branchName}\n" +
                $"User-facing guidance: {userMessage}\n" +
                $"ResultKind: {gitResult.Kind}\n\n" +
                CommonAgentInstructions + "\n" +
                $"- Conflicted files: {conflicted}\n" +
                "- After resolving, ensure no conflict markers remain.";
        }

        public async Task TryAppendSystemMessageAsync(Guid threadId, string content)
        {
            // An empty thread id, the default that callers pass when no diagnostics thread exists,
            // means there is nowhere to post, so nothing is sent.
            if (threadId == Guid.Empty) return;
            if (string.IsNullOrWhiteSpace(content)) return;
            // Any failure of the cloud call, including network or serialization errors, is
            // swallowed so that a git result is never lost because posting failed.
            try
            {
                await _cloudServiceAccessor.InvokeCloudMethodAsync<AddSystemMessageToThreadResponseDto>(
                    managerName: "ChatManager",
                    methodName: "AddSystemMessageToThread",
                    requestPayload: new AddSystemMessageToThreadRequestDto
                    {
                        ThreadId = threadId.ToString(),
                        Content = content
                    });
            }
            catch
            {
                // Best-effort only; diagnostics must never alter git behavior.
            }
        }

        public async Task TryAppendConflictSystemMessageAsync(Guid threadId, string operationDisplayName, string branchName, LocalGitOperationResultDto gitResult)
        {
            // Posts only for a conflict that needs resolution; a null result or any other failure
            // kind, such as an auth or network error, posts nothing.
            if (threadId == Guid.Empty) return;
            if (gitResult == null) return;
            if (gitResult.Kind != LocalGitOperationResultKind.ConflictedNeedsResolution) return;
            var content = CreateConflictSystemMessageFromGitResult(operationDisplayName, branchName, gitResult);
            await TryAppendSystemMessageAsync(threadId, content);
        }

        public void CopyStarterKitToRepo(string targetRepoDirectory)
        {
            CopyStarterKitToRepo(targetRepoDirectory, null);
        }

        /// <summary>
        /// A blank override falls back to the configured starter-kit path; whatever path is chosen
        /// must already exist or the copy throws.
        /// </summary>
        public void CopyStarterKitToRepo(string targetRepoDirectory, string starterKitPathOverride)
        {
            // Folder names are matched case-insensitively at every depth, so a nested "Bin" or
            // "src/node_modules" is skipped as well as top-level ones.
            var excludedDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".git",
                "node_modules",
                "bin",
                "obj",
                ".next",
                ".turbo",
                "dist",
                ".cache"
            };

            var excludedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".DS_Store",
                "Thumbs.db"
            };

            var sourcePath = string.IsNullOrWhiteSpace(starterKitPathOverride)
                ? _config.StarterKitPath
                : starterKitPathOverride!;
            // Existing files in the target with the same name are overwritten; files already in
            // the target that the source lacks are left untouched.
            CopyDirectoryFiltered(sourcePath, targetRepoDirectory, excludedDirs, excludedFiles, overwrite: true);
        }

        /// <summary>
        /// Recursive depth-first copy: files of the current folder first, then each non-excluded
        /// subfolder through a call to itself with the same exclusion sets.
        /// </summary>
        private void CopyDirectoryFiltered(
            string sourceDir,
            string destDir,
            HashSet<string> excludedDirs,
            HashSet<string> excludedFiles,
            bool overwrite)
        {
            var localizer = _localizerFactory.Create();
            var dir = new DirectoryInfo(sourceDir);
            // A missing source folder throws a localized DirectoryNotFoundException before
            // anything in the destination is created.
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(string.Format(localizer.T(LocalStringKey.SourceControl_SourceDirectoryNotFound), sourceDir));
            }

            // The destination folder is created even when every file in it is excluded, so empty
            // folders from the source are reproduced.
            Directory.CreateDirectory(destDir);

            foreach (var file in dir.GetFiles())
            {
                // Exclusion compares only the bare file name, so ".DS_Store" is skipped wherever
                // it appears in the tree.
                if (excludedFiles.Contains(file.Name)) continue;
                var targetPath = Path.Combine(destDir, file.Name);
                file.CopyTo(targetPath, overwrite);
            }

            foreach (var sub in dir.GetDirectories())
            {
                if (excludedDirs.Contains(sub.Name)) continue;
                var targetSub = Path.Combine(destDir, sub.Name);
                CopyDirectoryFiltered(sub.FullName, targetSub, excludedDirs, excludedFiles, overwrite);
            }
        }

        public async Task<RepositoryDto> CreateRemoteRepoAsync(CreateRepoRequestDto req)
        {
            // Forwards the request to the cloud project manager and returns its repository result
            // as-is, without checking it for null.
            var repo = await _cloudServiceAccessor.InvokeCloudMethodAsync<RepositoryDto>("ProjectManager", "CreateRemoteRepoAsync", req, false, false, false);
            return repo;
        }

        /// <summary>
        /// Optional diagnostics-only enrichment: tells the UI to offer "Open Task" CTA and a navigation id
        /// when checkout is blocked by a conflict on another branch whose task can be looked up.
        /// Does not participate in git decisions or emit system messages.
        /// </summary>
        private async Task EnrichCheckoutBlockedRoutingAsync(
            Guid projectId,
            string intendedBranchName,
            LocalGitOperationResultDto gitResult)
        {
            // Works only on a failed conflict result that names a conflicting branch; every other
            // result leaves the routing fields untouched.
            if (gitResult == null || gitResult.Success) return;
            if (gitResult.Kind != LocalGitOperationResultKind.ConflictedNeedsResolution) return;
            if (gitResult.Conflict == null) return;
            if (string.IsNullOrWhiteSpace(gitResult.Conflict.BranchName)) return;
            // Names are trimmed and compared case-insensitively, so a conflict on "Task-7 " counts
            // as the same branch as "task-7".
            if (string.Equals(gitResult.Conflict.BranchName.Trim(), intendedBranchName.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // Same-branch conflicts must not suggest switching to another task.
                return;
            }

            try
            {
                var taskByBranch = await _cloudServiceAccessor.InvokeCloudMethodAsync<GetTaskByBranchNameResponseDto>(
                    managerName: "TaskManager",
                    methodName: "GetTaskByBranchName",
                    requestPayload: new GetTaskByBranchNameRequestDto
                    {
                        ProjectId = projectId,
                        BranchName = gitResult.Conflict.BranchName
                    });

                if (taskByBranch?.Task == null) return;

                // The related task id is recorded for any found task, but the Open Task action is
                // set only when that task is Complete; for other statuses the existing CtaKind is
                // kept.
                gitResult.RelatedTaskId = taskByBranch.Task.Id.ToString();
                gitResult.CtaKind = taskByBranch.Task.Status switch
                {
                    Contracts.Domain.Enums.TaskStatus.Complete => GitCheckoutBlockedCtaKind.OpenTask,
                    _ => gitResult.CtaKind
                };
            }
            catch
            {
                // Best-effort only; never alter git outcomes.
            }
        }

        public async Task<LocalGitOperationResultDto> OpenTaskBranchForWorkAsync(
            string repoPath,
            string branchName,
            string giteaUsername,
            string stashMarker,
            Guid projectId,
            Guid diagnosticsThreadId = default,
            string operationDisplayName = "Work Task (open branch)",
            string remoteName = "origin")
        {
            // The localizer is created up front because it is needed for the success message after
            // a retry.
            var localizer = await _localizerFactory.CreateAsync();
            var openResult = new LocalGitOperationResultDto();
            // Uses the signed-in user's id; a missing user id throws here before any git work
            // starts.
            await WithValidGitPassword(_userContextService.UserId!.Value, async (giteaPassword) =>
            {
                openResult = _git.OpenBranchResult(repoPath, branchName, giteaUsername, giteaPassword, stashMarker, remoteName);
                return true;
            });

            // Enrichment runs before the retry decision because a recorded Open Task action
            // suppresses the abort-and-retry below.
            await EnrichCheckoutBlockedRoutingAsync(projectId, intendedBranchName: branchName, openResult);

            // If checkout is blocked by a checkout conflict on another branch, abort the merge and retry once.
            var shouldAbortAndRetryOnce =
                !openResult.Success &&
                openResult.Kind == LocalGitOperationResultKind.ConflictedNeedsResolution &&
                openResult.Conflict?.Kind == LocalGitConflictKind.Checkout &&
                !string.IsNullOrWhiteSpace(openResult.Conflict?.BranchName) &&
                !string.Equals(openResult.Conflict.BranchName.Trim(), branchName.Trim(), StringComparison.OrdinalIgnoreCase);

            // Do not apply abort-retry when EnrichCheckoutBlockedRoutingAsync already offers an Open Task CTA.
            var hasOpenTaskCta =
                openResult?.CtaKind != null &&
                !string.IsNullOrWhiteSpace(openResult.RelatedTaskId);

            // Example: opening "task-7" blocked by a checkout conflict on "task-3" whose task is
            // not Complete leaves CtaKind unset, so the merge is aborted and the open retried
            // once; if "task-3" is Complete, the Open Task action stands and no retry happens.
            if (shouldAbortAndRetryOnce && !hasOpenTaskCta)
            {
                // The blocking branch name is captured now because openResult is replaced by the
                // retry's result.
                var conflictedBranch = openResult.Conflict!.BranchName;

                await WithValidGitPassword(_userContextService.UserId!.Value, async (giteaPassword) =>
                {
                    // If authentication fails and WithValidGitPassword retries, this whole step
                    // runs again, so the abort is repeated before the second open.
                    _git.AbortMergeResult(repoPath);
                    openResult = _git.OpenBranchResult(repoPath, branchName, giteaUsername, giteaPassword, stashMarker, remoteName);
                    return true;
                });

                if (openResult.Success)
                {
                    // On success the user is told which branch's merge was aborted, so discarded
                    // merge state is not silent.
                    openResult.UserMessage = string.Format(localizer.T(LocalStringKey.SourceControl_AbortedMergeToUnblockTask), conflictedBranch);
                }
                else
                {
                    // A failed retry is enriched again, since its conflict can point at a
                    // different branch than the first attempt.
                    await EnrichCheckoutBlockedRoutingAsync(projectId, intendedBranchName: branchName, openResult);
                }
            }

            var hasOpenTaskCtaAfterRetry =
                openResult?.CtaKind != null &&
                !string.IsNullOrWhiteSpace(openResult.RelatedTaskId);

            // When a task can be opened instead, no conflict message is posted; otherwise failures
            // go to the diagnostics thread, which posts only for conflicts needing resolution.
            if (!openResult.Success && !hasOpenTaskCtaAfterRetry)
            {
                await TryAppendConflictSystemMessageAsync(diagnosticsThreadId, operationDisplayName, branchName, openResult);
            }

            return openResult;
        }

        public async Task<LocalGitOperationResultDto> PrepareLatestMainForRunAsync(
            string repoPath,
            string giteaUsername,
            string remoteName = "origin")
        {
            var result = new LocalGitOperationResultDto();
            await WithValidGitPassword(_userContextService.UserId!.Value, async (giteaPassword) =>
            {
                // Moves the repository to main at the remote's latest commit; the result is
                // returned without posting any diagnostics.
                result = _git.CheckoutMainAtRemoteHeadResult(repoPath, giteaUsername, giteaPassword, remoteName);
                return true;
            });
            return result;
        }

        public async Task<LocalGitOperationResultDto> SyncTaskBranchWithMainForCompletionAsync(
            string repoPath,
            string branchName,
            string giteaUsername,
            Guid diagnosticsThreadId = default,
            string operationDisplayName = "Mark-as-Done (sync with main)")
        {
            var result = new LocalGitOperationResultDto();
            await WithValidGitPassword(_userContextService.UserId!.Value, async (giteaPassword) =>
            {
                // The merge target is fixed to origin/main, regardless of which remote the other
                // operations here use.
                result = _git.StartSyncWithMain(new LocalGitStartSyncRequestDto
                {
                    RepoPath = repoPath,
                    BranchName = branchName,
                    GiteaUsername = giteaUsername,
                    GiteaPassword = giteaPassword,
                    MergeTarget = "origin/main"
                });
                return true;
            });
            // Only failures are reported, and of those only conflicts needing resolution reach the
            // thread.
            if (!result.Success)
            {
                await TryAppendConflictSystemMessageAsync(diagnosticsThreadId, operationDisplayName, branchName, result);
            }
            return result;
        }

        public async Task<LocalGitOperationResultDto> SaveTaskBranchAsync(
            string repoPath,
            string branchName,
            string giteaUsername,
            string commitMessage,
            string authorName,
            string authorEmail,
            string stashMarker,
            Guid diagnosticsThreadId = default,
            string operationDisplayName = "Mark-as-Done (save branch)")
        {
            var result = new LocalGitOperationResultDto();
            await WithValidGitPassword(_userContextService.UserId!.Value, async (giteaPassword) =>
            {
                // Commit message, author identity and stash marker are handed straight to the
                // accessor; no validation happens here.
                result = _git.SaveBranchResult(new LocalGitSaveBranchRequestDto
                {
                    RepoPath = repoPath,
                    BranchName = branchName,
                    GiteaUsername = giteaUsername,
                    GiteaPassword = giteaPassword,
                    CommitMessage = commitMessage,
                    AuthorName = authorName,
                    AuthorEmail = authorEmail,
                    StashMarker = stashMarker
                });
                return true;
            });
            if (!result.Success)
            {
                await TryAppendConflictSystemMessageAsync(diagnosticsThreadId, operationDisplayName, branchName, result);
            }
            return result;
        }

        /// <summary>
        /// Returns the locally stored password unless a reset is forced; a blank stored value
        /// counts as missing and leads to a reset.
        /// </summary>
        public async Task<string> GetUserGitPassword(Guid userId, bool forceReset = false)
        {
            var localizer = await _localizerFactory.CreateAsync();
            if (!forceReset)
            {
                var savedPassword = SecureLocalStorage.GetGiteaPassword(userId.ToString());
                if (!string.IsNullOrWhiteSpace(savedPassword))
                {
                    return savedPassword;
                }
            }

            // Builds a new password from 32 hex characters of a fresh GUID plus a fixed suffix
            // that holds an uppercase letter, a lowercase letter, a digit and a symbol.
            var newPassword = Guid.NewGuid().ToString("N") + "Aa1!"; 

            var req = new ResetGitPasswordRequestDto
            {
                UserId = userId,
                NewPassword = newPassword
            };

            // The cloud reset must succeed before anything is stored locally, so a failed reset
            // leaves the previously saved password in place.
            var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("UserManager", "ResetUserGitPasswordAsync", req, false, false, false);
            if (result == null || !result.Success)
            {
                // A null response or a failed result throws a localized error carrying the cloud's
                // message, or a generic unknown-error text when there is none.
                throw new Exception(string.Format(localizer.T(LocalStringKey.SourceControl_FailedToResetGiteaPassword), result?.Message ?? localizer.T(LocalStringKey.SourceControl_UnknownError)));
            }

            // The new password is saved only after the cloud accepted it, so the local copy and
            // the server agree.
            SecureLocalStorage.SaveGiteaPassword(userId.ToString(), newPassword);
            return newPassword;
        }

        /// <summary>
        /// Runs the operation with the current password and calls it at most twice; an exception
        /// from the second attempt propagates to the caller.
        /// </summary>
        public async Task<TResult> WithValidGitPassword<TResult>(Guid userId, Func<string, Task<TResult>> operation)
        {
            var password = await GetUserGitPassword(userId);
            try
            {
                return await operation(password);
            }
            catch (Exception ex)
            {
                // Only retry on the specific "authentication required" failure kind; all other
                // failures are rethrown unchanged.
                var kind = GitFailureDetector.DetectKind(ex);
                // Other failure kinds are rethrown with their original stack, so callers see the
                // real git error instead of a reset attempt.
                if (kind != GitFailureKind.RemoteAuthenticationRequired)
                {
                    throw;
                }

                // Reset the password through the cloud and retry.
                var newPassword = await GetUserGitPassword(userId, forceReset: true);
                // The forced reset replaces both the server and local password before the single
                // retry; a failing reset throws instead of retrying.
                return await operation(newPassword);
            }
        }
    }
}
