/*
 * Describes the pieces of a merge conflict shown in a task review: one hunk with its main and
 * feature text, labels, line ranges and counts, and a task whose branch is involved.
 */
namespace Contracts.Dto.TaskReview;

public class MergeConflictHunkDto
{
    public int StartLine { get; set; }
    public int EndLine { get; set; }
    public string MainLabel { get; set; } = string.Empty;
    public string MainContent { get; set; } = string.Empty;
    public string FeatureLabel { get; set; } = string.Empty;
    public string FeatureContent { get; set; } = string.Empty;
    public int FeatureStartLine { get; set; }
    public int FeatureEndLine { get; set; }
    public int MainStartLine { get; set; }
    public int MainEndLine { get; set; }
    public int FeatureLineCount { get; set; }
    public int MainLineCount { get; set; }
    /// <summary>
    /// ApplyConflictChoiceRequestDto names the hunk to resolve through HunkStableId, which is
    /// matched against this value.
    /// </summary>
    public string StableId { get; set; } = string.Empty;
}

public class ConflictingTaskDto
{
    public Guid TaskId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string BranchName { get; set; } = string.Empty;
}
