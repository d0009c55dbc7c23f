/*
 * Exercises the task manager's jobs: starting or resuming work on a task, completing it through
 * frontend and backend builds and a merge into main, and asking a thread's agent for a completion
 * report. Each test resets the sample repository before and after it runs. Results are checked
 * against the returned DTOs, the clone and its bare remote, and task or chat state read back
 * through repo.Cloud. Call fixes the manager name, so each test passes only the method and its
 * request.
 */
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.Tasks;

namespace App.Local.Tests;

/// <summary>LocalTaskManager's jobs on the sample project and the stand-in's seed tasks.</summary>
[Collection("App")]
public class TaskTests : IDisposable
{
    /// <summary>
    /// A seed task other than TaskRepo.TaskId. Working it creates a branch whose name starts with
    /// Show_project_list.
    /// </summary>
    private static readonly Guid NewTaskId = Guid.Parse("5f302e97-1999-46dc-8dee-3e04681b0e9c");
    private readonly AppFixture app;
    private readonly TaskRepo repo;

    public TaskTests(AppFixture app)
    {
        this.app = app;
        repo = new TaskRepo(app);
        repo.Reset();
    }

    public void Dispose() => repo.Reset();

    private Task<T> Call<T>(string method, object request) => app.Invoke<T>("LocalTaskManager", method, request);

    /// <summary>
    /// Flattens the tree recursively: this directory's files, then those of every subdirectory at
    /// any depth.
    /// </summary>
    private static IEnumerable<FileTreeFileDto> Files(FileTreeDirectoryDto dir) => dir.Files.Concat(dir.Subdirectories.SelectMany(Files));

    [Fact]
    public async Task WorkTask_ChecksOutOrCreatesTheTaskBranch_ReturnsItsFileTrees_AndMarksANewTaskInProgress()
    {
        repo.MakeConflictWithMain(); // the task branch adds the login view; the clone is on main
        // Resuming a task whose branch exists checks that branch out, even though the clone was on
        // main.
        var resumed = await Call<WorkTaskWithFileTreesResultDto>("WorkTaskAsync", new TaskRequestDto { ProjectId = TaskRepo.ProjectId, TaskId = TaskRepo.TaskId });
        var resumedBranch = repo.Git("rev-parse", "--abbrev-ref", "HEAD");
        // The new task's tree lacks the login view, so its branch was not based on the task
        // branch.
        var started = await Call<WorkTaskWithFileTreesResultDto>("WorkTaskAsync", new TaskRequestDto { ProjectId = TaskRepo.ProjectId, TaskId = NewTaskId });
        var task = await repo.Cloud("TaskManager", "GetTask", new { ProjectId = TaskRepo.ProjectId, TaskId = NewTaskId });

        Assert.True(resumed.Success, resumed.Message);
        Assert.Equal(TaskRepo.Branch, resumedBranch);
        Assert.NotEqual(Guid.Empty, resumed.ThreadId);
        // The physical tree lists the repository's files, including the branch's added view with
        // DiffState Added. The architecture tree names model elements such as ProjectManager.
        Assert.Contains(Files(resumed.PhysicalFileTree!), f => f.FilePath == "Services/App.Api/Managers/ProjectManager.cs");
        Assert.Contains(Files(resumed.ArchitectureModelFileTree!), f => f.Name == "ProjectManager");
        Assert.Contains(Files(resumed.PhysicalFileTree!), f => f.FilePath == TaskRepo.LoginView && f.DiffState == DiffType.Added);
        Assert.DoesNotContain(Files(started.PhysicalFileTree!), f => f.FilePath == TaskRepo.LoginView);

        Assert.True(started.Success, started.Message);
        var branch = task["BranchName"]!.GetValue<string>();
        Assert.StartsWith("Show_project_list", branch);
        Assert.Equal(("InProgress", branch), (task["Status"]!.GetValue<string>(), repo.Git("rev-parse", "--abbrev-ref", "HEAD")));
        // HEAD equals origin's copy of the branch, so the new branch was pushed.
        Assert.Equal(repo.Git("rev-parse", "HEAD"), repo.Git("rev-parse", $"origin/{branch}"));
    }

