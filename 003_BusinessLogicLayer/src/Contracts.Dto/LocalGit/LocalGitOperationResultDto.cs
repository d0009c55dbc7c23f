namespace Contracts.Dto.LocalGit;

public class LocalGitOperationResultDto
{
    public bool Success { get; set; }
    public string? UserMessage { get; set; }
    public string? BranchName { get; set; }
    public string? CommitSha { get; set; }
    public string? RepoPath { get; set; }
    public string? GiteaUsername { get; set; }
}
