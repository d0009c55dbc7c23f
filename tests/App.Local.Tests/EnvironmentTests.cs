/*
 * Drives the local app's LocalProjectManager and LocalUserManager endpoints through the shared
 * fixture to create, configure, deploy and delete environments of one project. Each test checks
 * the streamed progress messages and the project record read back from the cloud. ConnectAsync is
 * the first step of most tests: it saves the Supabase token, clears cached Azure refresh tokens,
 * optionally signs in, and attaches a subscription and an organization to the workspace.
 * AddEnvironmentAsync puts an environment name into the cloud record before a streamed operation
 * acts on it. All tests share one project, so each uses its own environment name, while Dev is
 * expected to exist already.
 */
using System.Net;
using System.Text.Json.Nodes;
using App.Local.Accessors;
using Contracts.Dto;
using Contracts.Dto.Environments;

namespace App.Local.Tests;

/// <summary>
/// Tests in the same xUnit collection share one AppFixture instance and do not run in parallel with
/// each other, which these tests need because they all change the same project.
/// </summary>
[Collection("App")]
public class EnvironmentTests(AppFixture app)
{
    /// <summary>
    /// Fixed ids that every call here targets; the fixture's data is expected to already hold this
    /// project and workspace.
    /// </summary>
    static readonly Guid ProjectId = Guid.Parse("ab0084c5-0e62-4569-832f-64da3ff294e7");
    const string WorkspaceId = "a29b1249-e791-44fa-bac1-6da27e74f3ab";
    const string Pat = "sbp_local0000000000000000000000000000000000";   // the token the Supabase stand-in knows
    const string TenantId = "9b2d4c1a-7e3f-4a8b-b6c5-1d2e3f4a5b6c";       // the Azure stand-in's tenant and subscription
    const string SubscriptionId = "0f1e2d3c-4b5a-4968-8776-a5b4c3d2e1f0";

    /// <summary>
    /// Collects every progress message the named method streams into a list; the tests treat the
    /// last message as the outcome of the whole operation.
    /// </summary>
    Task<List<EnvironmentOperationProgressDto>> StreamAsync(string method, object request) =>
        app.Stream<EnvironmentOperationProgressDto>("LocalProjectManager", method, request);

    Task<FullEnvironmentInfoDto> ConfigAsync(string environment) =>
        app.Invoke<FullEnvironmentInfoDto>("LocalProjectManager", "GetFullEnvironmentConfigAsync", new GetEnvironmentConfigRequestDto { ProjectId = ProjectId, EnvironmentName = environment });

    /// The user's Supabase token and Azure sign-in, and the workspace's Supabase organization and Azure subscription.
    async Task ConnectAsync(bool signInToAzure = true)
    {
        // Removing both the plain key and the tenant-scoped refresh-token key starts Azure signed
        // out whatever an earlier test left, so signInToAzure false really leaves no Azure
        // credentials.
        await app.Invoke<OperationResultDto>("LocalUserManager", "SaveSupabaseTokenConfig", new SaveSupabaseTokenConfigRequestDto { Token = Pat });
        SecureLocalStorage.RemoveKey(AppFixture.UserId, "AzureRefreshToken");
        SecureLocalStorage.RemoveKey(AppFixture.UserId, $"AzureRefreshToken:{TenantId}");
        if (signInToAzure)
            await app.Invoke<AuthenticateAzureResponseDto>("LocalUserManager", "ExchangeAzureOAuthCallbackAsync", new AzureOAuthCallbackRequestDto { CallbackUrl = await app.SignInToAzureAsync() });
        await app.CloudAsync("WorkspaceManager", "SetAzureSubscriptionOnWorkspaceAsync", new { WorkspaceId, AzureSubscriptionId = SubscriptionId, AzureTenantId = TenantId });
        await app.CloudAsync("WorkspaceManager", "SetSupabaseOrganizationOnWorkspaceAsync", new { WorkspaceId, SupabaseOrganizationId = "sample-org-ref" });
    }

    /// <summary>Adds an environment to the project's record in the cloud, as the front end does before it creates its resources.</summary>
    async Task AddEnvironmentAsync(string name, string supabaseProjectRef = "")
    {
        // Read-modify-write of the whole project: the full JSON is fetched, the new entry is
        // appended to Environments, and the entire object is sent back through UpdateProjectInfo.
        var project = await app.CloudAsync("ProjectManager", "GetProjectFull", new { ProjectId });
        project["Environments"]!.AsArray().Add(new JsonObject { ["Name"] = name, ["SupabaseProjectRef"] = supabaseProjectRef, ["ConfigValues"] = new JsonArray() });
        await app.CloudAsync("ProjectManager", "UpdateProjectInfo", project);
    }

