/*
 * Calls OperationsManager through the local app on the shared sample project, which the
 * constructor sets up through SemanticModelManagerTests.SetUpSample. GetArchitectureModel is
 * checked by reading back what the stub's SystemContextManager.GetSystemContext returns for the
 * project. The two token methods are checked by reading SecureLocalStorage directly.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using App.Local.Accessors;
using App.ServiceInvoker;
using Contracts.Dto;

namespace App.Local.Tests;

[Collection("App")]
public class OperationsManagerTests
{
    private const string ProjectId = "ab0084c5-0e62-4569-832f-64da3ff294e7";
    private readonly AppFixture app;

    public OperationsManagerTests(AppFixture app)
    {
        this.app = app;
        // Runs setup.sh only for the first test that needs the sample, whichever class constructs
        // first.
        SemanticModelManagerTests.SetUpSample(app);
    }

    [Fact]
    public async Task GetArchitectureModel_BuildsTheSampleModelAndSendsItToTheCloud()
    {
        var result = await app.Invoke<OperationResultDto>("OperationsManager", "GetArchitectureModel", new { ProjectName = AppFixture.ProjectName, ProjectId });

        Assert.True(result.Success, result.Message);
        // The local call returns no model; it is fetched from the stub, which proves it was sent
        // to the cloud.
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/invoke")
        {
            Content = JsonContent.Create(new { ManagerName = "SystemContextManager", MethodName = "GetSystemContext", Parameters = new[] { new { ProjectId } } }, options: ServiceInvokerEndpoints.Json)
        };
        request.Headers.Authorization = new("Bearer", AppFixture.Token());
        var model = JsonNode.Parse(await (await app.Stub.SendAsync(request)).Content.ReadAsStringAsync())!["ArchitectureModel"]!;
        // Joins the sorted names from one model list. With name "Class" it reads each item's
        // Class.Name instead, so Managers gives "ProjectManager".
        string Names(string list, string name = "Name") => string.Join(",", model[list]!.AsArray().Select(x => (string?)(name == "Name" ? x!["Name"] : x!["Class"]!["Name"])).Order());
        Assert.Equal("ProjectManager", Names("Managers", "Class"));
        Assert.Equal("ProjectEngine", Names("Engines", "Class"));
        Assert.Equal("ProjectAccessor", Names("Accessors", "Class"));
        Assert.Equal("ListProjectsRequestDto,ListProjectsResponseDto,Project,ProjectDto", Names("Contracts", "Class"));
        Assert.Equal("ProjectStatus", Names("Enums"));
        Assert.Equal("HomeView", Names("Views"));
    }

    [Fact]
    public async Task StoreUserGiteaToken_KeepsTheTokenInSecureLocalStorage()
    {
        var result = await app.Invoke<OperationResultDto>("OperationsManager", "StoreUserGiteaToken", new { UserId = AppFixture.UserId, Token = "gitea-secret-1" });

        Assert.True(result.Success);
        Assert.Equal("gitea-secret-1", SecureLocalStorage.GetGiteaPassword(AppFixture.UserId));
    }

    [Fact]
    public async Task GetUserSupabaseToken_ReadsTheStoredPatOrNone()
    {
        SecureLocalStorage.SaveToken(AppFixture.UserId, new SupabasePatDto { Pat = "sbp_sample" });

        Assert.Equal("sbp_sample", (await app.Invoke<SupabaseTokenDto>("OperationsManager", "GetUserSupabaseToken", new { UserId = AppFixture.UserId })).Token);
        // A fresh random user id has no stored PAT, so Token comes back null rather than as an
        // error.
        Assert.Null((await app.Invoke<SupabaseTokenDto>("OperationsManager", "GetUserSupabaseToken", new { UserId = Guid.NewGuid().ToString() })).Token);
    }
}
