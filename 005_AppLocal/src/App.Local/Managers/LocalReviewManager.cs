/*
 * Builds the data behind a task review and applies conflict resolutions for it. LoadTaskReview
 * fetches the task, project and user from cloud managers and opens the task branch through
 * SourceControlEngine. It then syncs the branch, diffs it against main and sorts the diffs into
 * DataModel, Frontend and Backend buckets using the relative path layout held in _global. The
 * review also carries per-file conflict detail read from the working tree and git objects, plus
 * per-comment diffs from the commits that resolved review comments. _global is instance state that
 * every bucketing call reads; LoadTaskReview sets its RootDir and may add a "Local" service to it,
 * and both changes persist for later calls on the same instance. ApplyConflictChoice works only on
 * text the caller supplies, and ApplyMergeResolutions passes resolutions through to the engine.
 */
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities;
using App.Local.Utilities.Helpers;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic.CodeSystemContext;
using Contracts.Dto;
using Contracts.Dto.LocalGit;
using Contracts.Dto.Tasks;
using Contracts.Dto.TaskReview;
using LibGit2Sharp;

namespace App.Local.Managers
{
    /// <summary>
    /// Assembles the data behind a task review.
    /// Git diff logic remains in SourceControlEngine.
    /// </summary>
    public class LocalReviewManager : IManagerService
    {
        /// <summary>
        /// Used to call cloud managers by manager name and method name strings; each public
        /// operation uses it to fetch the task, the project and the current user before touching
        /// git.
        /// </summary>
        private readonly CloudServiceAccessor _cloudServiceAccessor;
        private readonly LocalGitRepositoryAccessor _gitAccessor;
        private readonly LocalUserContextService _localUserContextService;
        private readonly SourceControlEngine _sourceControlEngine;

        /// <summary>
        /// Repo-relative layout that GroupFileDiffsBySection matches diff paths against; the order
        /// of these directories is not what decides bucket placement, the call order in
        /// GroupFileDiffsBySection is.
        /// </summary>
        private readonly GlobalSystemContext _global = new GlobalSystemContext("")
        {
            // Paths are relative to the repo/project root once RootDir is resolved.
            SolutionRelative = PathUtility.CombineAndNormalize("Services", "Services.sln"),
            ContractsDomainProjRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Domain", "Contracts.Domain.csproj"),
            ContractsDtoProjRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Dto", "Contracts.Dto.csproj"),

            EnumsDirRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Domain", "Enums"),
            DtosDirRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Dto"),
            LogicDirRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Domain", "Logic"),

            // Database folder (JSON registries)
            DatabaseDirRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Domain", "Database"),

            // React/TS buckets live under react-app/
            ReactRootRelative = "react-app",
            TsOutputRelative = PathUtility.CombineAndNormalize("react-app", "src", "api"),
            ReactViewsRelative = PathUtility.CombineAndNormalize("react-app", "src", "views"),
            ReactStoresRelative = PathUtility.CombineAndNormalize("react-app", "src", "stores"),
            ReactComponentsRelative = PathUtility.CombineAndNormalize("react-app", "src", "components"),
        };

        /// <summary>
        /// Besides storing dependencies, registers the "Api" service context, so Api's Managers,
        /// Engines, Accessors and Utilities groups always come before any "Local" groups added
        /// later.
        /// </summary>
        public LocalReviewManager(
            CloudServiceAccessor cloudServiceAccessor,
            LocalUserContextService localUserContextService,
            SourceControlEngine sourceControlEngine,
            LocalGitRepositoryAccessor gitAccessor)
        {
            _cloudServiceAccessor = cloudServiceAccessor;
            _localUserContextService = localUserContextService;
            _sourceControlEngine = sourceControlEngine;
            _gitAccessor = gitAccessor;

            // Backend lives under Services/App.Api/* (relative to repo root)
            _global.Services.Add(new ServiceContext("Api", PathUtility.CombineAndNormalize("Services", "App.Api", "App.Api.csproj"))
            {
                ManagersRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Managers"),
                EnginesRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Engines"),
                AccessorsRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Accessors"),
                UtilitiesRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Utilities")
            });
        }