    /// <summary>
    /// SingleOrDefault gives null when no value has this name and throws if two do, so a null
    /// result means the resource was never made.
    /// </summary>
    static string? ConfigValue(FullEnvironmentInfoDto config, string name) => config.ConfigValues.SingleOrDefault(c => c.Name == name)?.Value;

    [Fact]
    public async Task AnEnvironmentIsCreatedConfiguredDeployedAndDeleted()
    {
        await ConnectAsync();
        await AddEnvironmentAsync("Staging");

        var created = await StreamAsync("CreateEnvironmentAsync", new CreateEnvironmentRequestDto
        {
            ProjectId = ProjectId, EnvironmentName = "Staging", DeploySupabase = true, DeployToAzureServicePlan = true, DeployToAzureAppServer = true, DeployToAzureStaticWebApp = true
        });
        // If the operation fails, the message joins each step's error, or its name when there is
        // no error, with " | ", so the failing step is visible.
        Assert.True(created.Last().Status == "Succeeded", string.Join(" | ", created.Select(p => p.ErrorMessage ?? p.StepName)));
        var config = await ConfigAsync("Staging");
        // Names follow project-environment-suffix, and the plan gets SKU F1 because the request
        // names no tier.
        Assert.Equal(("SampleProject-Staging-asp", "F1", "SampleProject-Staging-webapp", "SampleProject-Staging-swa"),
            (config.AzureAppServicePlanName, config.AzureAppServicePlanSku, config.AzureAppServiceName, config.AzureStaticWebAppName));
        Assert.False(string.IsNullOrEmpty(ConfigValue(config, "SupabaseRef")));
        // Only the key prefixes are checked, because the key values themselves differ on every
        // run.
        Assert.StartsWith("sb_secret_", ConfigValue(config, "SupabaseServiceKey"));
        Assert.StartsWith("sb_publishable_", ConfigValue(config, "SupabaseAnonKey"));

        var tier = await app.Invoke<OperationResultDto>("LocalProjectManager", "UpdateEnvironmentResourceSkuAsync",
            new UpdateEnvironmentResourceSkuRequestDto { ProjectId = ProjectId, EnvironmentName = "Staging", ResourceKey = "appserver", Sku = "Basic B1" });
        Assert.True(tier.Success, tier.Message);
        // The request sends the label "Basic B1", but the config stores only the SKU code "B1".
        Assert.Equal("B1", (await ConfigAsync("Staging")).AzureAppServicePlanSku);

        // the task's branch is deployed, by one deploy for all the steps
        var repo = new TaskRepo(app);
        // The task branch is made to conflict with main first; the deploy still succeeds and
        // pushes that branch unchanged.
        repo.MakeConflictWithMain();
        var deployed = await StreamAsync("DeployEnvironmentAsync", new DeployEnvironmentLocalRequestDto
        {
            ProjectId = ProjectId, EnvironmentName = "Staging", BranchToDeployFrom = TaskRepo.Branch, InitiateSupabaseDeploy = true, DeployToAzureStaticWebApp = true, DeployToAzureAppServer = true, InitiateAzureAppServiceDeploy = true
        });
        Assert.Equal("Succeeded", deployed.Last().Status);
        var staging = (await app.CloudAsync("ProjectManager", "GetProjectFull", new { ProjectId }))["Environments"]!.AsArray().Single(e => e!["Name"]!.GetValue<string>() == "Staging")!;
        // The cloud record points the environment at a "deploy/Staging" branch and counts exactly
        // one deployment, even though several deploy flags were set.
        Assert.Equal(("deploy/Staging", 1), (staging["GiteaBranchName"]!.GetValue<string>(), staging["Deployments"]!.GetValue<int>()));
        // Comparing rev-parse output for both branches on the remote proves that deploy/Staging
        // holds the task branch's exact commit.
        Assert.Equal(repo.Remote("rev-parse", TaskRepo.Branch), repo.Remote("rev-parse", "deploy/Staging"));

        var deleted = await StreamAsync("DeleteEnvironmentAsync", new DeleteEnvironmentRequestDto
        {
            ProjectId = ProjectId, EnvironmentName = "Staging", DeleteSupabase = true, DeleteAppServer = true, DeleteStaticWebApp = true, DeleteResourceGroup = true, DeleteEnvironment = true
        });
        Assert.True(deleted.Last().Status == "Succeeded", string.Join(" | ", deleted.Select(p => p.ErrorMessage ?? p.StepName)));
        var project = await app.CloudAsync("ProjectManager", "GetProjectFull", new { ProjectId });
        Assert.DoesNotContain(project["Environments"]!.AsArray(), e => e!["Name"]!.GetValue<string>() == "Staging");
        // Because DeleteResourceGroup was set, the project no longer names a resource group.
        Assert.Equal("", project["AzureResourceGroupName"]!.GetValue<string>());
    }

