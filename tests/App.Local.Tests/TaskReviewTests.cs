/*
 * Exercises the review manager's three jobs against a real git clone and its bare remote: loading
 * a task review, resolving one conflict hunk at a time, and applying the resolved text. The
 * constructor calls MakeConflictWithMain before each test, so the task branch and main both change
 * the first line of README.md in different ways, and Dispose resets the sample afterwards. Three
 * private helpers build the request DTOs and call the manager through app.Invoke. Each test then
 * checks the returned DTOs and reads the repositories with git to confirm what was written,
 * committed and pushed.
 */
using Contracts.Domain.Enums;
using Contracts.Dto.LocalGit;
using Contracts.Dto.TaskReview;

namespace App.Local.Tests;

/// <summary>
/// LocalReviewManager's jobs on the sample project and the seed task "Add login page" (branch task/add-login-page),
/// with a real conflict between the task branch and main made before each test.
/// </summary>
[Collection("App")]
public class TaskReviewTests : IDisposable
{
    private readonly AppFixture app;
    private readonly TaskRepo repo;

    public TaskReviewTests(AppFixture app)
    {
        this.app = app;
        repo = new TaskRepo(app);
        // xUnit makes a new instance for each test, so each test gets a freshly built conflict.
        // After this call the clone is on main.
        repo.MakeConflictWithMain();
    }

    /// <summary>
    /// Reset puts the sample back and force-pushes the task branch to main's tip, so the next test
    /// in the shared "App" collection starts clean.
    /// </summary>
    public void Dispose() => repo.Reset();

    private Task<TaskReviewDto> LoadReview() =>
        app.Invoke<TaskReviewDto>("LocalReviewManager", "LoadTaskReview", new BeginTaskReviewRequestDto { ProjectId = TaskRepo.ProjectId, TaskId = TaskRepo.TaskId });

    /// <summary>
    /// The whole merged text goes in, and the updated text plus the remaining hunks come back.
    /// Feeding one response into the next call resolves hunks in turn.
    /// </summary>
    private Task<ApplyConflictChoiceResponseDto> Choose(string text, string hunkId, string choice, string? custom = null) =>
        app.Invoke<ApplyConflictChoiceResponseDto>("LocalReviewManager", "ApplyConflictChoice", new ApplyConflictChoiceRequestDto
        {
            FilePath = "README.md", MergedWithConflictMarkers = text, HunkStableId = hunkId, Choice = choice, CustomContent = custom
        });

    /// <summary>
    /// Sends one resolution for README.md with its full resolved content. The second test shows the
    /// manager commits this and pushes it.
    /// </summary>
    private Task<LocalGitOperationResultDto> ApplyResolution(string content) =>
        app.Invoke<LocalGitOperationResultDto>("LocalReviewManager", "ApplyMergeResolutions", new ApplyMergeResolutionsRequestDto
        {
            ProjectId = TaskRepo.ProjectId, TaskId = TaskRepo.TaskId,
            Resolutions = [new MergeFileResolutionDto { FilePath = "README.md", ResolvedContent = content }]
        });

    [Fact]
    public async Task LoadTaskReview_ShowsTheBranchChangesInBucketsAndTheFileInConflictWithMain()
    {
        var review = await LoadReview();

        Assert.Null(review.ErrorMessage);
        // Loading the review checks out the task branch, even though the clone was left on main.
        Assert.Equal(TaskRepo.Branch, repo.Git("rev-parse", "--abbrev-ref", "HEAD"));
        // The added login view is grouped under "Views" in the Frontend bucket, while README.md is
        // listed in the Backend bucket as Modified.
        var views = Assert.Single(review.FileDiffBuckets.Frontend, g => g.GroupName == "Views");
        Assert.Equal((TaskRepo.LoginView, DiffType.Added), (views.Files.Single().RelativePath, views.Files.Single().DiffType));
        Assert.Contains(review.FileDiffBuckets.Backend.SelectMany(g => g.Files), f => f.RelativePath == "README.md" && f.DiffType == DiffType.Modified);
        Assert.Equal("README.md", Assert.Single(review.GitConflicts!.Files).Path);

        var file = Assert.Single(review.ConflictFiles);
        // The three sides are main's title, the feature's title and the original "# SampleProject"
        // header. The single hunk holds only the differing first line of each side.
        Assert.StartsWith(TaskRepo.MainTitle, file.RemoteMainContent);
        Assert.StartsWith(TaskRepo.FeatureTitle, file.RemoteFeatureContent);
        Assert.StartsWith("# SampleProject\n", file.AncestorContent);
        var hunk = Assert.Single(file.ConflictHunks);
        Assert.Equal((TaskRepo.FeatureTitle, TaskRepo.MainTitle), (hunk.FeatureContent, hunk.MainContent));
    }