        /// <summary>
        /// Applies per-file line-range resolutions on the orchestration worktree, commits, and pushes the task branch.
        /// </summary>
        [RequireAuthenticated]
        public async Task<LocalGitOperationResultDto> ApplyMergeResolutions(
            ApplyMergeResolutionsRequestDto request)
        {
            // The three lookups run one after another: the task supplies the branch name, the
            // project name locates the repo root, and the user record supplies the username the
            // engine uses for git.
            var plannedTask = await _cloudServiceAccessor.InvokeCloudMethodAsync<PlannedTaskDto>(
                "TaskManager",
                "GetTask",
                new TaskRequestDto { ProjectId = request.ProjectId, TaskId = request.TaskId });

            var project = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>(
                "ProjectManager",
                "GetProjectFull",
                new ProjectIdDto { ProjectId = request.ProjectId });

            var userDto = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserDto>(
                "UserManager",
                "GetUserByIdAsync",
                new UserIdDto { UserId = _localUserContextService.UserId.ToString() });

            // Unlike LoadTaskReview, this does not set _global.RootDir, because no diff bucketing
            // happens here.
            var repoRoot = ProjectPathHelper.GetProjectRoot(project.Name);
            var gitResult = await _sourceControlEngine.ApplyReviewResolutionsAsync(
                projectRoot: repoRoot,
                featureBranch: plannedTask.BranchName,
                giteaUsername: userDto.GiteaUsername,
                resolutions: request.Resolutions);

            // The engine's result is returned unchanged.
            return gitResult;
        }

        /// <summary>
        /// Resolves one conflict hunk in the caller-supplied merged text, with no git or disk
        /// access, and returns the updated text with the hunks still left; it runs synchronously
        /// and wraps each result in Task.FromResult.
        /// </summary>
        [RequireAuthenticated]
        public Task<ApplyConflictChoiceResponseDto> ApplyConflictChoice(ApplyConflictChoiceRequestDto request)
        {
            // Only a null request throws; missing fields come back as Resolved = false with a
            // message so the caller can show it.
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (string.IsNullOrWhiteSpace(request.FilePath))
            {
                return Task.FromResult(new ApplyConflictChoiceResponseDto
                {
                    Resolved = false,
                    Message = "FilePath is required."
                });
            }
            if (string.IsNullOrWhiteSpace(request.MergedWithConflictMarkers))
            {
                return Task.FromResult(new ApplyConflictChoiceResponseDto
                {
                    Resolved = false,
                    Message = "MergedWithConflictMarkers is required."
                });
            }

            var content = request.MergedWithConflictMarkers;
            var hunks = MergeConflictTextUtilities.ExtractHunksWithMetadata(content);
            // Hunks are matched by StableId ignoring case; a null HunkStableId matches only a hunk
            // whose StableId is also null.
            var targetHunk = hunks.FirstOrDefault(h =>
                string.Equals(h.StableId, request.HunkStableId, StringComparison.OrdinalIgnoreCase));

            // On an unknown id the input is echoed back, and Resolved is true only when the text
            // holds no hunks at all, for example a stale id sent after every hunk was already
            // resolved.
            if (targetHunk == null)
            {
                return Task.FromResult(new ApplyConflictChoiceResponseDto
                {
                    MergedWithConflictMarkers = content,
                    ConflictHunks = hunks,
                    Resolved = hunks.Count == 0,
                    Message = $"Conflict hunk '{request.HunkStableId}' was not found."
                });
            }

            try
            {
                // A null Choice is passed as an empty string; the hunks still unresolved after the
                // change come back through the out parameter.
                var updated = MergeConflictTextUtilities.ApplyChoice(
                    content,
                    targetHunk,
                    request.Choice ?? string.Empty,
                    request.CustomContent,
                    out var remaining);

                // A null or empty remaining list both count as fully resolved.
                return Task.FromResult(new ApplyConflictChoiceResponseDto
                {
                    MergedWithConflictMarkers = updated,
                    ConflictHunks = remaining ?? new List<MergeConflictHunkDto>(),
                    Resolved = (remaining?.Count ?? 0) == 0
                });
            }
            catch (Exception exc)
            {
                // Any failure in ApplyChoice leaves the text as it was sent and reports the
                // exception message instead of throwing.
                return Task.FromResult(new ApplyConflictChoiceResponseDto
                {
                    MergedWithConflictMarkers = content,
                    ConflictHunks = hunks,
                    Resolved = false,
                    Message = exc.Message
                });
            }
        }

