using Contracts.Dto;
using Contracts.Dto.LocalGit;
using Contracts.Dto.TaskReview;

namespace App.Local.Engines
{
    /// <summary>
    /// The task review's git steps: bring main into the task branch, the branch's changes against main,
    /// and the user's conflict resolutions committed and pushed.
    /// </summary>
    public partial class SourceControlEngine
    {
        /// <summary>Merges origin/main into the task branch (pushed when clean); on conflict the markers stay in the worktree.</summary>
        public Task<LocalGitOperationResultDto> StartReviewSyncAsync(string projectRoot, string featureBranch, string giteaUsername)
        {
            return SyncTaskBranchWithMainForCompletionAsync(projectRoot, featureBranch, giteaUsername, operationDisplayName: "Task review (sync with main)");
        }

        /// <summary>The task branch's committed changes since it forked from (or last merged) main; the review sync has fetched main.</summary>
        public Task<GetDiffsResponseDto> GetBranchDiffsAgainstMainAsync(string projectRoot, string mainBranch, string featureBranch, string giteaUsername)
        {
            return Task.FromResult(_git.GetBranchDiffsAgainstMain(projectRoot, mainBranch, featureBranch));
        }

        public async Task<LocalGitOperationResultDto> ApplyReviewResolutionsAsync(
            string projectRoot,
            string featureBranch,
            string giteaUsername,
            List<MergeFileResolutionDto> resolutions)
        {
            var result = new LocalGitOperationResultDto();
            await WithValidGitPassword(_userContextService.UserId!.Value, async (giteaPassword) =>
            {
                result = _git.ApplyResolutionsAndFinalizeMerge(
                    projectRoot,
                    featureBranch,
                    resolutions,
                    _userContextService.UserName,
                    _userContextService.UserEmail,
                    giteaUsername,
                    giteaPassword);
                return true;
            });
            return result;
        }
    }
}
