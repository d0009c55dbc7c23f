using Contracts.Dto;
using Contracts.Dto.Projects;
using LibGit2Sharp;

namespace App.Local.Tests;

[Collection("App")]
public class ProjectTests(AppFixture app)
{
    static readonly Guid WorkspaceId = Guid.Parse("a29b1249-e791-44fa-bac1-6da27e74f3ab");
    static readonly Guid SampleProjectId = Guid.Parse("ab0084c5-0e62-4569-832f-64da3ff294e7");

    string Local(string name) => Path.Combine(app.Home, "RideProjects", name);
    string Remote(string name) => Path.Combine(app.GiteaRoot, "sample-org", name + ".git");

    Task<CreateProjectResponseDto> CreateAsync(string name) =>
        app.Invoke<CreateProjectResponseDto>("LocalProjectManager", "CreateLocalProject",
            new CreateLocalProjectRequestDto { WorkspaceId = WorkspaceId, ProjectName = name, ProjectDescription = "Lists things to do." });

    [Fact]
    public async Task CreateLocalProject_PushesTheStarterKitToANewRemoteAndRecordsTheProject()
    {
        var result = await CreateAsync("Todo App");

        Assert.True(result.Success, result.ErrorMessage);
        // Name replaces the space with an underscore; UserFriendlyName keeps the text as given.
        Assert.Equal(("Todo_App", "Todo App"), (result.Project!.Name, result.Project.UserFriendlyName));
        using var remote = new Repository(Remote("Todo_App"));
        var main = remote.Branches["main"].Tip;
        Assert.Equal("Initial StarterKit commit", main.MessageShort);
        Assert.NotNull(main["Services/Services.sln"]);
        // The starter kit's package.json already carries the project name in the initial commit.
        Assert.Contains("\"name\": \"Todo_App\"", ((Blob)main["react-app/package.json"].Target).GetContentText());
        Assert.Equal("Todo_App", (await app.Invoke<ProjectFullDto>("LocalProjectManager", "GetProjectOverviewByIdAsync", new ProjectIdDto { ProjectId = result.Project.Id })).Name);
    }

    [Fact]
    public async Task CreateLocalProject_RefusesANameThatIsTakenOrEmpty()
    {
        // An existing local folder is enough to make the name count as taken.
        Directory.CreateDirectory(Local("Taken"));
        Assert.False((await CreateAsync("Taken")).Success);
        // A whitespace-only name is refused as well.
        Assert.False((await CreateAsync(" ")).Success);
        // The refusal happens before anything is pushed, so no bare repository appears for the
        // taken name.
        Assert.False(Directory.Exists(Remote("Taken")));
    }

    [Fact]
    public async Task GetProjectOverview_MergesTheCloudRecordsAndClonesTheProject()
    {
        // Deleting the clone forces the overview call to clone it again, which the README check
        // then confirms.
        if (Directory.Exists(Local("SampleProject"))) Directory.Delete(Local("SampleProject"), true);

        var overview = await app.Invoke<ProjectOverviewDto>("LocalProjectManager", "GetProjectOverviewByIdAsync", new ProjectIdDto { ProjectId = SampleProjectId });

        Assert.Equal(("SampleProject", "Sample Project", WorkspaceId), (overview.Name, overview.UserFriendlyName, overview.WorkspaceId));
        Assert.Equal("A sample app with a login page and a project list.", overview.Overview);
        Assert.True(overview.InitialPlanningComplete);
        Assert.True(File.Exists(Path.Combine(Local("SampleProject"), "README.md")));
    }

    [Fact]
    public async Task PrepareLatestMainForLocalRun_BothVersionsCheckOutTheRemotesMain()
    {
        await app.Invoke<ProjectOverviewDto>("LocalProjectManager", "GetProjectOverviewByIdAsync", new ProjectIdDto { ProjectId = SampleProjectId });
        // Puts the clone on a task branch so the call has to switch back to main.
        using (var repo = new Repository(Local("SampleProject")))
            Commands.Checkout(repo, repo.Branches["task/add-login-page"] ?? repo.CreateBranch("task/add-login-page"));
        using var remote = new Repository(Remote("SampleProject"));
        var remoteMain = remote.Branches["main"].Tip.Sha;

        var newer = await app.Invoke<PrepareLatestMainForLocalRunResponseDto>("LocalProjectManager", "PrepareLatestMainForLocalRunAsync", new ProjectIdDto { ProjectId = SampleProjectId });
        Assert.True(newer.Success, newer.Message);

        // After the async variant, the older method must report the branch and being on main, with
        // the remote's main tip as the commit.
        var older = await app.Invoke<PrepareLatestMainForLocalRunResponseDto>("LocalProjectManager", "PrepareLatestMainForLocalRun", new ProjectIdDto { ProjectId = SampleProjectId });
        Assert.Equal(("main", true, remoteMain), (older.BranchWeDevelopedNearLatestAndLocallyOn, older.IsOnMainBranch, older.CommitIdAfterCheckoutAndPull));

        // edits left on main are kept on a branch of their own
        File.WriteAllText(Path.Combine(Local("SampleProject"), "notes.txt"), "not yet committed");
        // An uncommitted notes.txt on main must not block the update. It ends up committed on a
        // branch whose name starts rIDE-wip-main-, while HEAD matches the remote's main.
        Assert.True((await app.Invoke<PrepareLatestMainForLocalRunResponseDto>("LocalProjectManager", "PrepareLatestMainForLocalRunAsync", new ProjectIdDto { ProjectId = SampleProjectId })).Success);
        using var local = new Repository(Local("SampleProject"));
        Assert.Equal(remoteMain, local.Head.Tip.Sha);
        Assert.Contains(local.Branches, b => b.FriendlyName.StartsWith("rIDE-wip-main-") && b.Tip["notes.txt"] != null);
    }

    [Fact]
    public async Task DeleteProject_RemovesTheLocalFolderTheRemoteAndTheCloudRecord()
    {
        // A new project is created so the deletion leaves the shared sample alone.
        var project = (await CreateAsync("Short Lived")).Project!;

        var result = await app.Invoke<DeleteProjectResultDto>("LocalProjectManager", "DeleteProjectAsync", new DeleteProjectRequestDto { ProjectId = project.Id });

        Assert.True(result.Success, result.Message);
        Assert.True(result.GiteaRepoDeleted && result.LocalFilesDeleted);
        Assert.False(Directory.Exists(Local("Short_Lived")));
        Assert.False(Directory.Exists(Remote("Short_Lived")));
        // Post exposes the status code; looking up a deleted project must not succeed.
        Assert.False((await app.Post("LocalProjectManager", "GetProjectOverviewByIdAsync", new ProjectIdDto { ProjectId = project.Id })).IsSuccessStatusCode);
        // A second delete still counts as success, with its own message.
        var again = await app.Invoke<DeleteProjectResultDto>("LocalProjectManager", "DeleteProjectAsync", new DeleteProjectRequestDto { ProjectId = project.Id });
        Assert.Equal((true, "Project already deleted."), (again.Success, again.Message));
    }
}