        /// <summary>
        /// Returns a review in one of four shapes: branch conflicts, checkout blocked by another
        /// task, a plain error message, or the full diff review, which can itself carry sync
        /// conflicts.
        /// </summary>
        [RequireAuthenticated]
        public async Task<TaskReviewDto> LoadTaskReview(
            BeginTaskReviewRequestDto request)
        {
            var plannedTask = await _cloudServiceAccessor.InvokeCloudMethodAsync<PlannedTaskDto>(
                "TaskManager",
                "GetTask",
                new TaskRequestDto { ProjectId = request.ProjectId, TaskId = request.TaskId });

            var project = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>(
                "ProjectManager",
                "GetProjectFull",
                new ProjectIdDto { ProjectId = request.ProjectId });

            var userDto = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserDto>(
                "UserManager",
                "GetUserByIdAsync",
                new UserIdDto { UserId = _localUserContextService.UserId.ToString() });

            string repoRoot = ProjectPathHelper.GetProjectRoot(project.Name);
            // RootDir must be set before AddOptionalLocalProjectIfExists, which probes disk
            // relative to it.
            _global.RootDir = repoRoot;
            // After the first successful probe, later calls skip this because a "Local" service is
            // already registered.
            AddOptionalLocalProjectIfExists(_global);

            // Only file-in-use failures are caught; any other exception from the git steps
            // propagates to the caller.
            try
            {
                // Ensure orchestration checkout is on the task branch.
                var openResult = await _sourceControlEngine.OpenTaskBranchForWorkAsync(
                    repoPath: repoRoot,
                    branchName: plannedTask.BranchName,
                    giteaUsername: userDto.GiteaUsername,
                    stashMarker: $"review:{plannedTask.Id}:open",
                    projectId: request.ProjectId,
                    diagnosticsThreadId: default,
                    operationDisplayName: "Work Task (open branch)");

                // When the branch cannot be opened, no diffs are computed and FileDiffBuckets is
                // always an empty DTO.
                if (!openResult.Success)
                {
                    // Conflicts from opening the branch get per-file detail so the user can
                    // resolve them before a review is possible.
                    if (openResult.Kind == LocalGitOperationResultKind.ConflictedNeedsResolution && openResult.Conflict != null)
                    {
                        var conflictFiles = new List<TaskReviewConflictFileDto>();
                        if (openResult.Conflict.Files != null && openResult.Conflict.Files.Count > 0)
                        {
                            conflictFiles = BuildTaskReviewConflictFiles(
                                repoRoot,
                                openResult.Conflict.Files.Select(f => f.Path));
                        }
                        return new TaskReviewDto
                        {
                            Task = plannedTask,
                            FileDiffBuckets = new FileDiffBucketsDto(),
                            GitConflicts = openResult.Conflict,
                            ConflictFiles = conflictFiles,
                            ResolvedComments = new List<ResolvedCommentDiffDto>(),
                            ErrorMessage = null
                        };
                    }

                    // A blocked checkout is reported this way only when both the CTA kind and the
                    // related task id are present; otherwise it falls through to the plain
                    // message.
                    if (openResult.CtaKind.HasValue && !string.IsNullOrWhiteSpace(openResult.RelatedTaskId))
                    {
                        return new TaskReviewDto
                        {
                            Task = plannedTask,
                            FileDiffBuckets = new FileDiffBucketsDto(),
                            GitConflicts = null,
                            ConflictFiles = new List<TaskReviewConflictFileDto>(),
                            ResolvedComments = new List<ResolvedCommentDiffDto>(),
                            ErrorMessage = openResult.UserMessage,
                            CheckoutBlockedCtaKind = openResult.CtaKind,
                            CheckoutBlockedTaskId = openResult.RelatedTaskId
                        };
                    }

                    // Generic failure: ConflictFiles is not set, so it keeps whatever default
                    // TaskReviewDto gives it.
                    return new TaskReviewDto
                    {
                        Task = plannedTask,
                        FileDiffBuckets = new FileDiffBucketsDto(),
                        GitConflicts = null,
                        ResolvedComments = new List<ResolvedCommentDiffDto>(),
                        ErrorMessage = openResult.UserMessage
                    };
                }

                // The sync runs only after the branch is open; only a ConflictedNeedsResolution
                // result is kept, and any other sync outcome does not stop the review from
                // loading.
                var syncResult = await _sourceControlEngine.StartReviewSyncAsync(
                    projectRoot: repoRoot,
                    featureBranch: plannedTask.BranchName,
                    giteaUsername: userDto.GiteaUsername);

                var gitConflicts = syncResult.Kind == LocalGitOperationResultKind.ConflictedNeedsResolution
                    ? syncResult.Conflict
                    : null;

                // The comparison base is always the branch named "main".
                var mergeResult = await _sourceControlEngine.GetBranchDiffsAgainstMainAsync(
                    projectRoot: repoRoot,
                    mainBranch: "main",
                    featureBranch: plannedTask.BranchName,
                    giteaUsername: userDto.GiteaUsername);

                // GitConflicts may be non-null even when PR/merge diffs load fine (e.g. incoming conflicts not reflected in getbranchdiffs).
                var conflictFilesOnSuccess = new List<TaskReviewConflictFileDto>();
                // Conflict detail is built only when the sync reported at least one conflicted
                // file.
                if (gitConflicts?.Files != null && gitConflicts.Files.Count > 0)
                {
                    conflictFilesOnSuccess = BuildTaskReviewConflictFiles(
                        repoRoot,
                        gitConflicts.Files.Select(f => f.Path));
                }

                // Bucketing uses _global, including any "Local" service added above.
                var groupedBuckets = GroupFileDiffsBySection(mergeResult.FileDiffs, out var flattenedLegacyOrder);

                // Resolved-comment diffs come from the task's own ReviewComments, read from the
                // local repo at repoRoot.
                var resolvedCommentDiffs = BuildResolvedCommentDiffs(plannedTask, repoRoot);

                return new TaskReviewDto
                {
                    Task = plannedTask,
                    FileDiffBuckets = groupedBuckets,
                    GitConflicts = gitConflicts,
                    ConflictFiles = conflictFilesOnSuccess,
                    ResolvedComments = resolvedCommentDiffs
                };
            }
            catch (Exception ex) when (IsFileInUseError(ex))
            {
                // File locks are reported as a message the user can act on, with every list empty.
                return new TaskReviewDto
                {
                    Task = plannedTask,
                    FileDiffBuckets = new FileDiffBucketsDto(),
                    GitConflicts = null,
                    ConflictFiles = new List<TaskReviewConflictFileDto>(),
                    ResolvedComments = new List<ResolvedCommentDiffDto>(),
                    ErrorMessage = "Project files are in use. Stop any dev servers or terminals in this project, then click Reload."
                };
            }
        }

