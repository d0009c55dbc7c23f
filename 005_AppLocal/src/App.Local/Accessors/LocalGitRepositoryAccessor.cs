/*
 * Drives a local Git working copy for task branches through LibGit2Sharp and the git command line:
 * opening, syncing, saving and pushing branches, detecting and reporting merge conflicts, diffing
 * against the merge base with main, and discarding changes. The structured entry points (the
 * *Result methods and StartSyncWithMain) wrap inner operations in ExecuteStructured. It turns
 * lock, access and untracked-file failures into handled results, and retries once after deleting
 * the untracked files git names. Conflict state is read two ways: from git's porcelain status and
 * ls-files output through RunGit, and by scanning working-tree files for marker lines. Methods
 * open and dispose their own Repository through OpenRepository, so one operation often holds
 * several handles on the same folder at once; the only instance state is the localizer factory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.LocalGit;
using Contracts.Dto.Tasks;
using LibGit2Sharp;
using Serilog;

namespace App.Local.Accessors
{
    /// <summary>
    /// Local repo accessor (not under /LocalGit).
    /// </summary>
    public partial class LocalGitRepositoryAccessor
    {
        /// <summary>
        /// The only instance field; every operation builds a fresh localizer from it through
        /// CreateLocalizer at the start of the call, so nothing localized is cached between calls.
        /// </summary>
        private readonly LocalizerFactory _localizerFactory;

        public LocalGitRepositoryAccessor(LocalizerFactory localizerFactory)
        {
            _localizerFactory = localizerFactory;
        }

        private ILocalizer CreateLocalizer() => _localizerFactory.Create();

#region Constants
        
        /// <summary>Tracked files larger than this (bytes) omit diff content.</summary>
        private const long DiffOmitLargeFileThresholdBytes = 200_000;

        /// <summary>
        /// Patch-text limit in characters, checked only when a patch is present: a patch of 80,001
        /// characters is omitted even if the file on disk is small, while the byte threshold above
        /// is checked against the working-tree file size.
        /// </summary>
        private const int DiffOmitLargePatchThresholdChars = 80_000;

        /// <summary>Filenames whose big/generated patches are omitted from the diff viewer.</summary>
        private static readonly HashSet<string> DiffOmitFileNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "package-lock.json",
            "yarn.lock",
            "pnpm-lock.yaml",
            "bun.lockb",
            "composer.lock",
            "Gemfile.lock",
            "Pipfile.lock",
            "poetry.lock",
            "Cargo.lock",
        };

        /// <summary>Extensions omitted from diff content (binary / heavy text patches).</summary>
        private static readonly HashSet<string> DiffOmitExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".ico", ".icns", ".webp", ".tiff",
            ".woff", ".woff2", ".ttf", ".otf", ".eot",
            ".zip", ".7z", ".rar", ".tar", ".gz", ".tgz",
            ".mp3", ".wav", ".mp4", ".mov", ".avi",
            ".dll", ".exe", ".pdb", ".so", ".dylib", ".a", ".obj", ".class", ".jar",
            ".pdf", ".psd",
        };
#endregion

#region Public API

        /// <summary>
        /// Decides whether a change is listed without patch or contents, checking the cheapest
        /// signals first and stopping at the first hit: lock-file name, binary or heavy extension,
        /// binary-patch text, patch length, then working-tree size. For example
        /// 'web/package-lock.json' hits the name list whatever its folder, 'img/Logo.PNG' hits the
        /// case-insensitive extension list, and a 300,000-byte text file hits the size rule.
        /// </summary>
        private static bool ShouldOmitDiffContent(string repoPath, string relativePath, string patch)
        {
            var fileName = Path.GetFileName(relativePath);
            if (DiffOmitFileNames.Contains(fileName))
            {
                return true;
            }

            var ext = Path.GetExtension(relativePath);
            // GetExtension returns an empty string for names such as 'Makefile', so the guard
            // skips the set lookup for them and they fall through to the patch and size checks.
            if (!string.IsNullOrWhiteSpace(ext) && DiffOmitExtensions.Contains(ext))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(patch))
            {
                // Git-style patch output for binary content carries one of these two phrases; both
                // checks are plain case-insensitive substring searches over the whole patch text.
                if (patch.Contains("GIT binary patch", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (patch.Contains("Binary files", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (patch.Length > DiffOmitLargePatchThresholdChars)
                {
                    return true;
                }
            }

            // A deleted file no longer exists on disk, so it skips the size check and its result
            // rests on the earlier rules alone.
            var fullPath = Path.Combine(repoPath, relativePath);
            if (File.Exists(fullPath))
            {
                var fi = new FileInfo(fullPath);
                if (fi.Length > DiffOmitLargeFileThresholdBytes)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the message as 'code: detail', or the bare code when detail is blank; callers
        /// such as StartSyncWithMain later search exception messages for these codes, so the code
        /// has to stay in the text.
        /// </summary>
        private static InvalidOperationException CreateGitFailure(string code, string detail, Exception inner = null)
        {
            var msg = string.IsNullOrWhiteSpace(detail) ? code : $"{code}: {detail}";
            return inner != null ? new InvalidOperationException(msg, inner) : new InvalidOperationException(msg);
        }

        /// <summary>
        /// For ['a.txt', 'src/b.cs'] this returns 'Conflicted path(s): a.txt, src/b.cs'; an empty
        /// list yields the fixed undetermined-paths sentence. The list must not be null.
        /// </summary>
        private static string FormatConflictDetail(IReadOnlyList<string> paths)
        {
            if (paths.Count > 0)
            {
                return "Conflicted path(s): " + string.Join(", ", paths);
            }

            return "Conflicted path(s) could not be determined.";
        }

        /// <summary>
        /// True when the working tree file still contains merge conflict marker lines.
        /// Binary files (containing a NUL byte in the first block) are never reported.
        /// </summary>
        private static bool FileContainsConflictMarkers(string fullPath)
        {
            // Read sharing lets the scan open files that editors or watchers keep open for
            // writing. A missing or exclusively locked file throws; GetPathsWithConflictMarkers
            // counts that as conflicted, and TryStageResolvedUnmergedPaths skips the path.
            using var fs = new System.IO.FileStream(
                fullPath,
                System.IO.FileMode.Open,
                System.IO.FileAccess.Read,
                System.IO.FileShare.ReadWrite);

            // Only the first 4,096 bytes are probed for a NUL byte; any hit marks the file as
            // binary and ends the scan with false.
            var buffer = new byte[4096];
            var read = fs.Read(buffer, 0, buffer.Length);
            for (var i = 0; i < read; i++)
            {
                if (buffer[i] == 0)
                {
                    return false;
                }
            }

            // Rewinds after the binary probe so the reader starts at byte zero and can see a
            // byte-order mark.
            fs.Position = 0;
            using var reader = new System.IO.StreamReader(fs, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            var sawOpen = false;
            var sawClose = false;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Leading whitespace is ignored, so indented markers count; the opening and
                // closing markers need a space after their seven characters, so a bare '<<<<<<<'
                // line does not count.
                var trimmed = line.TrimStart();
                if (!sawOpen && trimmed.StartsWith("<<<<<<< ", StringComparison.Ordinal))
                {
                    sawOpen = true;
                }

                // A separator line counts only after an opening or closing marker has been seen,
                // so a lone '=======' used as a text underline is ignored. Trace: lines '<<<<<<<
                // HEAD', 'x', '=======' return true on the third line.
                if ((sawOpen || sawClose) && string.Equals(trimmed, "=======", StringComparison.Ordinal))
                {
                    return true;
                }

                if (!sawClose && trimmed.StartsWith(">>>>>>> ", StringComparison.Ordinal))
                {
                    sawClose = true;
                }

                if (sawOpen && sawClose)
                {
                    return true;
                }
            }

            // Reaching the end with only one kind of marker still reports a conflict: a file
            // holding just '>>>>>>> theirs' returns true here.
            return sawOpen || sawClose;
        }

        /// <summary>
        /// Marks conflicted paths as resolved when the working-tree file exists and no longer holds
        /// marker lines, leaving the others unmerged. Paths arrive '/'-separated from git status
        /// and are converted for disk access; a failure on one path is swallowed so the rest are
        /// still tried.
        /// </summary>
        private static void TryStageResolvedUnmergedPaths(
            Repository repo,
            string repoPath,
            IReadOnlyList<string> unmergedPaths)
        {
            foreach (var rawPath in unmergedPaths)
            {
                try
                {
                    var fullPath = Path.Combine(repoPath, rawPath.Replace('/', Path.DirectorySeparatorChar));
                    if (!File.Exists(fullPath))
                    {
                        // A path missing on disk, such as one deleted on one side, is left
                        // unmerged rather than staged as a removal.
                        continue;
                    }

                    if (FileContainsConflictMarkers(fullPath))
                    {
                        continue;
                    }

                    // Staging a conflicted path replaces its stage 1, 2 and 3 index entries with
                    // the working-tree version, which is what clears the conflict.
                    Commands.Stage(repo, rawPath);
                }
                catch
                {
                    // Skip paths that cannot be staged.
                }
            }

            // Persists the index once after the loop, even when nothing was staged; this call sits
            // outside the per-path catch, so an index write failure reaches the caller.
            repo.Index.Write();
        }

        /// <summary>
        /// Snapshot from a single repository open; it goes stale after any staging, commit or
        /// merge, which is why callers read it again after mutating the repository.
        /// </summary>
        private readonly record struct RepoState(
            string CurrentBranch,
            bool IsDirty,
            bool HasUnmergedEntries,
            bool MergeInProgress,
            bool RebaseInProgress);

        private RepoState GetRepoState(string repoPath)
        {
            using var repo = OpenRepository(repoPath);
            // Dirty means any staged or unstaged change or any untracked file, so a tree whose
            // only changes are new untracked files still counts as dirty.
            var status = repo.RetrieveStatus(new StatusOptions { IncludeUntracked = true });
            var isDirty = status.IsDirty || status.Untracked.Any();

            var hasUnmergedEntries = false;
            try
            {
                // Unmerged paths come from the git command line first; if that process fails to
                // start or exits non-zero, LibGit2Sharp's index conflict list is used instead.
                hasUnmergedEntries = GetUnmergedPathsFromGitStatus(repoPath).Count > 0;
            }
            catch
            {
                hasUnmergedEntries = repo.Index.Conflicts.Any();
            }

            var operation = repo.Info.CurrentOperation;
            var mergeInProgress = operation.HasFlag(CurrentOperation.Merge);
            // Any of the three rebase operation values counts as a rebase in progress.
            var rebaseInProgress = operation.HasFlag(CurrentOperation.Rebase)
                || operation.HasFlag(CurrentOperation.RebaseInteractive)
                || operation.HasFlag(CurrentOperation.RebaseMerge);

            return new RepoState(repo.Head.FriendlyName, isDirty, hasUnmergedEntries, mergeInProgress, rebaseInProgress);
        }

        /// <summary>
        /// Gate run before branch-changing operations: it returns (false, null) when work may
        /// proceed, otherwise a failure whose Message is formatted with the operation name. It is
        /// not read-only, since it may stage resolved files and commit a finalizing merge. A rebase
        /// blocks at once, unmerged entries get one auto-staging attempt before blocking, and a
        /// merge with a clean index is committed only when no modified file still holds marker
        /// lines.
        /// </summary>
        private (bool IsBlocked, GitFailureInfoDto Failure) EnsureNoBlockingConflictsOrReturnFailure(string repoPath, string operation)
        {
            var t = CreateLocalizer();
            var state = GetRepoState(repoPath);
            if (state.RebaseInProgress)
            {
                return (
                    true,
                    new GitFailureInfoDto
                    {
                        Kind = GitFailureKind.GitRebaseApplyInProgress,
                        Message = string.Format(t.T(LocalStringKey.Git_RebaseInProgressCannotContinueOperation), operation),
                        DiagnosticDetails = "Rebase in progress",
                    });
            }

            if (state.HasUnmergedEntries)
            {
                try
                {
                    // A separate repository handle is opened for staging because GetRepoState
                    // disposed its own; any failure here is swallowed and the re-read below
                    // decides the outcome.
                    using var repo = OpenRepository(repoPath);
                    var unmerged = GetUnmergedPathsFromGitStatus(repoPath);
                    if (unmerged.Count > 0)
                    {
                        TryStageResolvedUnmergedPaths(repo, repoPath, unmerged);
                    }
                }
                catch
                {
                    // Fall through to the failure below when we cannot stage.
                }

                // Re-reads state because staging may have cleared every unmerged entry, in which
                // case the merge-finalizing branch below can run.
                state = GetRepoState(repoPath);
                if (state.HasUnmergedEntries)
                {
                    return (
                        true,
                        new GitFailureInfoDto
                        {
                            Kind = GitFailureKind.GitMergeConflicts,
                            Message = string.Format(t.T(LocalStringKey.Git_MergeConflictsMustBeResolved), operation),
                            DiagnosticDetails = $"operation={operation}; mergeInProgress={state.MergeInProgress}; branch={state.CurrentBranch}",
                        });
                }
            }

            // A merge without unmerged entries is finalized unless files still contain conflict markers.
            if (state.MergeInProgress && !state.HasUnmergedEntries)
            {
                // With the index free of conflicts, files staged or edited while still holding
                // markers can only be found by scanning modified paths on disk.
                var markerPaths = GetModifiedPathsWithConflictMarkers(repoPath);
                if (markerPaths.Count > 0)
                {
                    return (
                        true,
                        new GitFailureInfoDto
                        {
                            Kind = GitFailureKind.GitMergeConflicts,
                            Message = string.Format(t.T(LocalStringKey.Git_FailureCodeWithDetails), GitFailureCodes.MergeConflicts, FormatConflictDetail(markerPaths)),
                            DiagnosticDetails = $"operation={operation}; mergeFinalizeBlockedByMarkers=true; branch={state.CurrentBranch}",
                        });
                }

                // Commits the merge so its in-progress state no longer stands in the way of later
                // steps; a failed commit is swallowed and this method still returns not-blocked.
                TryFinalizeMergeCommit(repoPath, operation, state.CurrentBranch);
                state = GetRepoState(repoPath);
            }

            return (false, null);
        }

        /// <summary>
        /// Opens a fresh handle and commits only if the repository still reports a merge, with a
        /// message such as 'Finalize merge (OpenBranch) [feature/x] ' followed by a UTC stamp in
        /// yyyyMMdd-HHmmss form. Empty commits are allowed because a resolved merge can leave the
        /// tree equal to HEAD's; every exception is swallowed.
        /// </summary>
        private void TryFinalizeMergeCommit(string repoPath, string operation, string currentBranch)
        {
            try
            {
                using var repo = OpenRepository(repoPath);
                if (!repo.Info.CurrentOperation.HasFlag(CurrentOperation.Merge))
                {
                    return;
                }

                var sig = CreateSignature();
                // LibGit2Sharp's Commit adds MERGE_HEAD as a second parent during a merge and
                // clears the merge state afterwards.
                repo.Commit(
                    $"Finalize merge ({operation}) [{currentBranch}] {DateTime.UtcNow:yyyyMMdd-HHmmss}",
                    sig,
                    sig,
                    new CommitOptions { AllowEmptyCommit = true });
            }
            catch
            {
                // Caller surfaces the underlying merge conflict guidance.
            }
        }

        /// <summary>
        /// Tries a plain checkout; if it throws while a merge is in progress, the merge is aborted
        /// through the git command line and checkout is retried once on a new handle, looking the
        /// target up again by name because the abort changed the repository on disk. Failures
        /// outside a merge, and any failure of the retry, propagate unchanged.
        /// </summary>
        private void CheckoutWithAbortMergeRetry(string repoPath, Repository repo, Branch target, string operation)
        {
            var t = CreateLocalizer();
            try
            {
                Commands.Checkout(repo, target);
            }
            catch (Exception ex)
            {
                if (repo.Info.CurrentOperation.HasFlag(CurrentOperation.Merge))
                {
                    Log.Warning(ex, "Checkout failed during {Operation} while merge in progress; aborting merge and retrying checkout.", operation);
                    AbortMerge(repoPath);
                    using var retryRepo = OpenRepository(repoPath);
                    var retryTarget = retryRepo.Branches[target.FriendlyName]
                        ?? throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Git_BranchNotFoundAfterAbort), target.FriendlyName));
                    Commands.Checkout(retryRepo, retryTarget);
                    return;
                }

                throw;
            }
        }

        /// <summary>
        /// Aborts any merge and logs a failure instead of throwing, so the caller can still return
        /// its own failure result.
        /// </summary>
        private void TryCleanupAfterFailure(string repoPath, string operation)
        {
            try
            {
                AbortMerge(repoPath);
            }
            catch (Exception cleanupEx)
            {
                Log.Error(cleanupEx, "Cleanup after failure failed during {Operation}", operation);
            }
        }

        /// <summary>
        /// Classifies by lower-cased message text, covering Windows and POSIX wording, git's
        /// index.lock file and LibGit2Sharp lock exception names; for example 'The process cannot
        /// access the file because it is being used by another process' matches the first phrase.
        /// </summary>
        private static bool IsFileLockOrAccessDenied(Exception ex)
        {
            var msg = (ex.Message ?? string.Empty).ToLowerInvariant();
            return msg.Contains("used by another process")
                || msg.Contains("could not rmdir")
                || msg.Contains("index.lock")
                || msg.Contains("lockedfileexception")
                || msg.Contains("git_directory_in_use")
                || msg.Contains("access is denied")
                || msg.Contains("permission denied");
        }

        /// <summary>
        /// Returns without running git when no merge is reported. RunGit puts git's stderr into its
        /// exception message, which is how the two nothing-to-abort outcomes below are recognised
        /// and treated as success.
        /// </summary>
        private void AbortMerge(string repoPath)
        {
            using var repo = OpenRepository(repoPath);
            if (!repo.Info.CurrentOperation.HasFlag(CurrentOperation.Merge))
            {
                return;
            }

            try
            {
                RunGit(repoPath, "merge --abort");
            }
            catch (Exception ex)
            {
                var message = ex.Message ?? string.Empty;
                if (message.Contains("There is no merge to abort", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("MERGE_HEAD missing", StringComparison.OrdinalIgnoreCase))
                {
                    // Stale index/MERGE_HEAD state - safe to continue to checkout.
                    return;
                }

                throw;
            }
        }

        /// <summary>
        /// CommitSha starts null and SaveBranchResult fills it in after committing; a null message
        /// becomes an empty string.
        /// </summary>
        private static LocalGitOperationResultDto SuccessResult(string userMessage = null)
        {
            return new LocalGitOperationResultDto
            {
                Success = true,
                Kind = LocalGitOperationResultKind.Success,
                UserMessage = userMessage ?? string.Empty,
                CommitSha = null,
            };
        }

        /// <summary>
        /// The same guidance text goes into both UserMessage and Failure.UserGuidance; callers pass
        /// the raw exception message as the diagnostic.
        /// </summary>
        private static LocalGitOperationResultDto HandledFailureResult(LocalGitFailureKind kind, string userGuidance, string diagnostic)
        {
            return new LocalGitOperationResultDto
            {
                Success = false,
                Kind = LocalGitOperationResultKind.HandledFailure,
                UserMessage = userGuidance,
                CommitSha = null,
                Failure = new LocalGitFailureDto
                {
                    FailureKind = kind,
                    UserGuidance = userGuidance,
                    DiagnosticDetails = diagnostic,
                },
            };
        }

        /// <summary>
        /// Callers that want a call-to-action set CtaKind on the returned object afterwards.
        /// </summary>
        private static LocalGitOperationResultDto ConflictResult(LocalGitConflictReportDto report, string userMessage)
        {
            return new LocalGitOperationResultDto
            {
                Success = false,
                Kind = LocalGitOperationResultKind.ConflictedNeedsResolution,
                UserMessage = userMessage,
                CommitSha = null,
                Conflict = report,
            };
        }

        /// <summary>
        /// Parses 'git ls-files -u', which lists one line per index stage of each unmerged path,
        /// into which of stages 1 (common ancestor), 2 (ours) and 3 (theirs) exist. For '100644
        /// &lt;sha&gt; 2\tsrc/a.cs' followed by the same path at stage 3, the result maps
        /// 'src/a.cs' to (false, true, true), the shape of a file added on both sides.
        /// </summary>
        private static Dictionary<string, (bool HasStage1, bool HasStage2, bool HasStage3)> GetUnmergedStagePresenceByPath(string repoPath)
        {
            var output = RunGit(repoPath, "ls-files -u");
            var byPath = new Dictionary<string, (bool HasStage1, bool HasStage2, bool HasStage3)>(StringComparer.OrdinalIgnoreCase);

            foreach (var rawLine in output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Format: <mode> <object> <stage> <path>
                var parts = rawLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 4)
                {
                    continue;
                }

                var stage = parts[2];
                // The path is the last whitespace-separated field, normalised to '/' without a
                // leading slash so it matches the keys NormalizePaths produces for
                // GetUnmergedPathsFromGitStatus.
                var path = parts[^1].Replace('\\', '/').TrimStart('/');
                if (!int.TryParse(stage, out var stageNumber))
                {
                    continue;
                }

                if (!byPath.TryGetValue(path, out var presence))
                {
                    presence = (false, false, false);
                }

                // Stage 0 or any other number leaves the flags unchanged; the tuple is rebuilt and
                // stored back because value tuples are copied out of the dictionary.
                presence = stageNumber switch
                {
                    1 => (true, presence.HasStage2, presence.HasStage3),
                    2 => (presence.HasStage1, true, presence.HasStage3),
                    3 => (presence.HasStage1, presence.HasStage2, true),
                    _ => presence,
                };

                byPath[path] = presence;
            }

            return byPath;
        }

        /// <summary>
        /// Builds the conflict payload from live repository state; both git queries are
        /// best-effort, so a report is always returned, possibly with no files. Each unmerged path
        /// becomes a file entry with ConflictType 'Unknown', its stage flags and no hunks.
        /// HasUnmergedEntries reflects only that unmerged list, so callers that append marker-only
        /// files set it to true themselves.
        /// </summary>
        private LocalGitConflictReportDto BuildConflictReport(string repoPath, string operation, string branchName, string mergeTarget = null)
        {
            var state = GetRepoState(repoPath);
            // Any merge state or unmerged entry yields the merge-in-progress kind; otherwise the
            // report describes a branch-update conflict.
            var kind = state.MergeInProgress || state.HasUnmergedEntries
                ? LocalGitConflictKind.MergeInProgressConflict
                : LocalGitConflictKind.BranchUpdatedConflict;

            var unmerged = new List<string>();
            try
            {
                unmerged = GetUnmergedPathsFromGitStatus(repoPath);
            }
            catch
            {
                // Keep blocked state even when path extraction fails.
            }

            var stagePresence = new Dictionary<string, (bool HasStage1, bool HasStage2, bool HasStage3)>(StringComparer.OrdinalIgnoreCase);
            try
            {
                stagePresence = GetUnmergedStagePresenceByPath(repoPath);
            }
            catch
            {
                // Keep report lightweight if stage parsing fails.
            }

            var files = new List<LocalGitConflictFileDto>();
            foreach (var path in unmerged)
            {
                // A path missing from the stage map gets the default tuple, with all three flags
                // false.
                stagePresence.TryGetValue(path, out var presence);

                files.Add(new LocalGitConflictFileDto
                {
                    Path = path,
                    ConflictType = "Unknown",
                    HasStage1 = presence.HasStage1,
                    HasStage2 = presence.HasStage2,
                    HasStage3 = presence.HasStage3,
                    Hunks = new List<LocalGitConflictHunkDto>(),
                });
            }

            return new LocalGitConflictReportDto
            {
                Kind = kind,
                Operation = operation,
                BranchName = branchName,
                MergeTarget = mergeTarget,
                HasUnmergedEntries = unmerged.Count > 0,
                Files = files,
            };
        }

        /// <summary>
        /// Runs action and maps known failure kinds to result objects. An untracked-file overwrite
        /// first deletes exactly the files git listed and reruns action once from the start, so
        /// steps it finished before failing run again; the rerun's failure replaces the first for
        /// classification. Lock or access errors then abort any merge and return a handled failure,
        /// a still-blocking untracked overwrite returns its own handled failure, and anything else
        /// is logged and rethrown.
        /// </summary>
        private LocalGitOperationResultDto ExecuteStructured(string repoPath, string operation, Func<LocalGitOperationResultDto> action)
        {
            try
            {
                return action();
            }
            catch (Exception ex)
            {
                var kind = GitFailureDetector.DetectKind(ex);
                if (kind == GitFailureKind.GitUntrackedFileWouldBeOverwritten)
                {
                    // Delete only the untracked files git reports as blocking, then retry once.
                    if (TryDeleteUntrackedFilesBlockingOperation(repoPath, ex))
                    {
                        try
                        {
                            return action();
                        }
                        catch (Exception retryEx)
                        {
                            ex = retryEx;
                            kind = GitFailureDetector.DetectKind(retryEx);
                        }
                    }
                }

                // Authentication failures are excluded from the message-based lock test, so an
                // authentication error whose text contains 'permission denied' is not reported as
                // locked files.
                if (kind == GitFailureKind.GitWouldOverwriteLockedFiles
                    || (kind != GitFailureKind.RemoteAuthenticationRequired && IsFileLockOrAccessDenied(ex)))
                {
                    TryCleanupAfterFailure(repoPath, operation);
                    return HandledFailureResult(
                        LocalGitFailureKind.GitWouldOverwriteLockedFiles,
                        "Project files are in use by another program. Close any editors, terminals, dev servers, or file explorers using this project, then try again.",
                        ex.Message ?? string.Empty);
                }

                if (kind == GitFailureKind.GitUntrackedFileWouldBeOverwritten)
                {
                    return HandledFailureResult(
                        LocalGitFailureKind.GitUntrackedFileWouldBeOverwritten,
                        "Untracked files are blocking this operation. Please delete or move those files (or add/commit them), then try again.",
                        ex.Message ?? string.Empty);
                }

                Log.Error(ex, "Unhandled git failure during {Operation}", operation);
                throw;
            }
        }

        /// <summary>
        /// Reports success even when no merge was in progress, since AbortMerge returns early in
        /// that case.
        /// </summary>
        public LocalGitOperationResultDto AbortMergeResult(string repoPath)
        {
            return ExecuteStructured(repoPath, "AbortMerge", () =>
            {
                AbortMerge(repoPath);
                return SuccessResult();
            });
        }

        /// <summary>
        /// Refuses to switch while modified files still hold conflict markers, returning a conflict
        /// report instead of throwing; otherwise it runs CheckoutMainAtRemoteHead, which repeats
        /// that marker check and then commits pending work, fetches and hard-resets main.
        /// </summary>
        public LocalGitOperationResultDto CheckoutMainAtRemoteHeadResult(
            string repoPath,
            string userName,
            string userPassword,
            string remoteName = "origin")
        {
            var t = CreateLocalizer();
            return ExecuteStructured(repoPath, "CheckoutMainAtRemoteHead", () =>
            {
                var markerPaths = GetModifiedPathsWithConflictMarkers(repoPath);
                if (markerPaths.Count > 0)
                {
                    var branchName = "(unknown)";
                    try
                    {
                        branchName = GetCurrentBranch(repoPath);
                    }
                    catch
                    {
                        // Keep diagnostics resilient when HEAD is not readable.
                    }

                    var report = BuildConflictReport(repoPath, "CheckoutMainAtRemoteHead", branchName, "origin/main");
                    // Adds marker-only files that git does not list as unmerged, comparing paths
                    // case-insensitively so an unmerged path is not listed twice.
                    foreach (var path in markerPaths.Where(p => report.Files.All(f => !string.Equals(f.Path, p, StringComparison.OrdinalIgnoreCase))))
                    {
                        report.Files.Add(new LocalGitConflictFileDto { Path = path, ConflictType = "Content" });
                    }
                    // Forced true because marker-only files leave the unmerged list empty, yet the
                    // result must still read as blocked.
                    report.HasUnmergedEntries = true;

                    return ConflictResult(
                        report,
                        t.T(LocalStringKey.Git_UnresolvedConflictsReturnToTask));
                }

                CheckoutMainAtRemoteHead(repoPath, userName, userPassword, remoteName);
                return SuccessResult(t.T(LocalStringKey.Git_CheckedOutLatestMain));
            });
        }

        /// <summary>
        /// Blocked state is checked here first so the user sees a conflict report; OpenBranch runs
        /// the same gate again. Only merge-conflict failures from OpenBranch become conflict
        /// results, and any other failure is thrown for ExecuteStructured to classify.
        /// </summary>
        public LocalGitOperationResultDto OpenBranchResult(
            string repoPath,
            string branchName,
            string userName,
            string userPassword,
            string stashMarker,
            string remoteName = "origin")
        {
            var t = CreateLocalizer();
            return ExecuteStructured(repoPath, "OpenBranch", () =>
            {
                var blockState = EnsureNoBlockingConflictsOrReturnFailure(repoPath, "OpenBranch");
                if (blockState.IsBlocked)
                {
                    // State is read again because the gate may have staged files or committed a
                    // merge, and the report names the branch checked out at this moment.
                    var state = GetRepoState(repoPath);
                    var report = BuildConflictReport(repoPath, "OpenBranch", state.CurrentBranch, $"{remoteName}/{branchName}");
                    // A rebase failure gets the complete-or-abort message; every other blocked
                    // kind gets the resolve-merge message.
                    var msg = blockState.Failure?.Kind == GitFailureKind.GitRebaseApplyInProgress
                        ? t.T(LocalStringKey.Git_RebaseInProgressCompleteOrAbort)
                        : t.T(LocalStringKey.Git_InProgressMergeResolveFirst);
                    var blockedResult = ConflictResult(report, msg);
                    blockedResult.CtaKind = GitCheckoutBlockedCtaKind.SaveFlow;
                    return blockedResult;
                }

                var operationResult = OpenBranch(repoPath, branchName, userName, userPassword, stashMarker, remoteName);
                if (operationResult.Success)
                {
                    return SuccessResult();
                }

                if (operationResult.Failure?.Kind == GitFailureKind.GitMergeConflicts)
                {
                    var report = BuildConflictReport(repoPath, "OpenBranch", branchName, $"{remoteName}/{branchName}");
                    var conflictResult = ConflictResult(
                        report,
                        t.T(LocalStringKey.Git_ConflictingUpdatesResolveThenRetry));
                    conflictResult.CtaKind = GitCheckoutBlockedCtaKind.SaveFlow;
                    return conflictResult;
                }

                // Thrown rather than returned so ExecuteStructured can turn lock or untracked-file
                // messages into handled results.
                throw new InvalidOperationException(operationResult.Failure?.Message ?? operationResult.Message);
            });
        }

        /// <summary>
        /// Save pipeline: OpenBranch (commit pending work as WIP, switch, merge the remote branch),
        /// stage everything, refuse while marker lines remain, commit, push without force, then set
        /// the upstream. Arguments are checked before ExecuteStructured, so invalid requests throw
        /// instead of becoming results.
        /// </summary>
        public LocalGitOperationResultDto SaveBranchResult(LocalGitSaveBranchRequestDto request)
        {
            var t = CreateLocalizer();
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (string.IsNullOrWhiteSpace(request.RepoPath)) throw new ArgumentException(t.T(LocalStringKey.Git_RepoPathRequired));
            if (string.IsNullOrWhiteSpace(request.BranchName)) throw new ArgumentException(t.T(LocalStringKey.Git_BranchNameRequired));

            return ExecuteStructured(request.RepoPath, "SaveBranch", () =>
            {
                // remoteName is not passed, so the default 'origin' applies, matching the
                // 'origin/…' merge target in the report below and Push's fixed remote.
                var openResult = OpenBranch(
                    request.RepoPath,
                    request.BranchName,
                    request.GiteaUsername,
                    request.GiteaPassword,
                    request.StashMarker);
                if (!openResult.Success)
                {
                    if (openResult.Failure?.Kind == GitFailureKind.GitMergeConflicts)
                    {
                        var conflictReport = BuildConflictReport(
                            request.RepoPath,
                            "SaveBranch",
                            request.BranchName,
                            $"origin/{request.BranchName}");
                        return ConflictResult(conflictReport, t.T(LocalStringKey.Git_ConflictsMustBeResolvedBeforeSave));
                    }

                    throw new InvalidOperationException(openResult.Failure?.Message ?? openResult.Message);
                }

                // Staging first turns new untracked files into added entries; the modified-path
                // query skips '??' entries, so without this step markers in new files would not be
                // scanned.
                StageAll(request.RepoPath);
                var markerPaths = GetModifiedPathsWithConflictMarkers(request.RepoPath);
                if (markerPaths.Count > 0)
                {
                    var report = BuildConflictReport(request.RepoPath, "SaveBranch", request.BranchName);
                    foreach (var path in markerPaths.Where(p => report.Files.All(f => !string.Equals(f.Path, p, StringComparison.OrdinalIgnoreCase))))
                    {
                        report.Files.Add(new LocalGitConflictFileDto { Path = path, ConflictType = "Content" });
                    }
                    report.HasUnmergedEntries = true;

                    var conflictResult = ConflictResult(
                        report,
                        t.T(LocalStringKey.Git_ConflictMarkersFoundResolveBeforeSave));
                    conflictResult.CtaKind = GitCheckoutBlockedCtaKind.SaveFlow;
                    return conflictResult;
                }

                // Commit returns null when nothing is dirty. OpenBranch has already committed
                // earlier pending work as a WIP commit, and that commit is pushed below even when
                // this SHA is null.
                var commitSha = Commit(
                    request.RepoPath,
                    request.CommitMessage,
                    request.AuthorName,
                    request.AuthorEmail);

                Push(request.RepoPath, request.BranchName, request.GiteaUsername, request.GiteaPassword);
                // Sets the upstream only when the branch has none yet.
                SetTracking(request.RepoPath, request.BranchName, $"origin/{request.BranchName}");

                var result = SuccessResult(commitSha == null ? t.T(LocalStringKey.Git_NoChangesToCommit) : t.T(LocalStringKey.Git_ChangesCommittedAndPushed));
                result.CommitSha = commitSha;
                return result;
            });
        }

        /// <summary>
        /// Brings origin/main into the current branch. Refuses up front while a merge or unmerged
        /// entries exist, then fetches and merges. A merge conflict is recognised by the failure
        /// code inside the exception message from CreateGitFailure and turned into a conflict
        /// result; other exceptions go on to ExecuteStructured.
        /// </summary>
        public LocalGitOperationResultDto StartSyncWithMain(LocalGitStartSyncRequestDto request)
        {
            var t = CreateLocalizer();
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (string.IsNullOrWhiteSpace(request.RepoPath)) throw new ArgumentException(t.T(LocalStringKey.Git_RepoPathRequired));
            if (string.IsNullOrWhiteSpace(request.BranchName)) throw new ArgumentException(t.T(LocalStringKey.Git_BranchNameRequired));
            if (string.IsNullOrWhiteSpace(request.MergeTarget)) throw new ArgumentException(t.T(LocalStringKey.Git_MergeTargetRequired));

            return ExecuteStructured(request.RepoPath, "StartSyncForCompletion", () =>
            {
                var state = GetRepoState(request.RepoPath);
                if (state.HasUnmergedEntries || state.MergeInProgress)
                {
                    var report = BuildConflictReport(
                        request.RepoPath,
                        "StartSyncForCompletion",
                        request.BranchName,
                        request.MergeTarget);
                    var blocked = ConflictResult(report, t.T(LocalStringKey.Git_MergeInProgressResolveThenRetry));
                    blocked.CtaKind = GitCheckoutBlockedCtaKind.SaveFlow;
                    return blocked;
                }

                Fetch(request.RepoPath, "origin", request.GiteaUsername, request.GiteaPassword);
                try
                {
                    // The merged branch and the merge commit's author are fixed here, not taken
                    // from the request; the merge method also fetches again itself.
                    MergeRemoteMainIntoCurrentBranchWithConflictMarkers(
                        request.RepoPath,
                        "main",
                        "rIDE",
                        "ride@ide.example",
                        request.GiteaUsername,
                        request.GiteaPassword);
                }
                catch (InvalidOperationException ex)
                {
                    var msg = ex.Message ?? string.Empty;
                    if (msg.Contains(GitFailureCodes.MainMergeConflicts, StringComparison.OrdinalIgnoreCase)
                        || msg.Contains(GitFailureCodes.MergeConflicts, StringComparison.OrdinalIgnoreCase))
                    {
                        var report = BuildConflictReport(
                            request.RepoPath,
                            "StartSyncForCompletion",
                            request.BranchName,
                            request.MergeTarget);
                        var blocked = ConflictResult(report, t.T(LocalStringKey.Git_ConflictsFoundSyncingMainResolveThenRetry));
                        blocked.CtaKind = GitCheckoutBlockedCtaKind.SaveFlow;
                        return blocked;
                    }

                    throw;
                }

                return SuccessResult(t.T(LocalStringKey.Git_BranchSyncedWithMain));
            });
        }

        /// <summary>
        /// Heals checkout blocked by leftover untracked files: deletes only paths git reports as
        /// overwrite-blocked. Never bulk-cleans the working tree.
        /// </summary>
        private bool TryDeleteUntrackedFilesBlockingOperation(string repoPath, Exception ex)
        {
            // Acts only when the message mentions both 'untracked' and 'would be overwritten'.
            // Each message line is trimmed and compared with git's list of untracked, non-ignored
            // files, so only exact path lines count: for a line '\tsrc/gen.txt' under the
            // overwrite notice, 'src/gen.txt' is deleted if git lists it as untracked. Any
            // exception yields false.
            var msg = ex.Message ?? string.Empty;
            if (!msg.Contains("untracked", StringComparison.OrdinalIgnoreCase)
                || !msg.Contains("would be overwritten", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            try
            {
                var untrackedRaw = RunGit(repoPath, "ls-files --others --exclude-standard");
                var untrackedFiles = untrackedRaw
                    .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Trim())
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .ToList();

                var reportedLines = new HashSet<string>(
                    msg.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(l => l.Trim().Replace('\\', '/')),
                    StringComparer.OrdinalIgnoreCase);
                var blocking = untrackedFiles
                    .Where(p => reportedLines.Contains(p.Replace('\\', '/')))
                    .ToList();

                foreach (var relative in blocking)
                {
                    var full = Path.Combine(repoPath, relative.Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(full))
                    {
                        File.Delete(full);
                    }
                    else if (Directory.Exists(full))
                    {
                        Directory.Delete(full, recursive: true);
                    }
                }

                // Returning false when no path matched keeps ExecuteStructured from rerunning the
                // action.
                return blocking.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Moves to main at the remote head while keeping local work reachable: refuses on marker
        /// lines, commits pending changes on the current branch as a WIP commit, fetches, ensures
        /// local main exists and tracks the remote, checks it out, keeps local-only main commits on
        /// a timestamped branch, then hard-resets main to the remote tip.
        /// </summary>
        private void CheckoutMainAtRemoteHead(string repoPath, string userName, string userPassword, string remoteName = "origin")
        {
            var t = CreateLocalizer();
            using var repo = OpenRepository(repoPath);

            var modifiedPathsWithMarkers = GetModifiedPathsWithConflictMarkers(repoPath);
            if (modifiedPathsWithMarkers.Count > 0)
            {
                throw CreateGitFailure(
                    GitFailureCodes.MergeConflicts,
                    FormatConflictDetail(modifiedPathsWithMarkers));
            }

            var currentBranch = repo.Head?.FriendlyName ?? "(unknown)";
            var status = repo.RetrieveStatus(new StatusOptions { IncludeUntracked = true });
            if (status.IsDirty || status.Untracked.Any())
            {
                // Staging with '*' picks up modifications, deletions and untracked files; the
                // dirty check above makes sure the commit has content, since empty commits are not
                // allowed here.
                Commands.Stage(repo, "*");
                var sig = CreateSignature();
                repo.Commit(
                    $"rIDE WIP (prepare-main) [{currentBranch}] {DateTime.UtcNow:yyyyMMdd-HHmmss}",
                    sig,
                    sig,
                    new CommitOptions { AllowEmptyCommit = false });
            }

            Fetch(repoPath, remoteName, userName, userPassword);

            var remoteMain = repo.Branches[$"{remoteName}/main"]
                ?? throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Git_RemoteBranchMainNotFound), remoteName));

            // Local main is created at the remote tip only when missing; an existing one keeps its
            // tip until the reset below.
            var local = repo.Branches["main"] ?? repo.CreateBranch("main", remoteMain.Tip);
            repo.Branches.Update(local, b => b.TrackedBranch = remoteMain.CanonicalName);

            CheckoutWithAbortMergeRetry(repoPath, repo, local, "CheckoutMainAtRemoteHead");

            // When local main's tip is itself the merge base, main is an ancestor of the remote
            // head and the reset only moves it forward. Example: local at C and remote at E with C
            // in its history gives base C, so no branch is created; a local-only commit W on top
            // of C gives base C, not W, so W is kept on the new branch. Unrelated histories give a
            // null base and also create the branch.
            if (repo.ObjectDatabase.FindMergeBase(local.Tip, remoteMain.Tip)?.Sha != local.Tip.Sha)
            {
                // Keep local main's own commits (a WIP commit among them) reachable; main is hard reset to the remote head.
                repo.CreateBranch($"rIDE-wip-main-{DateTime.UtcNow:yyyyMMdd-HHmmss}", local.Tip);
            }

            // Hard reset moves main, the index and tracked files to the remote tip; untracked
            // files are left in place.
            repo.Reset(ResetMode.Hard, remoteMain.Tip);
        }

        /// <summary>
        /// After a fetch, makes sure remote and local copies of the branch exist and links them. A
        /// branch missing on the remote is first created locally from the remote main (or local
        /// main) if needed, pushed, and fetched again; not seeing it after that throws. A local
        /// branch missing while the remote one exists is created at the remote tip.
        /// </summary>
        private void EnsureLocalBranchExistsAndTracksRemote(
            string repoPath,
            string branchName,
            string userName,
            string userPassword,
            string remoteName = "origin")
        {
            var t = CreateLocalizer();
            using var repo = OpenRepository(repoPath);

            Fetch(repoPath, remoteName, userName, userPassword);

            var remoteBranch = repo.Branches[$"{remoteName}/{branchName}"];
            var local = repo.Branches[branchName];

            if (remoteBranch == null)
            {
                if (local == null)
                {
                    var main = repo.Branches[$"{remoteName}/main"]
                        ?? repo.Branches["main"]
                        ?? throw new InvalidOperationException(t.T(LocalStringKey.Git_CannotCreateBranchMainNotFound));
                    local = repo.CreateBranch(branchName, main.Tip);
                }

                // Push always targets origin, while the fetch and lookup that follow use
                // remoteName.
                Push(repoPath, branchName, userName, userPassword);
                Fetch(repoPath, remoteName, userName, userPassword);
                remoteBranch = repo.Branches[$"{remoteName}/{branchName}"];

                if (remoteBranch == null)
                {
                    throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Git_FailedToCreateRemoteBranch), remoteName, branchName));
                }
            }

            if (local == null)
            {
                local = repo.CreateBranch(branchName, remoteBranch.Tip);
            }

            repo.Branches.Update(local, b => b.TrackedBranch = remoteBranch.CanonicalName);
        }

        /// <summary>
        /// Switches to branchName and merges its remote head, returning a DTO for conflict outcomes
        /// and throwing for missing branches, missing remotes or git errors. Steps in order:
        /// blocking-state gate, marker scan, WIP commit of pending work on the current branch, then
        /// either the main path or ensure-tracking, checkout, merge of the remote branch, merge
        /// commit, and import of a stash entry whose message names this branch.
        /// </summary>
        public TaskBranchCheckoutResultDto OpenBranch(
            string repoPath,
            string branchName,
            string userName,
            string userPassword,
            string stashMarker,
            string remoteName = "origin")
        {
            var t = CreateLocalizer();

            var (blocked, failure) = EnsureNoBlockingConflictsOrReturnFailure(repoPath, "OpenBranch");
            if (blocked)
            {
                return new TaskBranchCheckoutResultDto { Success = false, Failure = failure };
            }

            // The gate scans for markers only during a merge; this scan also catches marker lines
            // left outside any merge.
            var modifiedPathsWithMarkers = GetModifiedPathsWithConflictMarkers(repoPath);
            if (modifiedPathsWithMarkers.Count > 0)
            {
                return new TaskBranchCheckoutResultDto
                {
                    Success = false,
                    Failure = new GitFailureInfoDto
                    {
                        Kind = GitFailureKind.GitMergeConflicts,
                        Message = string.Format(t.T(LocalStringKey.Git_FailureCodeWithDetails), GitFailureCodes.MergeConflicts, FormatConflictDetail(modifiedPathsWithMarkers)),
                        DiagnosticDetails = "operation=OpenBranch; conflictMarkers=true",
                    },
                };
            }

            using var repo = OpenRepository(repoPath);

            var status = repo.RetrieveStatus(new StatusOptions { IncludeUntracked = true });
            if (status.IsDirty || status.Untracked.Any())
            {
                var currentBranch = repo.Head?.FriendlyName ?? "(unknown)";
                Commands.Stage(repo, "*");
                var sig = CreateSignature();
                // The caller's stashMarker ends the WIP commit message so the commit can be
                // identified later; the current branch and a UTC yyyyMMdd-HHmmss stamp are
                // included too.
                repo.Commit(
                    $"rIDE WIP [{currentBranch}] {DateTime.UtcNow:yyyyMMdd-HHmmss} ({stashMarker})",
                    sig,
                    sig,
                    new CommitOptions { AllowEmptyCommit = false });
            }

            // An ordinal match, so only exactly 'main' takes this path, which hard-resets to the
            // remote head instead of merging it.
            if (string.Equals(branchName, "main", StringComparison.Ordinal))
            {
                CheckoutMainAtRemoteHead(repoPath, userName, userPassword, remoteName);
                return new TaskBranchCheckoutResultDto { Success = true };
            }

            // This opens its own handle and fetches; the branch it may create is then looked up by
            // name through repo.
            EnsureLocalBranchExistsAndTracksRemote(repoPath, branchName, userName, userPassword, remoteName);

            var target = repo.Branches[branchName]
                ?? throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Git_BranchNotFound), branchName));
            CheckoutWithAbortMergeRetry(repoPath, repo, target, "OpenBranch");

            // The remote branch is expected here because EnsureLocalBranchExistsAndTracksRemote
            // created or verified it; its absence still throws.
            var remoteBranch = repo.Branches[$"{remoteName}/{branchName}"]
                ?? throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Git_RemoteBranchNotFound), remoteName, branchName));

            var author = CreateSignature();
            // The merge writes conflict markers into files instead of failing and never
            // auto-commits, so conflicts and clean non-fast-forward merges both stop in merge
            // state for the checks below, while a fast-forward ends with no merge state.
            var opts = new MergeOptions
            {
                CommitOnSuccess = false,
                FailOnConflict = false,
                FileConflictStrategy = CheckoutFileConflictStrategy.Merge
            };

            var mergeResult = repo.Merge(remoteBranch.Tip, author, opts);

            // The merge is left in progress with markers on disk; the gate of a later call tries
            // to stage resolved files and finalise it.
            if (mergeResult.Status == MergeStatus.Conflicts || repo.Index.Conflicts.Any())
            {
                var conflicted = GetUnmergedPathsFromGitStatus(repoPath);
                return new TaskBranchCheckoutResultDto
                {
                    Success = false,
                    Failure = new GitFailureInfoDto
                    {
                        Kind = GitFailureKind.GitMergeConflicts,
                        Message = string.Format(t.T(LocalStringKey.Git_FailureCodeWithDetails), GitFailureCodes.MergeConflicts, FormatConflictDetail(conflicted)),
                        DiagnosticDetails = $"operation=OpenBranch; branch={branchName}",
                    },
                };
            }

            // Still being in merge state here means a clean merge that needs its two-parent
            // commit; empty commits are allowed since the merged tree may equal HEAD's.
            if (repo.Info.CurrentOperation.HasFlag(CurrentOperation.Merge))
            {
                repo.Commit(
                    $"Merge {remoteName}/{branchName} into {branchName}",
                    author,
                    author,
                    new CommitOptions { AllowEmptyCommit = true });
            }

            // Legacy import: an old "rIDE auto-stash [branch]" stash entry is reapplied
            // as a normal WIP commit if present; otherwise no action.
            var legacyPrefix = $"rIDE auto-stash [{branchName}]";
            // Picks the first stash in list order whose message contains the prefix for this
            // branch, keeping its index for Apply and Remove.
            var legacyStash = repo.Stashes
                .Select((s, i) => new { s, i })
                .FirstOrDefault(x => (x.s?.Message ?? string.Empty).Contains(legacyPrefix, StringComparison.Ordinal));

            if (legacyStash != null)
            {
                var stashMessage = legacyStash.s?.Message;
                // No checkout modifiers, so applying does not force over working-tree files.
                var applyOptions = new StashApplyOptions
                {
                    CheckoutOptions = new CheckoutOptions { CheckoutModifiers = CheckoutModifiers.None }
                };

                var applyStatus = repo.Stashes.Apply(legacyStash.i, applyOptions);
                if (applyStatus == StashApplyStatus.Applied)
                {
                    // The stash is dropped as soon as it applies, before the marker check, so a
                    // conflict result below leaves its changes only in the working tree.
                    repo.Stashes.Remove(legacyStash.i);

                    var markerPathsAfterLegacyApply = GetModifiedPathsWithConflictMarkers(repoPath);
                    if (markerPathsAfterLegacyApply.Count > 0)
                    {
                        return new TaskBranchCheckoutResultDto
                        {
                            Success = false,
                            AutoStashPerformed = true,
                            AutoStashConflictsAfterApply = true,
                            AutoStashMessage = stashMessage,
                            AutoStashConflictedPaths = markerPathsAfterLegacyApply,
                            Failure = new GitFailureInfoDto
                            {
                                Kind = GitFailureKind.GitMergeConflicts,
                                Message = string.Format(t.T(LocalStringKey.Git_FailureCodeWithDetails), GitFailureCodes.ConflictAfterStashApply, FormatConflictDetail(markerPathsAfterLegacyApply)),
                                DiagnosticDetails = $"operation=OpenBranch; legacyStash={stashMessage}; conflictMarkers=true",
                            },
                        };
                    }

                    // Applied, marker-free changes are committed as a WIP commit tagged with the
                    // branch and a UTC stamp.
                    Commands.Stage(repo, "*");
                    var sig = CreateSignature();
                    repo.Commit(
                        $"rIDE WIP (import legacy auto-stash) [{branchName}] {DateTime.UtcNow:yyyyMMdd-HHmmss}",
                        sig,
                        sig,
                        new CommitOptions { AllowEmptyCommit = false });
                }
                else
                {
                    // Any status other than Applied keeps the stash and reports whatever paths git
                    // now lists as unmerged.
                    var conflicted = GetUnmergedPathsFromGitStatus(repoPath);
                    return new TaskBranchCheckoutResultDto
                    {
                        Success = false,
                        AutoStashPerformed = true,
                        AutoStashConflictsAfterApply = true,
                        AutoStashMessage = stashMessage,
                        AutoStashConflictedPaths = conflicted,
                        Failure = new GitFailureInfoDto
                        {
                            Kind = GitFailureKind.GitMergeConflicts,
                            Message = string.Format(t.T(LocalStringKey.Git_FailureCodeWithDetails), GitFailureCodes.ConflictAfterStashApply, FormatConflictDetail(conflicted)),
                            DiagnosticDetails = $"operation=OpenBranch; legacyStash={stashMessage}",
                        },
                    };
                }
            }

            return new TaskBranchCheckoutResultDto
            {
                Success = true,
                AutoStashPerformed = false,
                AutoStashConflictsAfterApply = false,
                AutoStashMessage = null,
                AutoStashConflictedPaths = new List<string>(),
            };
        }

        /// <summary>
        /// Refuses a destination that exists and has any entry; a missing or empty directory is
        /// accepted. Credentials are supplied only when both user name and password are non-empty;
        /// otherwise no credentials callback is set.
        /// </summary>
        public void CloneRepository(string sourceUrl, string destinationPath, string userName, string userPassword)
        {
            var t = CreateLocalizer();
            if (Directory.Exists(destinationPath) && Directory.EnumerateFileSystemEntries(destinationPath).Any())
            {
                throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Git_DestinationPathNotEmpty), destinationPath));
            }

            var fetchOptions = new FetchOptions();
            if (!string.IsNullOrEmpty(userPassword) && !string.IsNullOrEmpty(userName))
            {
                fetchOptions.CredentialsProvider = (url, userFromUrl, types) =>
                    new UsernamePasswordCredentials { Username = userName, Password = userPassword };
            }

            var cloneOptions = new CloneOptions(fetchOptions);
            Repository.Clone(sourceUrl, destinationPath, cloneOptions);
        }

        public string GetCurrentBranch(string repositoryPath)
        {
            using var repo = OpenRepository(repositoryPath);
            return repo.Head.FriendlyName;
        }

        /// <summary>
        /// Stages everything under the root, including untracked files and deletions, as one index
        /// update.
        /// </summary>
        public void StageAll(string repoPath)
        {
            using var repo = OpenRepository(repoPath);
            Commands.Stage(repo, "*");
        }

        /// <summary>
        /// Commits whatever is staged, returning null when status is clean. A blank author or email
        /// falls back to fixed defaults, and the signature uses local time with its offset; no
        /// empty-commit option is passed.
        /// </summary>
        public string Commit(string repoPath, string message, string author, string email)
        {
            using var repo = OpenRepository(repoPath);
            var status = repo.RetrieveStatus();
            if (!status.IsDirty) return null;

            var authorName = string.IsNullOrWhiteSpace(author) ? "rIDE" : author;
            var authorEmail = string.IsNullOrWhiteSpace(email) ? "ride@ide.example" : email;
            var signature = new Signature(authorName, authorEmail, DateTimeOffset.Now);
            var commit = repo.Commit(message, signature, signature);
            return commit?.Sha;
        }

        /// <summary>
        /// Fetches with the remote's configured refspecs and no reflog message; credentials are
        /// attached only when both values are present, and an unknown remote name throws.
        /// </summary>
        public void Fetch(string repoPath, string remoteName, string userName, string userPassword)
        {
            var t = CreateLocalizer();
            using var repo = OpenRepository(repoPath);
            var fetchOptions = new FetchOptions();
            if (!string.IsNullOrEmpty(userPassword) && !string.IsNullOrEmpty(userName))
            {
                fetchOptions.CredentialsProvider = (url, user, types) =>
                    new UsernamePasswordCredentials { Username = userName, Password = userPassword };
            }

            var remote = repo.Network.Remotes[remoteName];
            if (remote == null) throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Git_RemoteNotFound), remoteName));
            Commands.Fetch(repo, remote.Name, remote.FetchRefSpecs.Select(x => x.Specification), fetchOptions, null);
        }

        /// <summary>
        /// HadPreConflicts means a merge or unmerged entries existed beforehand; CommitSha is set
        /// only when a finalizing commit was made.
        /// </summary>
        private readonly record struct MergeFinalizeResult(
            bool HadPreConflicts,
            bool HadUnmergedPaths,
            string CommitSha);

        /// <summary>
        /// Applies or finalizes an in-progress merge when git refuses new mutations while conflict state remains.
        /// </summary>
        private static MergeFinalizeResult FinalizeExistingMergeIfResolved(
            Repository repo,
            string repoPath,
            string failureCode,
            string finalizeCommitMessage,
            Signature sig)
        {
            // A merge counts as present if any of three signals says so: merge state, LibGit2Sharp
            // index conflicts, or unmerged paths from git status. Resolved files are staged, then
            // everything, and any path still unmerged makes this throw with failureCode so the
            // caller's code matching applies.
            var unmergedPaths = GetUnmergedPathsFromGitStatus(repoPath);

            var isMergeInProgress = repo.Info.CurrentOperation.HasFlag(CurrentOperation.Merge)
                                    || repo.Index.Conflicts.Any()
                                    || unmergedPaths.Count > 0;
            if (!isMergeInProgress)
            {
                return new MergeFinalizeResult(false, false, null);
            }

            TryStageResolvedUnmergedPaths(repo, repoPath, unmergedPaths);
            Commands.Stage(repo, "*");
            repo.Index.Write();
            var remainingPaths = GetUnmergedPathsFromGitStatus(repoPath);
            if (remainingPaths.Count > 0 || repo.Index.Conflicts.Any())
            {
                throw CreateGitFailure(failureCode, FormatConflictDetail(remainingPaths));
            }

            // Conflicts can exist without a merge head, as after a conflicted stash apply; then
            // there is no merge to commit and the SHA stays null.
            var hasMergeHead = repo.Info.CurrentOperation.HasFlag(CurrentOperation.Merge);
            if (hasMergeHead)
            {
                var mergeCommit = repo.Commit(
                    finalizeCommitMessage,
                    sig,
                    sig,
                    new CommitOptions { AllowEmptyCommit = true });
                return new MergeFinalizeResult(true, unmergedPaths.Count > 0, mergeCommit?.Sha);
            }

            // Conflicts were cleared but no merge is in progress, so there is nothing to commit.
            return new MergeFinalizeResult(true, unmergedPaths.Count > 0, null);
        }

        private static List<string> GetUnmergedPathsFromGitStatus(string repoPath)
        {
            // The seven XY pairs are porcelain v1's unmerged states: 'UU src/a.cs' (both modified)
            // or an 'AA' (both added) entry is kept, while 'M  src/b.cs' is not. The result is
            // normalised, de-duplicated and sorted.
            var entries = GetGitStatusPorcelainV1Z(repoPath);

            // Unmerged pairs from `git status --porcelain=v1`.
            var unmergedCodes = new HashSet<string>(StringComparer.Ordinal)
            {
                "DD", "AU", "UD", "UA", "DU", "AA", "UU"
            };

            var unmerged = new List<string>();
            foreach (var e in entries)
            {
                if (e.Code.Length < 2) continue;
                var xy = e.Code.Substring(0, 2);
                if (unmergedCodes.Contains(xy))
                {
                    unmerged.Add(e.Path);
                }
            }

            return NormalizePaths(unmerged);
        }

        /// <summary>
        /// Keeps every entry with a staged or unstaged change, including deletions and unmerged
        /// paths, and drops untracked '??', ignored '!!' and unchanged pairs; deleted paths are
        /// later skipped by the File.Exists check in GetPathsWithConflictMarkers.
        /// </summary>
        private static List<string> GetModifiedPathsFromGitStatus(string repoPath)
        {
            var entries = GetGitStatusPorcelainV1Z(repoPath);

            // Use porcelain XY where either X (staged) or Y (unstaged) indicates a change.
            var modified = new List<string>();
            foreach (var e in entries)
            {
                if (string.IsNullOrWhiteSpace(e.Code) || e.Code.Length < 2)
                {
                    continue;
                }

                var x = e.Code[0];
                var y = e.Code[1];
                // Untracked ("??") and ignored ("!!") entries are skipped.
                if (e.Code == "??" || e.Code == "!!") continue;
                if (x == ' ' && y == ' ')
                {
                    continue;
                }

                modified.Add(e.Path);
            }

            return NormalizePaths(modified);
        }

        /// <summary>
        /// Only tracked changes are scanned, so an untracked file holding markers is not reported
        /// until it is staged.
        /// </summary>
        public List<string> GetModifiedPathsWithConflictMarkers(string repoPath)
        {
            var modified = GetModifiedPathsFromGitStatus(repoPath);
            return GetPathsWithConflictMarkers(repoPath, modified);
        }

        /// <summary>
        /// Null input yields an empty list. Each path is trimmed and normalised, so '\src\a.cs'
        /// becomes 'src/a.cs'; extensions on the binary omit list and missing files are skipped. A
        /// file that cannot be read counts as conflicted, so unreadable state blocks instead of
        /// passing.
        /// </summary>
        public List<string> GetPathsWithConflictMarkers(string repoPath, IEnumerable<string> relativePaths)
        {
            var conflicted = new List<string>();
            if (relativePaths == null)
            {
                return conflicted;
            }

            foreach (var rawPath in relativePaths)
            {
                var path = (rawPath ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }

                path = path.Replace('\\', '/').TrimStart('/');
                var extension = Path.GetExtension(path);
                if (!string.IsNullOrWhiteSpace(extension) && DiffOmitExtensions.Contains(extension))
                {
                    continue;
                }

                var fullPath = Path.Combine(repoPath, path.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(fullPath))
                {
                    continue;
                }

                try
                {
                    if (FileContainsConflictMarkers(fullPath))
                    {
                        conflicted.Add(path);
                    }
                }
                catch
                {
                    // Treat unreadable files as blocking so we never commit broken conflict state.
                    conflicted.Add(path);
                }
            }

            return NormalizePaths(conflicted);
        }

        /// <summary>
        /// Runs the 'git' executable found on PATH in the repository directory; arguments go
        /// through as one unescaped string, and callers pass fixed commands. Output is read fully
        /// before waiting for exit. A non-zero exit throws with exit code, stdout and stderr in an
        /// English message, and callers such as AbortMerge match git's stderr text inside it.
        /// </summary>
        private static string RunGit(string repoPath, string arguments)
        {
            var psi = new ProcessStartInfo
            {
                FileName = "git",
                Arguments = arguments,
                WorkingDirectory = repoPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using var process = Process.Start(psi);
            if (process == null)
            {
                throw new InvalidOperationException(
                    LocalStrings.Get(LocalStringKey.Git_FailedToStartGitProcess, LanguagePreference.English));
            }

            var stdOut = process.StandardOutput.ReadToEnd();
            var stdErr = process.StandardError.ReadToEnd();
            process.WaitForExit();

            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    string.Format(
                        LocalStrings.Get(LocalStringKey.Git_GitCommandFailed, LanguagePreference.English),
                        process.ExitCode,
                        stdOut,
                        stdErr));
            }

            return stdOut ?? string.Empty;
        }

        private readonly record struct PorcelainEntry(string Code, string Path);

        /// <summary>
        /// Parses 'status --porcelain=v1 -z', where each record is 'XY path' ending in NUL with no
        /// quoting. Example: 'M  src/a.cs' gives code 'M ' and path 'src/a.cs'; records under four
        /// characters are dropped. A rename or copy record is followed by one more path field; the
        /// entry keeps that second field and the loop steps past it.
        /// </summary>
        private static List<PorcelainEntry> GetGitStatusPorcelainV1Z(string repoPath)
        {
            var output = RunGit(repoPath, "status --porcelain=v1 -z");
            var parts = output.Split('\0', StringSplitOptions.RemoveEmptyEntries);

            var entries = new List<PorcelainEntry>();
            for (var i = 0; i < parts.Length; i++)
            {
                var record = parts[i];
                if (record.Length < 4)
                {
                    continue;
                }

                var code = record.Substring(0, 2);
                var path = record.Substring(3);

                // -z output: rename/copy records are followed by a second path record.
                if ((code[0] == 'R' || code[0] == 'C') && i + 1 < parts.Length)
                {
                    var newPath = parts[i + 1];
                    if (!string.IsNullOrWhiteSpace(newPath))
                    {
                        entries.Add(new PorcelainEntry(code, newPath));
                    }

                    i++; // Skip the second path record.
                    continue;
                }

                entries.Add(new PorcelainEntry(code, path));
            }

            return entries;
        }

        /// <summary>
        /// Trims, drops blanks, converts '\' to '/', strips leading slashes, removes
        /// case-insensitive duplicates keeping the first, then sorts. Example: ['b.cs', '\A.cs',
        /// 'a.cs'] becomes ['A.cs', 'b.cs'].
        /// </summary>
        private static List<string> NormalizePaths(IEnumerable<string> raw)
        {
            return (raw ?? Array.Empty<string>())
                .Select(p => (p ?? string.Empty).Trim())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Replace('\\', '/').TrimStart('/'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p)
                .ToList();
        }

        /// <summary>
        /// Pushes the local branch to the same-named branch on origin; force adds a '+' prefix to
        /// the refspec, as in '+refs/heads/feature/x:refs/heads/feature/x'. The credentials
        /// callback is always set with the given values, even when they are empty.
        /// </summary>
        public void Push(string repoPath, string branch, string userName, string userPassword, bool force = false)
        {
            var t = CreateLocalizer();
            using var repo = OpenRepository(repoPath);
            var remote = repo.Network.Remotes["origin"]
                ?? throw new InvalidOperationException(t.T(LocalStringKey.Git_RemoteOriginNotFound));
            var branchRef = repo.Branches[branch]
                ?? throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Git_BranchNotFound), branch));

            var pushOptions = new PushOptions
            {
                CredentialsProvider = (url, user, cred) => new UsernamePasswordCredentials
                {
                    Username = userName,
                    Password = userPassword,
                },
            };

            var refSpec = force
                ? $"+refs/heads/{branch}:refs/heads/{branch}"
                : $"refs/heads/{branch}:refs/heads/{branch}";
            repo.Network.Push(remote, refSpec, pushOptions);
        }

        /// <summary>
        /// Merges remote <paramref name="mainBranch"/> into the current branch and leaves conflicted files
        /// on disk with markers. Recovery (if allowed) is the task's decision — no stash/reset/discard here.
        /// </summary>
        private string MergeRemoteMainIntoCurrentBranchWithConflictMarkers(
            string repoPath,
            string mainBranch,
            string author,
            string email,
            string userName,
            string userPassword)
        {
            // Order: finalize any merge already in progress, returning its commit SHA without
            // fetching main; otherwise fetch, merge origin/main without committing, throw on index
            // conflicts or on marker lines in any modified file, and return null when up to date.
            // Only a real merge is committed and pushed. Every throw carries the main-merge
            // failure code so StartSyncWithMain can recognise it.
            var t = CreateLocalizer();
            using var repo = OpenRepository(repoPath);
            var sig = new Signature(author, email, DateTimeOffset.Now);

            var finalizeResult = FinalizeExistingMergeIfResolved(
                repo,
                repoPath,
                GitFailureCodes.MainMergeConflicts,
                $"Finalize merge (merge main into feature)",
                sig);
            if (!string.IsNullOrWhiteSpace(finalizeResult.CommitSha))
            {
                return finalizeResult.CommitSha;
            }

            Fetch(repoPath, "origin", userName, userPassword);
            var mainRef = repo.Branches[$"origin/{mainBranch}"]
                ?? throw new InvalidOperationException(
                    string.Format(t.T(LocalStringKey.Git_RemoteOriginBranchNotFound), mainBranch));

            var options = new MergeOptions
            {
                FileConflictStrategy = CheckoutFileConflictStrategy.Merge,
                CommitOnSuccess = false,
                FailOnConflict = false,
            };

            var mergeResult = repo.Merge(mainRef.Tip, sig, options);
            if (mergeResult.Status == MergeStatus.Conflicts || repo.Index.Conflicts.Any())
            {
                var conflicted = GetUnmergedPathsFromGitStatus(repoPath);
                throw CreateGitFailure(GitFailureCodes.MainMergeConflicts, FormatConflictDetail(conflicted));
            }

            // Markers in any modified file block the merge result, whether they arrived with main
            // or were already in the working tree.
            var mergedIntoModifiedPaths = GetModifiedPathsFromGitStatus(repoPath);
            var pathsWithMarkers = GetPathsWithConflictMarkers(repoPath, mergedIntoModifiedPaths);
            if (pathsWithMarkers.Count > 0)
            {
                var note =
                    $"Conflict markers detected in path(s): {string.Join(", ", pathsWithMarkers)}";
                throw CreateGitFailure(GitFailureCodes.MainMergeConflicts, note);
            }

            if (mergeResult.Status == MergeStatus.UpToDate)
            {
                return null;
            }

            // A fast-forward leaves no merge state, so it falls through to null and nothing is
            // pushed here.
            if (repo.Info.CurrentOperation.HasFlag(CurrentOperation.Merge))
            {
                var mergeCommit = repo.Commit($"Merge {mainBranch} into {repo.Head.FriendlyName}", sig, sig);

                var headBranch = repo.Head.FriendlyName;
                Push(repoPath, headBranch, userName, userPassword);
                Log.Information(
                    "Pushed review sync merge commit {CommitSha} to origin/{Branch}",
                    mergeCommit.Sha,
                    headBranch);
                return mergeCommit.Sha;
            }

            return null;
        }

        /// <summary>
        /// No-op when either branch is missing or the local branch already tracks something, so an
        /// existing upstream is never replaced; remoteBranchName is a name such as
        /// 'origin/feature'.
        /// </summary>
        public void SetTracking(string repoPath, string localBranchName, string remoteBranchName)
        {
            using var repo = OpenRepository(repoPath);
            var local = repo.Branches[localBranchName];
            var remote = repo.Branches[remoteBranchName];
            if (local != null && !local.IsTracking && remote != null)
            {
                repo.Branches.Update(local, b => b.TrackedBranch = remote.CanonicalName);
            }
        }

        /// <summary>
        /// Returns the merge base of HEAD and origin/main, or of local main when the
        /// remote-tracking branch is absent. Example: a branch started at M, main then moved to N
        /// and the branch to F, gives M. Null when HEAD has no commit, no main exists, the
        /// histories are unrelated, or the lookup throws; callers then fall back to HEAD's tip.
        /// </summary>
        private static Commit TryGetForkPointFromMain(Repository repo)
        {
            var headTip = repo.Head?.Tip;
            if (headTip == null)
            {
                return null;
            }

            // Prefer the remote main head (latest fetched). Fallback to local "main" if present.
            var mainBranch = repo.Branches["origin/main"] ?? repo.Branches["main"];
            var mainTip = mainBranch?.Tip;
            if (mainTip == null)
            {
                return null;
            }

            try
            {
                // This is the closest thing LibGit2Sharp exposes to "fork point" without scanning reflog/history heuristics.
                return repo.ObjectDatabase.FindMergeBase(headTip, mainTip);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Lists every change between the fork-point tree and the index plus working tree, so
        /// committed and uncommitted branch work both appear while untracked files do not. For each
        /// change it decides whether to omit content, then takes the patch, the baseline blob text
        /// and the current disk text. On main with no local commits the fork point is HEAD, leaving
        /// only uncommitted changes.
        /// </summary>
        public GetDiffsResponseDto GetDiff(string repoPath)
        {
            var result = new GetDiffsResponseDto();
            using var repo = OpenRepository(repoPath);

            var headTip = repo.Head?.Tip;
            if (headTip == null)
            {
                // Empty repository - nothing to diff
                return result;
            }

            // Diff totals are defined as "from fork point (from main) -> current state".
            // This intentionally treats the fork point as the baseline and includes committed + uncommitted changes.
            var forkPoint = TryGetForkPointFromMain(repo) ?? headTip;
            var tree = forkPoint.Tree;

            // Get all file changes from the fork point to the index and working directory.
            // Untracked files are not included.
            var patch = repo.Diff.Compare<Patch>(tree, DiffTargets.Index | DiffTargets.WorkingDirectory);

            // Collect per-file changes and corresponding original/new content.
            foreach (var change in patch)
            {
                // Normalize to platform path style so downstream code can safely Path.Combine/compare.
                var relativePath = change.Path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                var fullPath = Path.Combine(repoPath, relativePath);
                var omitContent = ShouldOmitDiffContent(repoPath, relativePath, change.Patch);
                var originalContent = string.Empty;
                var newContent = string.Empty;
                var patchContent = string.Empty;

                if (!omitContent)
                {
                    patchContent = change.Patch ?? string.Empty;
                    // Baseline content is looked up at the change's current path, so for a rename
                    // it stays empty unless that path also existed at the fork point.
                    var oldEntry = tree[change.Path];
                    if (oldEntry?.Target is Blob oldBlob)
                    {
                        originalContent = oldBlob.GetContentText() ?? string.Empty;
                    }

                    if (File.Exists(fullPath))
                    {
                        // Current content comes from disk, not from the index; a deleted file
                        // leaves it empty.
                        newContent = File.ReadAllText(fullPath);
                    }
                }

                // Change kinds other than these four map to DiffType.None.
                var diffType = change.Status switch
                {
                    ChangeKind.Added => DiffType.Added,
                    ChangeKind.Modified => DiffType.Modified,
                    ChangeKind.Deleted => DiffType.Deleted,
                    ChangeKind.Renamed => DiffType.Renamed,
                    _ => DiffType.None,
                };

                result.FileDiffs.Add(new FileDiffDto
                {
                    FileName = Path.GetFileName(change.Path),
                    FullPath = fullPath,
                    RelativePath = change.Path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar),
                    DiffType = diffType,
                    DiffContent = patchContent,
                    OriginalContent = originalContent,
                    NewContent = newContent
                });
            }

            return result;
        }

        /// <summary>
        /// Returns diffs only for the specified relative paths (fork point -> working tree).
        /// Used when refreshing a single changed file without re-computing every file.
        /// </summary>
        public GetDiffsResponseDto GetUnifiedDiffsForFiles(string repoPath, IEnumerable<string> relativePaths)
        {
            // Same baseline and diff as GetDiff, filtered to the requested paths and returning
            // only patch text, with both content fields empty. Requests are normalised to '/' and
            // matched case-insensitively by full relative path or by bare file name, so a request
            // for 'App.cs' matches both 'src/App.cs' and 'tests/App.cs'. With no usable paths it
            // returns an empty response without opening the repository.
            var result = new GetDiffsResponseDto();
            var want = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in relativePaths ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(p))
                {
                    continue;
                }

                var norm = p.Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/').TrimStart('/');
                want.Add(norm);
            }

            if (want.Count == 0)
            {
                return result;
            }

            using var repo = OpenRepository(repoPath);

            var headTip = repo.Head?.Tip;
            if (headTip == null)
            {
                return result;
            }

            var forkPoint = TryGetForkPointFromMain(repo) ?? headTip;
            var tree = forkPoint.Tree;
            var patch = repo.Diff.Compare<Patch>(tree, DiffTargets.Index | DiffTargets.WorkingDirectory);

            foreach (var change in patch)
            {
                var rel = (change.Path ?? string.Empty).Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/').TrimStart('/');
                if (!want.Contains(rel) && !want.Contains(Path.GetFileName(rel)))
                {
                    continue;
                }

                var fullPath = Path.Combine(repoPath, rel.Replace('/', Path.DirectorySeparatorChar));
                var omitContent = ShouldOmitDiffContent(repoPath, rel, change.Patch);
                var patchContent = omitContent ? string.Empty : change.Patch ?? string.Empty;

                var diffType = change.Status switch
                {
                    ChangeKind.Added => DiffType.Added,
                    ChangeKind.Modified => DiffType.Modified,
                    ChangeKind.Deleted => DiffType.Deleted,
                    ChangeKind.Renamed => DiffType.Renamed,
                    _ => DiffType.None,
                };

                result.FileDiffs.Add(new FileDiffDto
                {
                    FileName = Path.GetFileName(rel),
                    FullPath = fullPath,
                    RelativePath = rel,
                    DiffType = diffType,
                    DiffContent = patchContent,
                    OriginalContent = string.Empty,
                    NewContent = string.Empty,
                });
            }

            return result;
        }

        /// <summary>
        /// Returns DiffType per relative path (posix-style, as stored in file map).
        /// Used to backfill file-map timestamps for files already being edited when a run starts.
        /// </summary>
        public Dictionary<string, DiffType> GetChangedFileMap(string repoPath)
        {
            // Maps each tracked change since the fork point to its DiffType under a '/'-separated
            // key; keys are compared case-sensitively and a repeated path keeps its last value.
            var map = new Dictionary<string, DiffType>();
            using var repo = OpenRepository(repoPath);

            var headTip = repo.Head?.Tip;
            if (headTip == null)
            {
                return map;
            }

            var forkPoint = TryGetForkPointFromMain(repo) ?? headTip;
            var tree = forkPoint.Tree;
            var patch = repo.Diff.Compare<Patch>(tree, DiffTargets.Index | DiffTargets.WorkingDirectory);

            foreach (var change in patch)
            {
                var diffType = change.Status switch
                {
                    ChangeKind.Added => DiffType.Added,
                    ChangeKind.Modified => DiffType.Modified,
                    ChangeKind.Deleted => DiffType.Deleted,
                    ChangeKind.Renamed => DiffType.Renamed,
                    _ => DiffType.None,
                };

                var relative = change.Path.Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/');
                map[relative] = diffType;
            }

            return map;
        }

        /// <summary>
        /// Blocks discards during any repository operation other than None (merge, rebase,
        /// cherry-pick and the rest) and whenever the index holds conflicts.
        /// </summary>
        private static void EnsureSafeToDiscardOrReset(Repository repo)
        {
            if (repo.Info.CurrentOperation != CurrentOperation.None)
            {
                throw new InvalidOperationException($"Cannot undo changes while git operation is in progress: {repo.Info.CurrentOperation}");
            }

            if (repo.Index.Conflicts.Any())
            {
                throw new InvalidOperationException("Cannot undo changes while merge conflicts exist.");
            }
        }

        /// <summary>
        /// Hard-resets the current branch to the fork point, which moves the branch itself, so
        /// commits made since the fork point leave the branch along with staged and unstaged edits;
        /// untracked files are then deleted one by one while ignored files stay. Up to three
        /// attempts are made when the index is locked, sleeping 200 ms after each failure; other
        /// exceptions, including the guard's, propagate at once.
        /// </summary>
        public void DiscardAllChangesBackToForkPointFromMain(string repoPath)
        {
            // Best-effort: IDE/watchers/build steps may temporarily hold the index file.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    using var repo = OpenRepository(repoPath);
                    EnsureSafeToDiscardOrReset(repo);

                    var headTip = repo.Head?.Tip;
                    if (headTip == null)
                    {
                        return;
                    }

                    var forkPoint = TryGetForkPointFromMain(repo) ?? headTip;

                    // Reset both index + working tree. This removes staged and unstaged changes back to the fork point.
                    repo.Reset(ResetMode.Hard, forkPoint);

                    // Remove untracked files (and ignored files are ignored by default).
                    var status = repo.RetrieveStatus(new StatusOptions { IncludeUntracked = true });
                    foreach (var entry in status.Untracked)
                    {
                        var full = Path.Combine(repoPath, entry.FilePath.Replace('/', Path.DirectorySeparatorChar));
                        try
                        {
                            if (File.Exists(full))
                            {
                                File.Delete(full);
                            }
                            else if (Directory.Exists(full))
                            {
                                Directory.Delete(full, recursive: true);
                            }
                        }
                        catch
                        {
                            // best-effort cleanup
                        }
                    }

                    return;
                }
                catch (LockedFileException)
                {
                    Thread.Sleep(200);
                    // attempt runs 0, 1, 2; only the last one rethrows, after its own sleep.
                    if (attempt == 2) throw;
                }
                catch (IOException ex) when (ex.Message.Contains("index.lock"))
                {
                    Thread.Sleep(200);
                    if (attempt == 2) throw;
                }
            }
        }

        /// <summary>
        /// Restores one path to its fork-point state without moving HEAD, with the same
        /// three-attempt lock retry as the whole-tree discard. A path present in the fork-point
        /// tree is force-checked-out into index and working tree; otherwise the file or folder is
        /// deleted and removed from the index, each step best-effort. A blank path does nothing.
        /// </summary>
        public void DiscardFileChangesBackToForkPointFromMain(string repoPath, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return;
            }

            // Best-effort: IDE/watchers/build steps may temporarily hold the index file.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    using var repo = OpenRepository(repoPath);
                    EnsureSafeToDiscardOrReset(repo);

                    var headTip = repo.Head?.Tip;
                    if (headTip == null)
                    {
                        return;
                    }

                    var forkPoint = TryGetForkPointFromMain(repo) ?? headTip;
                    // Normalised to '/' because tree lookups use git's separator; 'src\a.cs'
                    // becomes 'src/a.cs'.
                    var normalized = relativePath.Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/').TrimStart('/');

                    var entry = forkPoint.Tree[normalized];
                    if (entry != null)
                    {
                        // Restore tracked file from fork point into index + working tree.
                        var checkoutOptions = new CheckoutOptions { CheckoutModifiers = CheckoutModifiers.Force };
                        repo.CheckoutPaths(forkPoint.Sha, new[] { normalized }, checkoutOptions);
                    }
                    else
                    {
                        // Untracked: remove from working tree and drop from index if present.
                        var full = Path.Combine(repoPath, normalized.Replace('/', Path.DirectorySeparatorChar));
                        try
                        {
                            if (File.Exists(full))
                            {
                                File.Delete(full);
                            }
                            else if (Directory.Exists(full))
                            {
                                Directory.Delete(full, recursive: true);
                            }
                        }
                        catch
                        {
                            // best-effort cleanup
                        }

                        try
                        {
                            repo.Index.Remove(normalized);
                        }
                        catch
                        {
                            // ignore
                        }
                    }

                    return;
                }
                catch (LockedFileException)
                {
                    Thread.Sleep(200);
                    if (attempt == 2) throw;
                }
                catch (IOException ex) when (ex.Message.Contains("index.lock"))
                {
                    Thread.Sleep(200);
                    if (attempt == 2) throw;
                }
            }
        }

        /// <summary>
        /// Fixed identity used for automatic WIP, finalizing and merge commits, stamped with local
        /// time.
        /// </summary>
        private static Signature CreateSignature()
        {
            return new Signature("rIDE Auto-Stash", "ride@ide.example", DateTimeOffset.Now);
        }

        /// <summary>
        /// Requires a '.git' directory directly under the path, so a folder whose '.git' is a file
        /// is rejected; a blank path throws ArgumentNullException. The caller owns the returned
        /// Repository and must dispose it.
        /// </summary>
        private Repository OpenRepository(string repositoryPath)
        {
            var t = CreateLocalizer();
            if (string.IsNullOrWhiteSpace(repositoryPath))
            {
                throw new ArgumentNullException(nameof(repositoryPath));
            }

            if (!Directory.Exists(Path.Combine(repositoryPath, ".git")))
            {
                throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Git_InvalidRepositoryPath), repositoryPath));
            }

            return new Repository(repositoryPath);
        }

#endregion
    }
}
