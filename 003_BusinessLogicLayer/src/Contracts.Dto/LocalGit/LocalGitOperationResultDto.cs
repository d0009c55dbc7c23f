/*
 * Results and requests for local git work. One result type has optional parts that describe a
 * success, a failure with guidance, or a merge conflict down to files and hunks. Two requests
 * cover saving a branch and starting a sync against a merge target. Nothing here runs git; the
 * types only carry its outcome.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.LocalGit;

public class LocalGitOperationResultDto
{
    public bool Success { get; set; }
    public LocalGitOperationResultKind Kind { get; set; }
    public string? UserMessage { get; set; }
    public string? BranchName { get; set; }
    public string? CommitSha { get; set; }
    public string? RepoPath { get; set; }
    public string? GiteaUsername { get; set; }
    /// <summary>
    /// Failure and Conflict are nullable and set independently of Success and Kind, so a reader
    /// must check each for null before use.
    /// </summary>
    public LocalGitFailureDto? Failure { get; set; }
    public LocalGitConflictReportDto? Conflict { get; set; }
    public GitCheckoutBlockedCtaKind? CtaKind { get; set; }
    public string? RelatedTaskId { get; set; }
}

public class LocalGitFailureDto
{
    public LocalGitFailureKind FailureKind { get; set; }
    public string UserGuidance { get; set; } = string.Empty;
    public string DiagnosticDetails { get; set; } = string.Empty;
}

public class LocalGitConflictReportDto
{
    public LocalGitConflictKind Kind { get; set; }
    public string Operation { get; set; } = string.Empty;
    public string BranchName { get; set; } = string.Empty;
    public string? MergeTarget { get; set; }
    public bool HasUnmergedEntries { get; set; }
    public List<LocalGitConflictFileDto> Files { get; set; } = new();
}

public class LocalGitConflictFileDto
{
    public string Path { get; set; } = string.Empty;
    public string ConflictType { get; set; } = string.Empty;
    /// <summary>
    /// The three flags follow git's index stages for a conflicted path: stage 1 is the common base,
    /// stage 2 is ours and stage 3 is theirs. A path added on both sides therefore has no stage 1.
    /// </summary>
    public bool HasStage1 { get; set; }
    public bool HasStage2 { get; set; }
    public bool HasStage3 { get; set; }
    public List<LocalGitConflictHunkDto> Hunks { get; set; } = new();
}

public class LocalGitConflictHunkDto
{
    public string Ours { get; set; } = string.Empty;
    public string Theirs { get; set; } = string.Empty;
}

public class LocalGitSaveBranchRequestDto
{
    public string RepoPath { get; set; } = string.Empty;
    public string BranchName { get; set; } = string.Empty;
    public string? GiteaUsername { get; set; }
    /// <summary>
    /// The Gitea credentials are optional strings carried in the request itself.
    /// </summary>
    public string? GiteaPassword { get; set; }
    public string? StashMarker { get; set; }
    public string CommitMessage { get; set; } = string.Empty;
    public string? AuthorName { get; set; }
    public string? AuthorEmail { get; set; }
}

public class LocalGitStartSyncRequestDto
{
    public string RepoPath { get; set; } = string.Empty;
    public string BranchName { get; set; } = string.Empty;
    public string MergeTarget { get; set; } = string.Empty;
    public string? GiteaUsername { get; set; }
    public string? GiteaPassword { get; set; }
}
