using Contracts.Domain.Enums;

namespace Contracts.Dto.Projects;

public class CreateLocalProjectRequestDto
{
    public Guid WorkspaceId { get; set; }
    public string ProjectName { get; set; } = string.Empty;
    public string? ProjectDescription { get; set; }
    public bool CreateDesktopElectronProject { get; set; }
}

public class CreateProjectRequestDto
{
    public Guid WorkspaceId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? UserFriendlyName { get; set; }
    public string Description { get; set; } = string.Empty;
    public string RepoName { get; set; } = string.Empty;
    public string GiteaRepoOwner { get; set; } = string.Empty;
    public bool IsDesktopElectronProject { get; set; }
}

public class ProjectDto
{
    public Guid Id { get; set; }
    public Guid WorkspaceId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? UserFriendlyName { get; set; }
    public string Description { get; set; } = string.Empty;
    public string GiteaRepoName { get; set; } = string.Empty;
    public string GiteaRepoOwner { get; set; } = string.Empty;
}

public class CreateProjectResponseDto
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public ProjectDto? Project { get; set; }
}

/// <summary>
/// The answer of both versions of "prepare the latest main for a local run": the older one fills the branch and commit
/// members, the newer one Success, Message and, when git blocks the checkout, the branch and the task that owns it.
/// </summary>
public class PrepareLatestMainForLocalRunResponseDto
{
    public string? BranchWeDevelopedNearLatestAndLocallyOn { get; set; }
    public bool IsOnMainBranch { get; set; }
    public string? CommitIdAfterCheckoutAndPull { get; set; }
    public string? PreviousLocalCommitId { get; set; }
    public string? GitSyncIssue { get; set; }

    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? CurrentBranchName { get; set; }
    public string? RelatedTaskId { get; set; }
    public GitCheckoutBlockedCtaKind? CtaKind { get; set; }
}