    [Fact]
    public async Task CreateEnvironmentAsync_EachFlagMakesOnlyItsResource_AndAnExistingPlanIsUsed()
    {
        await ConnectAsync();
        await AddEnvironmentAsync("Flags");
        await AddEnvironmentAsync("Flags2");
        // Fills in the project and environment so that each call states only its flags, and fails
        // with every step's description.
        async Task<FullEnvironmentInfoDto> CreateAsync(CreateEnvironmentRequestDto request, string environment = "Flags")
        {
            request.ProjectId = ProjectId;
            request.EnvironmentName = environment;
            var steps = await StreamAsync("CreateEnvironmentAsync", request);
            Assert.True(steps.Last().Status == "Succeeded", string.Join(" | ", steps.Select(p => p.Description ?? p.StepName)));
            var config = await ConfigAsync(environment);
            return config;
        }
        (string?, string?, string?, string?) Made(FullEnvironmentInfoDto c) => (c.AzureAppServicePlanName, c.AzureAppServiceName, c.AzureStaticWebAppName, ConfigValue(c, "SupabaseRef"));

        // With SkipAzureIfServicePlanMissing set and no plan in place, the plan flag is ignored:
        // all three names stay "" and no SupabaseRef value is present.
        Assert.Equal(("", "", "", null), Made(await CreateAsync(new() { DeployToAzureServicePlan = true, SkipAzureIfServicePlanMissing = true })));
        // Each later call sets one flag and adds only that resource; resources from earlier calls
        // keep their names, so the tuple fills in one slot at a time.
        Assert.Equal(("SampleProject-Flags-asp", "", "", null), Made(await CreateAsync(new() { DeployToAzureServicePlan = true })));
        Assert.Equal(("SampleProject-Flags-asp", "", "SampleProject-Flags-swa", null), Made(await CreateAsync(new() { DeployToAzureStaticWebApp = true })));
        Assert.Equal(("SampleProject-Flags-asp", "SampleProject-Flags-webapp", "SampleProject-Flags-swa", null), Made(await CreateAsync(new() { DeployToAzureAppServer = true })));
        var supabase = await CreateAsync(new() { DeploySupabase = true });
        // Creating Supabase leaves all three Azure names exactly as they were.
        Assert.Equal(("SampleProject-Flags-asp", "SampleProject-Flags-webapp", "SampleProject-Flags-swa"), (supabase.AzureAppServicePlanName, supabase.AzureAppServiceName, supabase.AzureStaticWebAppName));
        Assert.False(string.IsNullOrEmpty(ConfigValue(supabase, "SupabaseRef")));

        // Flags2 reuses the Flags plan by name, so the plan name stays SampleProject-Flags-asp
        // while the web app is named for Flags2.
        var existing = await CreateAsync(new() { DeployToAzureServicePlan = true, ExistingAzureServicePlanName = "SampleProject-Flags-asp", DeployToAzureAppServer = true }, "Flags2");
        Assert.Equal(("SampleProject-Flags-asp", "SampleProject-Flags2-webapp"), (existing.AzureAppServicePlanName, existing.AzureAppServiceName));
    }