        /// <summary>
        /// For each conflicted path, collects the working-tree text with markers, the incoming
        /// (MERGE_HEAD) version, the current HEAD version and the merge-base version, plus the
        /// parsed hunks; any piece that cannot be read stays null.
        /// </summary>
        private List<TaskReviewConflictFileDto> BuildTaskReviewConflictFiles(
            string repoRoot,
            IEnumerable<string> conflictPaths)
        {
            var files = new List<TaskReviewConflictFileDto>();
            if (conflictPaths == null) return files;

            // Best-effort merge-base detection so UI can show ancestor/base.
            string? mergeHeadSha = null;
            try
            {
                // MERGE_HEAD exists only while a merge is in progress, and it is read straight
                // from the .git directory at the repo root; Trim drops the trailing newline before
                // the SHA is looked up.
                var mergeHeadPath = Path.Combine(repoRoot, ".git", "MERGE_HEAD");
                mergeHeadSha = File.Exists(mergeHeadPath) ? File.ReadAllText(mergeHeadPath).Trim() : null;
            }
            catch
            {
                mergeHeadSha = null;
            }

            // The repository is disposed when the method returns, so every blob read has to happen
            // inside this method.
            using var repo = new Repository(repoRoot);
            // Head.Tip can be null, for example on a branch with no commits; then the HEAD version
            // and the merge base stay null.
            var oursTip = repo.Head?.Tip; // orchestration task branch
            Commit? theirsTip = null;
            if (!string.IsNullOrWhiteSpace(mergeHeadSha))
            {
                try
                {
                    // Lookup can return a non-commit object, which the cast turns into null.
                    theirsTip = repo.Lookup(mergeHeadSha) as Commit;
                }
                catch
                {
                    theirsTip = null;
                }
            }

            Commit? mergeBase = null;
            if (oursTip != null && theirsTip != null)
            {
                try
                {
                    // A merge base is only searched when both tips are known; otherwise
                    // AncestorContent is null for every file.
                    mergeBase = repo.ObjectDatabase.FindMergeBase(oursTip, theirsTip);
                }
                catch
                {
                    mergeBase = null;
                }
            }

            // Blank paths are skipped and duplicates are removed ignoring case, but before slash
            // normalization, so "src\\A.cs" and "src/A.cs" would both produce an entry.
            foreach (var rawPath in conflictPaths.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Git tree lookups through commit[path] need forward slashes, so the forward-slash
                // form is what ReadBlobText and FilePath receive.
                var normalizedRel = rawPath.Replace('\\', '/');

                string? mergedWithMarkers = null;
                try
                {
                    // The disk read switches back to the platform separator.
                    var diskPath = Path.Combine(repoRoot, normalizedRel.Replace('/', Path.DirectorySeparatorChar));
                    mergedWithMarkers = File.Exists(diskPath) ? File.ReadAllText(diskPath) : null;
                }
                catch
                {
                    mergedWithMarkers = null;
                }

                // These are best-effort blob reads; absence is normal for deletions/new files.
                string? remoteMain = null;
                string? remoteFeature = null;
                string? ancestor = null;

                // The MERGE_HEAD side fills RemoteMainContent and the HEAD side fills
                // RemoteFeatureContent, the HEAD checkout being the task branch.
                try { remoteMain = ReadBlobText(repo, theirsTip, normalizedRel); } catch { }
                try { remoteFeature = ReadBlobText(repo, oursTip, normalizedRel); } catch { }
                try { ancestor = ReadBlobText(repo, mergeBase, normalizedRel); } catch { }

                // A file missing from disk yields null MergedWithConflictMarkers and an empty hunk
                // list, not a failure.
                var merged = mergedWithMarkers ?? string.Empty;
                var hunks = !string.IsNullOrWhiteSpace(merged)
                    ? MergeConflictTextUtilities.ExtractHunksWithMetadata(merged)
                    : new List<MergeConflictHunkDto>();

                files.Add(new TaskReviewConflictFileDto
                {
                    FilePath = normalizedRel,
                    RemoteMainContent = remoteMain,
                    RemoteFeatureContent = remoteFeature,
                    AncestorContent = ancestor,
                    MergedWithConflictMarkers = mergedWithMarkers,
                    ConflictHunks = hunks
                });
            }

            return files;
        }

