/*
 * Runs LocalMigrationManager.CheckAndApplyMigrationsAsync against the sample project and checks
 * three things: the version held by the stub's MigrationManager, the commits added to the remote's
 * main, and the files changed locally. SampleAt reruns samples/setup.sh and then lowers the
 * version. It returns the remote main tip, so CommitsSince lists only the commits the migration
 * pushed. Cloud posts straight to the stub's /api/invoke with a bearer token, while Migrate goes
 * through the local app. DisposeAsync puts version 25 back after any test that used the sample, so
 * other tests in the App collection see it unchanged.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using App.Local.Utilities.I18n;
using App.ServiceInvoker;
using Contracts.Dto;
using LibGit2Sharp;

namespace App.Local.Tests;

/// <summary>
/// LocalMigrationManager on the sample project that samples/setup.sh puts in place, its version set lower in the cloud stand-in;
/// after each test the sample is put back as it was (its files on the remote's main and locally, version 25) for the other tests.
/// </summary>
[Collection("App")]
public class MigrationTests(AppFixture app) : IAsyncLifetime
{
    /// <summary>
    /// Set by SampleAt, so DisposeAsync restores the sample only after tests that used it.
    /// </summary>
    bool usedSample;

    static readonly Guid SampleProjectId = Guid.Parse("ab0084c5-0e62-4569-832f-64da3ff294e7");
    /// <summary>
    /// These are the commits a run from version 5 pushes, oldest first. From version 10 only the
    /// last three appear, so the first comes from a step numbered 10 or lower.
    /// </summary>
    static readonly string[] RepoSteps = ["Migration ViteConfigAndPackageJson", "Migration ProjectReadme", "Migration ApiClientAbortSignal", "Migration DotnetSdkAlignmentV20"];

    string Root(string name) => Path.Combine(app.Home, "RideProjects", name);
    string ApiCsproj => File.ReadAllText(Path.Combine(Root("SampleProject"), "Services", "App.Api", "App.Api.csproj"));
    Repository Remote() => new(Path.Combine(app.GiteaRoot, "sample-org", "SampleProject.git"));

    async Task<T> Cloud<T>(string manager, string method, object parameter)
    {
        // Fresh serializer options keep the property names in PascalCase; JsonContent's own
        // default would camel-case them.
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/invoke") { Content = JsonContent.Create(new { ManagerName = manager, MethodName = method, Parameters = new[] { parameter } }, options: new JsonSerializerOptions()) };
        request.Headers.Authorization = new("Bearer", AppFixture.Token());
        var response = await app.Stub.SendAsync(request);
        // The body is the failure message, so a refused cloud call shows its error text.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return (await response.Content.ReadFromJsonAsync<T>(ServiceInvokerEndpoints.Json))!;
    }

    Task SetVersion(Guid projectId, int version) =>
        Cloud<OperationResultDto>("MigrationManager", "UpdateProjectVersionAsync", new UpdateProjectVersionRequestDto { ProjectId = projectId, NewVersion = version });

    async Task<int> Version(Guid projectId) => (await Cloud<ProjectVersionDto>("MigrationManager", "GetProjectVersionAsync", new ProjectIdDto { ProjectId = projectId })).Version;

    Task<CheckAndApplyMigrationsResponseDto> Migrate(Guid projectId) =>
        app.Invoke<CheckAndApplyMigrationsResponseDto>("LocalMigrationManager", "CheckAndApplyMigrationsAsync", new ProjectIdDto { ProjectId = projectId });

    /// The sample project at ~/RideProjects/SampleProject, its files pushed to the stand-in's repository, at the given version.
    async Task<string> SampleAt(int version)
    {
        usedSample = true;
        // Stderr is read in a task started before stdout is drained, so neither pipe fills and
        // stalls the script. Its text becomes the failure message on a nonzero exit.
        using var setup = Process.Start(new ProcessStartInfo("bash", [Path.Combine(AppFixture.RepoRoot, "samples", "setup.sh"), app.GiteaRoot]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var error = setup.StandardError.ReadToEndAsync();
        await setup.StandardOutput.ReadToEndAsync();
        await setup.WaitForExitAsync();
        Assert.True(setup.ExitCode == 0, await error);
        // The version is set after the script, so the migration starts from the requested value.
        await SetVersion(SampleProjectId, version);
        using var remote = Remote();
        return remote.Branches["main"].Tip.Sha;
    }

    /// The commit messages on the remote's main after the given commit, oldest first.
    List<string> CommitsSince(string sha)
    {
        using var remote = Remote();
        // Lists commits reachable from main but not from sha, in reversed topological order so the
        // oldest comes first, as in RepoSteps.
        return remote.Commits.QueryBy(new CommitFilter { IncludeReachableFrom = "main", ExcludeReachableFrom = sha, SortBy = CommitSortStrategies.Topological | CommitSortStrategies.Reverse })
            .Select(c => c.MessageShort).ToList();
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        if (usedSample) await SampleAt(25);
    }

    [Fact]
    public async Task CheckAndApplyMigrations_BringsAnOldProjectToTheCurrentVersionAndLeavesACurrentOneAsItIs()
    {
        var before = await SampleAt(5);

        var result = await Migrate(SampleProjectId);

        Assert.True(result.Success && result.MigrationsApplied, result.Message);
        Assert.Equal(25, await Version(SampleProjectId));
        Assert.Equal(RepoSteps, CommitsSince(before));
        Assert.Contains(result.Notices, n => n.Version == 12);
        Assert.Contains("<Watch Include=\"appsettings.Development.json\" />", ApiCsproj);
        Assert.True(File.Exists(Path.Combine(Root("SampleProject"), "Services", "App.Api.Tests", "ephemeral-tests", "README.md")));
        // The solution must gain an App.Api.Tests project line; the leading newline ties it to the
        // start of a line.
        Assert.Contains("\nProject(\"{9A19103F-16F7-4668-BE54-9A1E7A4F7556}\") = \"App.Api.Tests\"", File.ReadAllText(Path.Combine(Root("SampleProject"), "Services", "Services.sln")));
        using (var remote = Remote())
        {
            // Read from the remote's main rather than the working tree, which proves the
            // package.json change was pushed.
            var package = ((Blob)remote.Branches["main"].Tip["react-app/package.json"].Target).GetContentText();
            Assert.Equal("latest", JsonDocument.Parse(package).RootElement.GetProperty("devDependencies").GetProperty("@vitejs/plugin-react").GetString());
        }

        var (csproj, head) = (ApiCsproj, CommitsSince(before).Count);
        var again = await Migrate(SampleProjectId);

        Assert.Equal((true, false, LocalStrings.Get(LocalStringKey.Migration_ProjectUpToDate)), (again.Success, again.MigrationsApplied, again.Message));
        Assert.Equal((25, csproj, head), (await Version(SampleProjectId), ApiCsproj, CommitsSince(before).Count));
    }

    [Fact]
    public async Task CheckAndApplyMigrations_RunsOnlyTheStepsAfterTheProjectsVersion()
    {
        var before = await SampleAt(10);

        Assert.True((await Migrate(SampleProjectId)).MigrationsApplied);

        Assert.Equal(RepoSteps[1..], CommitsSince(before));
        // The Watch entry also comes from a step at or below 10, so a run from 10 leaves it out.
        Assert.DoesNotContain("<Watch", ApiCsproj);
        Assert.Equal(25, await Version(SampleProjectId));
    }

    [Fact]
    public async Task CheckAndApplyMigrations_StopsAtAFailingStepWithTheVersionOfTheLastStepThatRan()
    {
        // A project whose backend has no App.Api.csproj: step 6 (Watch entries and the tests project) fails.
        var project = await Cloud<ProjectFullDto>("ProjectManager", "CreateNewProject", new { WorkspaceId = "a29b1249-e791-44fa-bac1-6da27e74f3ab", Name = "NoApiProject" });
        Directory.CreateDirectory(Path.Combine(Root("NoApiProject"), "Services", "App.Api"));
        // Starting at 3, the steps up to 5 run before step 6 fails, so the stored version ends at
        // 5.
        await SetVersion(project.Id, 3);

        var result = await Migrate(project.Id);

        // A stopped run still reports Success and MigrationsApplied, with a message that
        // prerequisites may be pending.
        Assert.Equal((true, true, LocalStrings.Get(LocalStringKey.Migration_CompleteMayBePendingPrereqs)), (result.Success, result.MigrationsApplied, result.Message));
        Assert.Equal(5, await Version(project.Id));
        Assert.False(Directory.Exists(Path.Combine(Root("NoApiProject"), "Services", "App.Api.Tests")));
    }
}