    [Fact]
    public async Task DeletingAnEnvironmentWhoseSupabaseProjectIsGone_SaysItWasAlreadyRemovedAndDeletesTheRest()
    {
        await ConnectAsync();
        // The environment points at a Supabase project ref that the cloud side does not know.
        await AddEnvironmentAsync("Gone", supabaseProjectRef: "deletedproject0000000");

        var steps = await StreamAsync("DeleteEnvironmentAsync", new DeleteEnvironmentRequestDto { ProjectId = ProjectId, EnvironmentName = "Gone", DeleteSupabase = true, DeleteEnvironment = true });

        // The Supabase step alone reports "not found" as Failed; the final two steps still
        // succeed, the message says the project was already removed, and the environment is gone
        // from the record.
        Assert.Equal("Failed", steps.Single(s => s.Description?.Contains("not found") == true).Status);
        Assert.Equal(["Succeeded", "Succeeded"], steps.TakeLast(2).Select(s => s.Status));
        Assert.Contains(steps, s => s.Description == "The Supabase project was already removed.");
        Assert.DoesNotContain((await app.CloudAsync("ProjectManager", "GetProjectFull", new { ProjectId }))["Environments"]!.AsArray(), e => e!["Name"]!.GetValue<string>() == "Gone");
    }

    [Fact]
    public async Task ProvisionEnvironmentAsync_MakesTheResourcesAndKeepsTheDatabasePassword()
    {
        await ConnectAsync();

        // No AddEnvironmentAsync call comes before this; provisioning is expected to produce the
        // environment's config on its own.
        var steps = await StreamAsync("ProvisionEnvironmentAsync", new ProvisionEnvironmentRequestDto { ProjectId = ProjectId, EnvironmentName = "Qa", DatabasePassword = "pw-Qa-1" });

        // Provision progress messages carry nested Steps, so the failure message lists each inner
        // step's error or name.
        Assert.True(steps.Last() is { Completed: true, Success: true }, string.Join(" | ", steps.Last().Steps.Select(s => s.ErrorMessage ?? s.StepName)));
        var config = await ConfigAsync("Qa");
        Assert.False(string.IsNullOrEmpty(config.AzureAppServiceName));
        // The database password given in the request comes back as the SupabaseDatabasePassword
        // config value.
        Assert.Equal("pw-Qa-1", ConfigValue(config, "SupabaseDatabasePassword"));
    }

    [Fact]
    public async Task WithoutASupabaseTokenOrAzureSignIn_TheStreamSaysSoAndStops()
    {
        await ConnectAsync(signInToAzure: false);
        // The token is removed after ConnectAsync saved it, so the stream itself has to report the
        // missing token by ending Failed with SupabaseTokenExpired set.
        SecureLocalStorage.RemoveKey(AppFixture.UserId, "SupabaseToken");
        var noToken = await StreamAsync("ProvisionEnvironmentAsync", new ProvisionEnvironmentRequestDto { ProjectId = ProjectId, EnvironmentName = "Qa", DatabasePassword = "pw" });
        Assert.True(noToken.Last() is { Completed: true, Success: false, SupabaseTokenExpired: true, Status: "Failed" });

        // Calling ConnectAsync again restores the Supabase token but leaves Azure signed out;
        // cleanup then ends with AzureReauthRequired, and Dev must remain in the project.
        await ConnectAsync(signInToAzure: false);
        var noAzure = await StreamAsync("CleanupEnvironmentByNameAsync", new ProjectEnvironmentCleanupRequestDto { ProjectId = ProjectId, EnvironmentName = "Dev" });
        Assert.True(noAzure.Last() is { Completed: true, Success: false, AzureReauthRequired: true });
        Assert.Contains((await app.CloudAsync("ProjectManager", "GetProjectFull", new { ProjectId }))["Environments"]!.AsArray(), e => e!["Name"]!.GetValue<string>() == "Dev");
    }

    [Fact]
    public async Task ATierChangeThatThePolicyRefuses_IsAnErrorAndNothingChanges()
    {
        // A raw Post is used instead of Invoke so that the HTTP status can be checked; the tier
        // refusal comes back as 500, and Dev's SKU stays "".
        var response = await app.Post("LocalProjectManager", "UpdateEnvironmentResourceSkuAsync",
            new UpdateEnvironmentResourceSkuRequestDto { ProjectId = ProjectId, EnvironmentName = "Dev", ResourceKey = "appserver", Sku = "Basic B1" });

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal("", (await ConfigAsync("Dev")).AzureAppServicePlanSku);
    }

    [Fact]
    public async Task DeployingAStaticSiteTheEnvironmentLacks_FailsAtThatStep()
    {
        // Dev has no static web app, so the stream holds exactly one message and that message says
        // Failed.
        var steps = await StreamAsync("DeployEnvironmentAsync", new DeployEnvironmentLocalRequestDto { ProjectId = ProjectId, EnvironmentName = "Dev", DeployToAzureStaticWebApp = true });

        Assert.Equal("Failed", Assert.Single(steps).Status);
    }
}