        /// <summary>
        /// Builds the list of resolved comments with their individual commits AND their specific files.
        /// </summary>
        private List<ResolvedCommentDiffDto> BuildResolvedCommentDiffs(PlannedTaskDto task, string repoRoot)
        {
            // Returns one entry per resolved comment that has a resolving commit SHA, each with
            // the diffs of that commit narrowed to the comment's file, newest resolution first.
            var resolvedCommentDiffs = new List<ResolvedCommentDiffDto>();

            if (task?.ReviewComments == null || task.ReviewComments.Count == 0)
                return resolvedCommentDiffs;

            // Keys ignore case, so "ABC1" and "abc1" share one git diff call.
            var commitDiffsCache = new Dictionary<string, List<FileDiffDto>>(StringComparer.OrdinalIgnoreCase);
            // Comments that are unresolved or have no SHA are dropped and never appear in the
            // result.
            var resolvedComments = task.ReviewComments.Where(c => c.IsResolved && !string.IsNullOrWhiteSpace(c.ResolvedCommitSha));

            foreach (var comment in resolvedComments)
            {
                var sha = comment.ResolvedCommitSha!;

                // Reuse shared diffs across comments resolved in the same commit to avoid redundant git diffs.
                if (!commitDiffsCache.TryGetValue(sha, out var commitDiffs))
                {
                    try
                    {
                        commitDiffs = _gitAccessor.GetCommitDiffs(repoRoot, sha);
                    }
                    catch
                    {
                        // If the commit can't be diffed, degrade gracefully with an empty list.
                        commitDiffs = new List<FileDiffDto>();
                    }

                    commitDiffsCache[sha] = commitDiffs;
                }

                var relevantDiffs = FilterDiffsForComment(commitDiffs, comment);
                // If path matching finds nothing, the whole commit is shown; if the commit had no
                // diffs or could not be diffed, the entry keeps an empty list.
                if (relevantDiffs.Count == 0 && commitDiffs.Count > 0)
                {
                    // Fallback so the user still sees *something* for the commit if path matching misses.
                    relevantDiffs = new List<FileDiffDto>(commitDiffs);
                }

                // Each DTO gets its own list copy, so later changes to it cannot reach the cached
                // commit diffs shared by other comments.
                resolvedCommentDiffs.Add(new ResolvedCommentDiffDto
                {
                    Comment = comment,
                    CommitSha = sha,
                    FileDiffs = new List<FileDiffDto>(relevantDiffs)
                });
            }

            // Comments with no ResolvedTimestamp sort as DateTime.MinValue and end up last; ties
            // keep their original order.
            return resolvedCommentDiffs
                .OrderByDescending(rc => rc.Comment.ResolvedTimestamp ?? DateTime.MinValue)
                .ToList();
        }

