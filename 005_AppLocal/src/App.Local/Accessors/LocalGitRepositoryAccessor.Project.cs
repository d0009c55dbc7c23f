using App.Local.Utilities.Helpers;
using LibGit2Sharp;

namespace App.Local.Accessors
{
    /// <summary>
    /// Git steps on a project named by its name (its folder is ProjectPathHelper.GetProjectRoot), as
    /// LocalProjectManager.PrepareLatestMainForLocalRun takes them.
    /// </summary>
    public partial class LocalGitRepositoryAccessor
    {
        public sealed record ProjectGitCommitDetails(string? CommitId, string BranchName, bool IsNoCommitYet);

        /// <summary>The checked-out branch and its head commit; null when the project has no repository.</summary>
        public ProjectGitCommitDetails? ExecuteProjectGitCommitDetails(string projectName)
        {
            var root = ProjectPathHelper.GetProjectRoot(projectName);
            if (!Repository.IsValid(root)) return null;
            using var repo = new Repository(root);
            var tip = repo.Head.Tip;
            return new ProjectGitCommitDetails(tip?.Sha, repo.Head.FriendlyName, tip == null);
        }

        public bool HasRemoteBranch(string projectName, string branchName)
        {
            using var repo = OpenRepository(ProjectPathHelper.GetProjectRoot(projectName));
            return repo.Branches[$"origin/{branchName}"] != null;
        }

        /// <summary>The commit a remote-tracking branch ("origin/main") points at.</summary>
        public string? ResolveRemoteBranchHead(string projectName, string remoteBranchName)
        {
            using var repo = OpenRepository(ProjectPathHelper.GetProjectRoot(projectName));
            return repo.Branches[remoteBranchName]?.Tip?.Sha;
        }

        /// <summary>Checks the branch out, creating it at the current commit when it does not exist.</summary>
        public void Checkout(string projectName, string branchName)
        {
            using var repo = OpenRepository(ProjectPathHelper.GetProjectRoot(projectName));
            var branch = repo.Branches[branchName] ?? repo.CreateBranch(branchName);
            Commands.Checkout(repo, branch);
        }

        /// <summary>Merges the commit into the checked-out branch; on conflicts the merge is undone and false returned.</summary>
        public bool Merge(string projectName, string commitSha)
        {
            using var repo = OpenRepository(ProjectPathHelper.GetProjectRoot(projectName));
            var result = repo.Merge(repo.Lookup<Commit>(commitSha), CreateSignature(), new MergeOptions());
            if (result.Status != MergeStatus.Conflicts) return true;
            repo.Reset(ResetMode.Hard, repo.Head.Tip);
            return false;
        }
    }
}
