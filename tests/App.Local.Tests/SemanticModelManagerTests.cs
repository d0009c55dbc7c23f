/*
 * Checks SemanticModelManager's queries on the sample project, whose parse yields a single
 * manager, engine, accessor, view and database entity. The constructor calls SetUpSample, which
 * runs samples/setup.sh once per test process and records that in a static flag, so these tests
 * and OperationsManagerTests share one copy. In this class only ParseCodebase passes Refresh.
 */
using System.Diagnostics;
using Contracts.Domain.Logic.SemanticModel;
using Contracts.Dto;
using Services.Contracts.Dto.Architecture;

namespace App.Local.Tests;

/// <summary>SemanticModelManager's jobs on the sample project (samples/setup.sh puts it at ~/RideProjects/SampleProject once).</summary>
[Collection("App")]
public class SemanticModelManagerTests
{
    private const string P = AppFixture.ProjectName;
    private static bool _sampleReady;
    private readonly AppFixture app;

    public SemanticModelManagerTests(AppFixture app)
    {
        this.app = app;
        SetUpSample(app);
    }

    /// <summary>Once for these tests and OperationsManager's: they only read the sample.</summary>
    internal static void SetUpSample(AppFixture app)
    {
        // The flag is static, so the check covers every instance of this class and
        // OperationsManagerTests' constructor calls.
        if (_sampleReady) return;
        using var p = Process.Start(new ProcessStartInfo("bash") { ArgumentList = { Path.Combine(AppFixture.RepoRoot, "samples", "setup.sh"), app.GiteaRoot }, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Stdout and stderr are joined as the failure message if the script exits nonzero.
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, output);
        _sampleReady = true;
    }

    private Task<T> Call<T>(string method, object request) => app.Invoke<T>("SemanticModelManager", method, request);

    [Fact]
    public async Task ParseCodebase_GivesTheSampleArtifactsWithTheirCalls()
    {
        var model = (await Call<ParseCodebaseResponseDto>("ParseCodebase", new { ProjectName = P, Refresh = true })).SemanticModel;

        var manager = Assert.Single(model.Managers);
        Assert.Equal(("ProjectManager", "ProjectEngine"), (manager.Name, Assert.Single(manager.Dependencies)));
        // A call is written OwnerType:OwnerName.MethodName; ListProjects calls only
        // ProjectEngine.Filter.
        Assert.Equal("Engine:ProjectEngine.Filter", manager.Methods.Single().CalledMethods.Select(c => $"{c.OwnerType}:{c.OwnerName}.{c.MethodName}").Single());
        Assert.Equal("ProjectAccessor", model.Accessors.Single().Name);
        var view = Assert.Single(model.Views);
        Assert.Equal("HomeView", view.Name);
        // The view links to the manager through a call to ProjectManager.ListProjects in one of
        // its methods.
        Assert.Contains(view.Methods, m => m.CalledMethods.Any(c => c.OwnerName == "ProjectManager" && c.MethodName == "ListProjects"));
        Assert.Equal(EntityKind.DatabaseEntity, model.DatabaseEntities.Single().Kind);
    }

    [Fact]
    public async Task GetDatabaseEntityGraph_HasTheSampleEntity()
    {
        var graph = await Call<DatabaseEntityGraphDto>("GetDatabaseEntityGraph", new { ProjectName = P });

        // Nodes are written Name:Type; with a single entity there are no edges.
        Assert.Equal(["Project:DatabaseEntity"], graph.Nodes.Select(n => $"{n.Name}:{n.Type}"));
        Assert.Empty(graph.Edges);
    }

    [Fact]
    public async Task Browse_GoesFromNamesToMethodsToSource()
    {
        var summary = await Call<GetSolutionMacroSummaryResponseDto>("GetSolutionMacroSummary", new { ProjectName = P });
        var methods = await Call<GetArtifactMethodSummariesResponseDto>("GetArtifactMethodSummaries", new { ProjectName = P, ArtifactType = "Engine", ArtifactName = "ProjectEngine" });
        // ArtifactType values are singular (Engine, View), matching the group names in the
        // summary.
        var source = await Call<GetArtifactSourceResponseDto>("GetArtifactSource", new { ProjectName = P, ArtifactType = "View", ArtifactName = "HomeView" });

        // The names are sorted, so the comparison does not depend on the order the summary lists
        // contracts in.
        Assert.Equal(["ListProjectsRequestDto", "ListProjectsResponseDto", "Project", "ProjectDto"],
            summary.ArtifactGroups.Single(g => g.ArtifactType == "Contract").Artifacts.Select(a => a.Name).Order());
        Assert.Equal("ProjectStatus", summary.ArtifactGroups.Single(g => g.ArtifactType == "Enum").Artifacts.Single().Name);
        Assert.Equal("Filter", methods.Methods.Single().Name);
        Assert.Contains("export default function HomeView()", source.SourceCode);
    }

    [Fact]
    public async Task GetCallStackForManagerMethod_RunsFromTheViewDownToTheEngine()
    {
        var stack = await Call<SemanticCallStackDto>("GetCallStackForManagerMethod", new { ProjectName = P, ManagerName = "ProjectManager", MethodName = "ListProjects" });

        // not on to ProjectAccessor.All: an unresolved call named like a LINQ method (All, Select, Count, ...) is taken for one
        Assert.Equal(["View:HomeView.useEffect", "Manager:ProjectManager.ListProjects", "Engine:ProjectEngine.Filter"],
            stack.RootGroups.Select(g => $"{g.ArtifactType}:{g.ArtifactName}.{g.Methods.Single().MethodName}"));
        Assert.Equal("ListProjectsRequestDto", stack.InputContract?.Name);
        Assert.Contains("class ListProjectsResponseDto", stack.OutputContract?.SourceCode);
    }

    [Fact]
    public async Task GetAllManagerCallStacks_HasOneStackPerCallingView()
    {
        var all = await Call<SemanticCallStackListDto>("GetAllManagerCallStacks", new { ProjectName = P });

        var stack = Assert.Single(all.CallStacks);
        Assert.Equal(("ProjectManager", "ListProjects", 3), (stack.EntryPointManager, stack.EntryPointMethod, stack.RootGroups.Count)); // view, manager, engine
    }
}