    [Fact]
    public async Task ResolvingTheConflict_OneHunkChosenThenTheFileWrittenCommittedAndPushed()
    {
        var file = Assert.Single((await LoadReview()).ConflictFiles);

        var chosen = await Choose(file.MergedWithConflictMarkers!, file.ConflictHunks[0].StableId, "Both");
        var result = await ApplyResolution(chosen.MergedWithConflictMarkers);

        Assert.True(chosen.Resolved);
        // "Both" puts main's line first and the feature's line after it.
        Assert.StartsWith($"{TaskRepo.MainTitle}\n{TaskRepo.FeatureTitle}\n", chosen.MergedWithConflictMarkers);
        Assert.True(result.Success, result.UserMessage);
        Assert.Equal("Conflicts resolved and pushed.", result.UserMessage);
        // Run trims git output, so the remote README matches the chosen text without its trailing
        // newline. A merge-base equal to main's tip shows main was merged into the task branch.
        Assert.Equal(result.CommitSha, repo.Remote("rev-parse", TaskRepo.Branch));
        Assert.Equal(chosen.MergedWithConflictMarkers.TrimEnd(), repo.Remote("show", $"{TaskRepo.Branch}:README.md"));
        Assert.Equal(repo.Remote("rev-parse", "main"), repo.Remote("merge-base", "main", TaskRepo.Branch));
    }

    [Fact]
    public async Task ApplyConflictChoice_ResolvesOneHunkAtATime_AndRefusesUnknownHunksAndChoices()
    {
        // CRLF text with two hunks. Each HEAD side holds a feature line and each other side a main
        // line.
        const string text = "a\r\n<<<<<<< HEAD\r\nfeature 1\r\n=======\r\nmain 1\r\n>>>>>>> main\r\nb\r\n<<<<<<< HEAD\r\nfeature 2\r\n=======\r\nmain 2\r\n>>>>>>> main\r\nc\r\n";

        // An unknown hunk id leaves the text unchanged and still reports both hunks. Their
        // StableIds drive the calls below.
        var unknown = await Choose(text, "no-such-hunk", "Main");
        var first = await Choose(text, unknown.ConflictHunks[0].StableId, "Main");
        // After the first hunk is resolved, the second is the only one left at index 0. Custom
        // content resolves it, and the CRLF endings are kept.
        var second = await Choose(first.MergedWithConflictMarkers, first.ConflictHunks[0].StableId, "Custom", "custom 2");
        // Choosing the second hunk from the original text leaves the first hunk's markers in
        // place.
        var feature = await Choose(text, unknown.ConflictHunks[1].StableId, "Feature");
        // "Theirs" is refused with the text returned unchanged.
        var refused = await Choose(text, unknown.ConflictHunks[0].StableId, "Theirs");

        Assert.Equal((false, 2, text), (unknown.Resolved, unknown.ConflictHunks.Count, unknown.MergedWithConflictMarkers));
        Assert.Contains("was not found", unknown.Message);
        Assert.Equal((false, 1), (first.Resolved, first.ConflictHunks.Count));
        Assert.StartsWith("a\r\nmain 1\r\nb\r\n<<<<<<< HEAD", first.MergedWithConflictMarkers);
        Assert.Equal((true, "a\r\nmain 1\r\nb\r\ncustom 2\r\nc\r\n"), (second.Resolved, second.MergedWithConflictMarkers));
        Assert.EndsWith("b\r\nfeature 2\r\nc\r\n", feature.MergedWithConflictMarkers);
        Assert.Equal((false, text, "Unsupported choice 'Theirs'."), (refused.Resolved, refused.MergedWithConflictMarkers, refused.Message));
    }

    [Fact]
    public async Task ApplyMergeResolutions_RefusesTextThatStillHasMarkers_AndOnceMergedSaysSo()
    {
        var file = Assert.Single((await LoadReview()).ConflictFiles);

        // Text still holding markers is refused as ConflictedNeedsResolution, and the conflicted
        // files are listed.
        var marked = await ApplyResolution(file.MergedWithConflictMarkers!);
        var resolved = await ApplyResolution(file.RemoteFeatureContent!);
        // Applying again after the merge is done succeeds and says the merge is already complete,
        // rather than failing.
        var again = await ApplyResolution(file.RemoteFeatureContent!);

        Assert.Equal((false, LocalGitOperationResultKind.ConflictedNeedsResolution), (marked.Success, marked.Kind));
        Assert.Equal("Conflict markers are still present. Resolve them before continuing.", marked.UserMessage);
        Assert.Contains(marked.Conflict!.Files, f => f.Path == "README.md");
        Assert.True(resolved.Success, resolved.UserMessage);
        Assert.Equal((true, "Merge is already complete."), (again.Success, again.UserMessage));
    }
}
