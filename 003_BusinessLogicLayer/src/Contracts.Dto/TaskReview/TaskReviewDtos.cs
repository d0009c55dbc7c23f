using Contracts.Domain.Enums;
using Contracts.Dto.LocalGit;
using Contracts.Dto.Tasks;

namespace Contracts.Dto.TaskReview;

public class BeginTaskReviewRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
}

/// <summary>
/// What a task review shows: the branch's changes against main in buckets, the files in conflict with main,
/// and the changes made for each resolved review comment.
/// </summary>
public class TaskReviewDto
{
    public PlannedTaskDto Task { get; set; } = new();
    public FileDiffBucketsDto FileDiffBuckets { get; set; } = new();
    public LocalGitConflictReportDto? GitConflicts { get; set; }
    public List<TaskReviewConflictFileDto> ConflictFiles { get; set; } = new();
    public List<ResolvedCommentDiffDto> ResolvedComments { get; set; } = new();
    public string? ErrorMessage { get; set; }
    public GitCheckoutBlockedCtaKind? CheckoutBlockedCtaKind { get; set; }
    public string? CheckoutBlockedTaskId { get; set; }
}

public class FileDiffBucketsDto
{
    public List<FileDiffGroupDto> DataModel { get; set; } = new();
    public List<FileDiffGroupDto> Frontend { get; set; } = new();
    public List<FileDiffGroupDto> Backend { get; set; } = new();
}

public class FileDiffGroupDto
{
    public string? GroupName { get; set; }
    public List<FileDiffDto> Files { get; set; } = new();
}

/// <summary>One file in conflict: main's, the task branch's and the common ancestor's text, the merged text with markers, and its hunks.</summary>
public class TaskReviewConflictFileDto
{
    public string FilePath { get; set; } = string.Empty;
    public string? RemoteMainContent { get; set; }
    public string? RemoteFeatureContent { get; set; }
    public string? AncestorContent { get; set; }
    public string? MergedWithConflictMarkers { get; set; }
    public List<MergeConflictHunkDto> ConflictHunks { get; set; } = new();
}

public class ResolvedCommentDiffDto
{
    public TaskReviewCommentDto Comment { get; set; } = new();
    public string CommitSha { get; set; } = string.Empty;
    public List<FileDiffDto> FileDiffs { get; set; } = new();
}

public class ApplyConflictChoiceRequestDto
{
    public string FilePath { get; set; } = string.Empty;
    public string MergedWithConflictMarkers { get; set; } = string.Empty;
    public string HunkStableId { get; set; } = string.Empty;

    /// <summary>Main, Feature, Both or Custom.</summary>
    public string? Choice { get; set; }
    public string? CustomContent { get; set; }
}

public class ApplyConflictChoiceResponseDto
{
    public string MergedWithConflictMarkers { get; set; } = string.Empty;
    public List<MergeConflictHunkDto> ConflictHunks { get; set; } = new();
    public bool Resolved { get; set; }
    public string? Message { get; set; }
}

public class ApplyMergeResolutionsRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
    public List<MergeFileResolutionDto> Resolutions { get; set; } = new();
}

/// <summary>A conflicted file's resolved text (ApplyConflictChoice's result once no hunk is left), written over the file.</summary>
public class MergeFileResolutionDto
{
    public string FilePath { get; set; } = string.Empty;
    public string ResolvedContent { get; set; } = string.Empty;
}