        /// <summary>
        /// Returns the subset of commit diffs that most likely correspond to the specified comment.
        /// Always returns a new list so callers can freely add fallbacks without mutating the cache.
        /// </summary>
        private static List<FileDiffDto> FilterDiffsForComment(IEnumerable<FileDiffDto> commitDiffs, TaskReviewCommentDto comment)
        {
            // A null input is treated as empty, and the result is always a new list.
            var diffList = commitDiffs != null ? commitDiffs.ToList() : new List<FileDiffDto>();
            if (diffList.Count == 0)
                return diffList;

            // A comment with neither FilePath nor FileName gives no keys, so every diff in the
            // commit is kept.
            var commentKeys = ExpandCommentKeys(comment).ToList();
            if (commentKeys.Count == 0)
                return diffList;

            return diffList.Where(diff => DiffMatchesComment(diff, commentKeys)).ToList();
        }

        /// <summary>
        /// Two keys match when they are equal ignoring case or one ends with "/" plus the other.
        /// For example, comment key "Foo.cs" matches diff key "src/Foo.cs". Because leaf names are
        /// keys, comment "a/Foo.cs" also matches diff "b/Foo.cs" through their shared leaf
        /// "Foo.cs".
        /// </summary>
        private static bool DiffMatchesComment(FileDiffDto diff, IReadOnlyCollection<string> commentKeys)
        {
            // Callers reach this only with a non-empty list, but an empty one would match
            // everything.
            if (commentKeys.Count == 0)
                return true;

            var diffKeys = ExpandDiffKeys(diff).ToList();
            if (diffKeys.Count == 0)
                return false;

            foreach (var commentKey in commentKeys)
            {
                if (string.IsNullOrEmpty(commentKey))
                    continue;

                foreach (var diffKey in diffKeys)
                {
                    if (string.IsNullOrEmpty(diffKey))
                        continue;

                    if (string.Equals(diffKey, commentKey, StringComparison.OrdinalIgnoreCase))
                        return true;

                    // The "/" boundary keeps "Foo.cs" from matching "MyFoo.cs".
                    if (diffKey.EndsWith($"/{commentKey}", StringComparison.OrdinalIgnoreCase))
                        return true;

                    if (commentKey.EndsWith($"/{diffKey}", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keys from FilePath come first, then FileName; repeated keys only cause repeated
        /// comparisons.
        /// </summary>
        private static IEnumerable<string> ExpandCommentKeys(TaskReviewCommentDto comment)
        {
            foreach (var key in ExpandKeys(comment.FilePath))
                yield return key;

            foreach (var key in ExpandKeys(comment.FileName))
                yield return key;
        }

        /// <summary>
        /// All three path forms of a diff are used so that a match on any one of them is enough.
        /// </summary>
        private static IEnumerable<string> ExpandDiffKeys(FileDiffDto diff)
        {
            foreach (var key in ExpandKeys(diff.RelativePath))
                yield return key;

            foreach (var key in ExpandKeys(diff.FullPath))
                yield return key;

            foreach (var key in ExpandKeys(diff.FileName))
                yield return key;
        }

        /// <summary>
        /// Yields up to three keys: the normalized path, that path without leading slashes, and the
        /// leaf name. For example "\\src\\App\\Foo.cs" gives "/src/App/Foo.cs", "src/App/Foo.cs"
        /// and "Foo.cs". A bare name such as "Foo.cs" yields the same string twice, as itself and
        /// as its leaf.
        /// </summary>
        private static IEnumerable<string> ExpandKeys(string? raw)
        {
            var normalized = NormalizeForComparison(raw);
            if (string.IsNullOrEmpty(normalized))
                yield break;

            yield return normalized;

            var withoutLeadingSlash = normalized.TrimStart('/');
            if (!string.Equals(withoutLeadingSlash, normalized, StringComparison.Ordinal))
                yield return withoutLeadingSlash;

            var leaf = LeafName(normalized);
            if (!string.IsNullOrWhiteSpace(leaf))
                yield return leaf;
        }

        private static string NormalizeForComparison(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            // Backslashes become forward slashes before surrounding whitespace is trimmed; case is
            // left as is, and callers compare ignoring case.
            return value.Replace('\\', '/').Trim();
        }

        /// <summary>
        /// Strips trailing slashes, anything up to the last colon such as a drive prefix, and
        /// leading slashes, then takes the text after the last slash. For example
        /// "C:/repo/src/Foo.cs/" becomes "/repo/src/Foo.cs", then "repo/src/Foo.cs", and returns
        /// "Foo.cs". A colon in the last position is not cut.
        /// </summary>
        private static string LeafName(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return string.Empty;

            var trimmed = input.TrimEnd('/');
            var lastColon = trimmed.LastIndexOf(':');
            if (lastColon >= 0 && lastColon + 1 < trimmed.Length)
                trimmed = trimmed[(lastColon + 1)..];

            trimmed = trimmed.TrimStart('/');
            if (trimmed.Length == 0)
                return string.Empty;

            var lastSlash = trimmed.LastIndexOf('/');
            return lastSlash < 0 ? trimmed : trimmed[(lastSlash + 1)..];
        }

        /// <summary>
        /// Groups diffs into the bucketed FileDiffBucketsDto.
        /// Returns the buckets immediately. Also returns a flattened, legacy-order list via 'out' for backward compatibility.
        /// </summary>
        private FileDiffBucketsDto GroupFileDiffsBySection(List<FileDiffDto> diffs, out List<FileDiffGroupDto> flattenedLegacyOrder)
        {
            // Each diff lands in the first group whose directory prefix it matches, in the order
            // of the calls below: data model directories, React views and components, any other
            // react-app path, each service's folders, then a backend catch-all.
            var buckets = new FileDiffBucketsDto();
            var flat = new List<FileDiffGroupDto>();
            // Entries are keyed by the raw RelativePath, ignoring case, while prefixes are tested
            // on the normalized path.
            var grouped = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // track processed files

            // Yields "react-app/" with a trailing slash so that only paths inside that folder
            // match.
            string? ReactRoot()
            {
                if (!string.IsNullOrWhiteSpace(_global.ReactRootRelative))
                {
                    return PathUtility.NormalizePath(_global.ReactRootRelative) + "/";
                }
                return null;
            }

            // Captures diffs, grouped and flat, so each call consumes files left unclaimed by
            // earlier calls.
            void AddDirToBucket(string? dirRelative, string? groupName, List<FileDiffGroupDto> bucket)
            {
                if (string.IsNullOrWhiteSpace(dirRelative)) return;
                // The trailing slash keeps "Services/Contracts.Dto/" from matching files under
                // "Services/Contracts.Domain/".
                var prefix = PathUtility.NormalizePath(dirRelative) + "/";
                var group = new FileDiffGroupDto { GroupName = groupName };
                foreach (var diff in diffs)
                {
                    var normalized = PathUtility.NormalizePath(diff.RelativePath);
                    // A RelativePath repeated in diffs lands only once, in the first group that
                    // claims it.
                    if (grouped.Contains(diff.RelativePath)) continue; // de-dupe across buckets
                    if (normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        group.Files.Add(diff);
                        grouped.Add(diff.RelativePath);
                    }
                }

                // Directories with no changed files produce no group.
                if (group.Files.Count > 0)
                {
                    bucket.Add(group);
                    flat.Add(group); // preserve legacy flat structure
                }
            }

            // Database, Logic and Enums all sit under Contracts.Domain and DTOs under
            // Contracts.Dto, so here the order only sets the order of groups in DataModel.
            AddDirToBucket(_global.DatabaseDirRelative, "Database", buckets.DataModel);
            AddDirToBucket(_global.LogicDirRelative, "Logic", buckets.DataModel);
            AddDirToBucket(_global.EnumsDirRelative, "Enums", buckets.DataModel);
            AddDirToBucket(_global.DtosDirRelative, "DTOs", buckets.DataModel);

            // Files under src/api or src/stores have no group of their own and fall into Frontend
            // "Other".
            AddDirToBucket(_global.ReactViewsRelative, "Views", buckets.Frontend);
            AddDirToBucket(_global.ReactComponentsRelative, "Components", buckets.Frontend);

            // Catch-all for anything still under react-app/ so Frontend stays comprehensive.
            var reactRoot = ReactRoot();
            // Any react-app path left over goes to a Frontend "Other" group, which keeps it out of
            // the Backend catch-all.
            if (!string.IsNullOrWhiteSpace(reactRoot))
            {
                var remainder = new FileDiffGroupDto { GroupName = "Other" };
                foreach (var diff in diffs)
                {
                    var normalized = PathUtility.NormalizePath(diff.RelativePath);
                    if (grouped.Contains(diff.RelativePath)) continue;
                    if (normalized.StartsWith(reactRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        remainder.Files.Add(diff);
                        grouped.Add(diff.RelativePath);
                    }
                }
                if (remainder.Files.Count > 0)
                {
                    buckets.Frontend.Add(remainder);
                    flat.Add(remainder);
                }
            }

            // Backend buckets per service
            foreach (var service in _global.Services)
            {
                // Api is always first; Local follows once AddOptionalLocalProjectIfExists has
                // registered it, and each gets its own four groups.
                AddDirToBucket(service.ManagersRelative, $"{service.Name} Managers", buckets.Backend);
                AddDirToBucket(service.EnginesRelative, $"{service.Name} Engines", buckets.Backend);
                AddDirToBucket(service.AccessorsRelative, $"{service.Name} Accessors", buckets.Backend);
                AddDirToBucket(service.UtilitiesRelative, $"{service.Name} Utilities", buckets.Backend);
            }

            // Remaining non-react files go into Backend > Other
            var remainingBackend = new FileDiffGroupDto { GroupName = "Other" };
            // Whatever is left outside react-app, such as the solution or project files, goes into
            // Backend "Other".
            foreach (var diff in diffs)
            {
                if (grouped.Contains(diff.RelativePath)) continue;
                var normalized = PathUtility.NormalizePath(diff.RelativePath);

                // still exclude anything under react roots from backend-other
                var isReact = !string.IsNullOrWhiteSpace(reactRoot) && normalized.StartsWith(reactRoot, StringComparison.OrdinalIgnoreCase);

                if (isReact) continue;

                remainingBackend.Files.Add(diff);
                grouped.Add(diff.RelativePath);
            }

            if (remainingBackend.Files.Count > 0)
            {
                buckets.Backend.Add(remainingBackend);
                flat.Add(remainingBackend);
            }

            // The flat list holds the same group objects as the buckets, in the order they were
            // created.
            flattenedLegacyOrder = flat;
            return buckets;
        }

        /// <summary>
        /// If the App.Local project exists on disk, ensure the GlobalSystemContext includes it.
        /// </summary>
        private void AddOptionalLocalProjectIfExists(GlobalSystemContext global)
        {
            // Path is relative to repo/project root
            var localRel = PathUtility.CombineAndNormalize("Services", "App.Local", "App.Local.csproj");

            // Use the current root dir (repo root)
            var rootCandidate = global.RootDir ?? string.Empty;

            // If RootDir were null, Path.Combine with an empty root resolves the path against the
            // process working directory.
            var absoluteLocalProject = Path.Combine(rootCandidate, localRel);
            if (!File.Exists(absoluteLocalProject))
                return;

            // Avoid duplicates if the backend already has the context
            if (global.Services.Any(s => s.Name.Equals("Local", StringComparison.OrdinalIgnoreCase)))
                return;

            // The new context is added to the shared _global, so every later review on this
            // instance gets "Local" backend groups.
            global.Services.Add(new ServiceContext("Local", localRel)
            {
                ManagersRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Managers"),
                EnginesRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Engines"),
                AccessorsRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Accessors"),
                UtilitiesRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Utilities"),
            });
        }

        /// <summary>
        /// Detects lock errors by lower-cased message substrings, because git and IO failures
        /// surface with different exception types; a null exception gives false.
        /// </summary>
        private static bool IsFileInUseError(Exception? ex)
        {
            var message = (ex?.Message ?? string.Empty).ToLowerInvariant();
            return message.Contains("used by another process")
                || message.Contains("could not rmdir")
                || message.Contains("index.lock")
                || message.Contains("lockedfileexception")
                || message.Contains("git_directory_in_use");
        }

        /// <summary>
        /// Returns null for a missing commit or path, a non-blob entry such as a tree, or a binary
        /// blob, so callers can treat null as "no text for this side".
        /// </summary>
        internal static string? ReadBlobText(Repository repo, Commit? commit, string gitPath)
        {
            if (repo == null || commit == null || string.IsNullOrWhiteSpace(gitPath))
                return null;

            var entry = commit[gitPath];
            if (entry == null || entry.TargetType != TreeEntryTargetType.Blob)
                return null;

            var blob = entry.Target as Blob;
            if (blob == null)
                return null;

            // GetContentText decodes the blob with the library's default encoding.
            return blob.IsBinary ? null : blob.GetContentText();
        }
    }
}
