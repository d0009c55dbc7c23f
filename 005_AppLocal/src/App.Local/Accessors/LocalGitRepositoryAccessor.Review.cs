using App.Local.Utilities;
using App.Local.Utilities.I18n;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.LocalGit;
using Contracts.Dto.TaskReview;
using LibGit2Sharp;

namespace App.Local.Accessors
{
    /// <summary>
    /// The task review's part of the local repo accessor: a branch's and a commit's changes, the files in conflict,
    /// and writing the resolutions of a merge with main, then committing and pushing it.
    /// </summary>
    public partial class LocalGitRepositoryAccessor
    {
        /// <summary>The changes a commit made against its first parent (against nothing for a root commit).</summary>
        public List<FileDiffDto> GetCommitDiffs(string repoPath, string sha)
        {
            var t = CreateLocalizer();
            using var repo = OpenRepository(repoPath);
            var commit = repo.Lookup<Commit>(sha)
                ?? throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Git_CommitNotFoundInRepository), sha, repoPath));
            return TreeDiffs(repo, repoPath, commit.Parents.FirstOrDefault()?.Tree, commit.Tree);
        }

        /// <summary>
        /// The committed changes of <paramref name="featureBranch"/> since it forked from (or last merged) origin's
        /// <paramref name="mainBranch"/>: its fork point's tree against its tip's tree.
        /// </summary>
        public GetDiffsResponseDto GetBranchDiffsAgainstMain(string repoPath, string mainBranch, string featureBranch)
        {
            var t = CreateLocalizer();
            using var repo = OpenRepository(repoPath);
            var feature = repo.Branches[featureBranch]
                ?? throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Git_BranchNotFound), featureBranch));
            var main = repo.Branches[$"origin/{mainBranch}"] ?? repo.Branches[mainBranch];
            var forkPoint = main == null ? null : repo.ObjectDatabase.FindMergeBase(main.Tip, feature.Tip);
            return new GetDiffsResponseDto { FileDiffs = TreeDiffs(repo, repoPath, forkPoint?.Tree, feature.Tip.Tree) };
        }

        private static List<FileDiffDto> TreeDiffs(Repository repo, string repoPath, Tree oldTree, Tree newTree)
        {
            var diffs = new List<FileDiffDto>();
            foreach (var change in repo.Diff.Compare<Patch>(oldTree, newTree))
            {
                var omitContent = ShouldOmitDiffContent(repoPath, change.Path, change.Patch);
                diffs.Add(new FileDiffDto
                {
                    FileName = Path.GetFileName(change.Path),
                    FullPath = Path.Combine(repoPath, change.Path),
                    RelativePath = change.Path,
                    DiffType = change.Status switch
                    {
                        ChangeKind.Added => DiffType.Added,
                        ChangeKind.Modified => DiffType.Modified,
                        ChangeKind.Deleted => DiffType.Deleted,
                        ChangeKind.Renamed => DiffType.Renamed,
                        _ => DiffType.None,
                    },
                    DiffContent = omitContent ? string.Empty : change.Patch ?? string.Empty,
                    OriginalContent = omitContent ? string.Empty : BlobText(oldTree?[change.OldPath]),
                    NewContent = omitContent ? string.Empty : BlobText(newTree[change.Path]),
                });
            }

            return diffs;
        }

        /// <summary>Paths git holds as unmerged, and changed paths whose text still has conflict markers.</summary>
        public List<string> GetConflictedFilePaths(string repoPath)
        {
            return NormalizePaths(GetUnmergedPathsFromGitStatus(repoPath).Concat(GetModifiedPathsWithConflictMarkers(repoPath)));
        }

        /// <summary>
        /// Writes each file's resolved text into the worktree of a merge in progress on <paramref name="branchName"/>,
        /// and once no conflict is left, commits the merge and pushes the branch.
        /// </summary>
        public LocalGitOperationResultDto ApplyResolutionsAndFinalizeMerge(
            string repoPath,
            string branchName,
            IEnumerable<MergeFileResolutionDto> resolutions,
            string authorName,
            string authorEmail,
            string userName,
            string userPassword)
        {
            var t = CreateLocalizer();
            if (string.IsNullOrWhiteSpace(repoPath) || !Directory.Exists(Path.Combine(repoPath, ".git")))
            {
                return NotAppliedResult(t.T(LocalStringKey.Git_RepositoryWorkingDirectoryMissing));
            }

            return ExecuteStructured(repoPath, "ApplyReviewResolutions", () =>
            {
                using var repo = OpenRepository(repoPath);
                var currentBranch = repo.Head.FriendlyName;
                if (!string.Equals(currentBranch, branchName, StringComparison.Ordinal))
                {
                    return NotAppliedResult(string.Format(t.T(LocalStringKey.Git_RepoNotOnExpectedBranch), branchName, currentBranch));
                }

                if (!repo.Info.CurrentOperation.HasFlag(CurrentOperation.Merge) && GetUnmergedPathsFromGitStatus(repoPath).Count == 0)
                {
                    // Asked again after the merge was committed: main is then already part of the branch.
                    var main = repo.Branches["origin/main"];
                    return main != null && repo.ObjectDatabase.FindMergeBase(repo.Head.Tip, main.Tip)?.Sha == main.Tip.Sha
                        ? SuccessResult(t.T(LocalStringKey.Git_MergeAlreadyComplete))
                        : NotAppliedResult(t.T(LocalStringKey.Git_NoMergeInProgress));
                }

                var root = Path.GetFullPath(repoPath) + Path.DirectorySeparatorChar;
                foreach (var resolution in resolutions ?? Enumerable.Empty<MergeFileResolutionDto>())
                {
                    var fullPath = Path.GetFullPath(Path.Combine(root, resolution.FilePath.Replace('\\', '/').TrimStart('/')));
                    if (!fullPath.StartsWith(root, StringComparison.Ordinal))
                    {
                        throw new ArgumentException($"'{resolution.FilePath}' is outside the repository.");
                    }

                    File.WriteAllText(fullPath, resolution.ResolvedContent ?? string.Empty);
                }

                var markerPaths = GetModifiedPathsWithConflictMarkers(repoPath);
                if (markerPaths.Count > 0)
                {
                    var report = BuildConflictReport(repoPath, "ApplyReviewResolutions", branchName, "origin/main");
                    foreach (var path in markerPaths.Where(p => report.Files.All(f => !string.Equals(f.Path, p, StringComparison.OrdinalIgnoreCase))))
                    {
                        report.Files.Add(new LocalGitConflictFileDto { Path = path, ConflictType = "Content" });
                    }
                    report.HasUnmergedEntries = true;
                    return ConflictResult(report, t.T(LocalStringKey.Git_ConflictMarkersStillPresentResolveBeforeContinuing));
                }

                string commitSha;
                try
                {
                    var sig = new Signature(
                        string.IsNullOrWhiteSpace(authorName) ? "rIDE" : authorName,
                        string.IsNullOrWhiteSpace(authorEmail) ? "ride@ide.example" : authorEmail,
                        DateTimeOffset.Now);
                    commitSha = FinalizeExistingMergeIfResolved(repo, repoPath, GitFailureCodes.MergeConflicts, $"Merge origin/main into {branchName}", sig).CommitSha;
                }
                catch (InvalidOperationException ex) when (ex.Message.StartsWith(GitFailureCodes.MergeConflicts, StringComparison.Ordinal))
                {
                    return ConflictResult(
                        BuildConflictReport(repoPath, "ApplyReviewResolutions", branchName, "origin/main"),
                        t.T(LocalStringKey.Git_ConflictsRemainAfterApplyingResolutions));
                }

                Push(repoPath, branchName, userName, userPassword);
                var result = SuccessResult(t.T(LocalStringKey.Git_ConflictsResolvedAndPushed));
                result.CommitSha = commitSha;
                return result;
            });
        }

        private static LocalGitOperationResultDto NotAppliedResult(string userMessage)
        {
            return new LocalGitOperationResultDto
            {
                Success = false,
                Kind = LocalGitOperationResultKind.HandledFailure,
                UserMessage = userMessage,
            };
        }

        private static string BlobText(TreeEntry entry)
        {
            return entry?.Target is Blob blob && !blob.IsBinary ? blob.GetContentText() : string.Empty;
        }
    }
}