    [Fact]
    public async Task CompleteTask_OnATaskTheCloudDoesNotHave_SaysItIsNotFound()
    {
        // A random id the service has no task for.
        var result = await Call<TaskCompletionResultDto>("CompleteTask", new TaskRequestDto { ProjectId = TaskRepo.ProjectId, TaskId = Guid.NewGuid() });

        Assert.Equal((false, "Task not found or already completed."), (result.Success, result.Message));
    }

    [Fact]
    public async Task BeginTaskCompletionReview_AsksTheAgentInTheThreadForTheCompletionReport()
    {
        // Opens a Coding chat for the seed task to get a real ThreadId.
        var threadId = (await repo.Cloud("ChatManager", "InitiateChat", new { ProjectId = TaskRepo.ProjectId, AgentType = "Coding", TaskId = TaskRepo.TaskId }))["ThreadId"]!.GetValue<string>();

        var result = await Call<OperationResultDto>("BeginTaskCompletionReview", new BeginTaskCompletionReviewRequestDto { ThreadId = threadId });
        var missing = await Call<OperationResultDto>("BeginTaskCompletionReview", new BeginTaskCompletionReviewRequestDto());

        Assert.True(result.Success, result.Message);
        // After the call the thread holds exactly one message, a system message that mentions
        // StoreTaskCompletionReport.
        var message = (await repo.Cloud("ChatManager", "GetThread", new { ThreadId = threadId }))["Messages"]!.AsArray().Single()!;
        Assert.Equal("SystemMessageDto", message["Type"]!.GetValue<string>());
        Assert.Contains("`StoreTaskCompletionReport`", message["Content"]!.GetValue<string>());
        Assert.Equal((false, "ThreadId is required."), (missing.Success, missing.Message));
    }

    [Fact]
    public async Task CompleteTask_ATypeErrorComesBackAsTheTypecheckSaysIt_OnceFixedTheBranchIsBuiltAndMergedIntoMain()
    {
        var request = new TaskRequestDto { ProjectId = TaskRepo.ProjectId, TaskId = TaskRepo.TaskId };
        const string view = "export default function LoginView() {\n  return <form />;\n}\n";
        repo.Git("checkout", "-q", TaskRepo.Branch);
        // A TypeScript type error: a string assigned to a number-typed constant.
        repo.Write(TaskRepo.LoginView, "export const attempts: number = \"none\";\n");

        var refused = await Call<TaskCompletionResultDto>("CompleteTask", request);
        // The edited file is on the remote branch even though completion was refused.
        var saved = repo.Remote("show", $"{TaskRepo.Branch}:{TaskRepo.LoginView}");
        repo.Write(TaskRepo.LoginView, view);
        var done = await Call<TaskCompletionResultDto>("CompleteTask", request);
        var again = await Call<WorkTaskWithFileTreesResultDto>("WorkTaskAsync", request);
        // Dispose only resets git, so the task is reopened here for later tests.
        await repo.Cloud("TaskManager", "MarkTaskInProgress", new { request.ProjectId, request.TaskId, BranchName = TaskRepo.Branch }); // open again for the other tests

        Assert.False(refused.Success);
        var error = Assert.Single(refused.FrontendBuild!.Errors);
        Assert.Contains("TS2322", error.Message);
        // The message is the single frontend error, and no backend build is reported after the
        // frontend fails.
        Assert.Equal((error.Message, null), (refused.Message, refused.BackendBuild));
        Assert.Contains("attempts", saved);

        Assert.True(done.Success, done.Message);
        Assert.True(done.FrontendBuild!.Succeeded && done.BackendBuild!.Succeeded);
        // Once completed, the task can no longer be worked.
        Assert.Equal((false, "Task not found or already completed."), (again.Success, again.Message));
        Assert.Equal(view.TrimEnd(), repo.Remote("show", $"main:{TaskRepo.LoginView}"));
    }
}
