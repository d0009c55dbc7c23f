using System.Net;
using App.Local.Accessors;
using Contracts.Dto;
using Contracts.Dto.Environments;

namespace App.Local.Tests;

[Collection("App")]
public class EnvironmentTests(AppFixture app)
{
    static readonly Guid ProjectId = Guid.Parse("ab0084c5-0e62-4569-832f-64da3ff294e7");
    const string WorkspaceId = "a29b1249-e791-44fa-bac1-6da27e74f3ab";
    const string Pat = "sbp_local0000000000000000000000000000000000";   // the token the Supabase stand-in knows
    const string TenantId = "9b2d4c1a-7e3f-4a8b-b6c5-1d2e3f4a5b6c";       // the Azure stand-in's tenant and subscription
    const string SubscriptionId = "0f1e2d3c-4b5a-4968-8776-a5b4c3d2e1f0";

    Task<List<EnvironmentOperationProgressDto>> StreamAsync(string method, object request) =>
        app.Stream<EnvironmentOperationProgressDto>("LocalProjectManager", method, request);

    Task<FullEnvironmentInfoDto> ConfigAsync(string environment) =>
        app.Invoke<FullEnvironmentInfoDto>("LocalProjectManager", "GetFullEnvironmentConfigAsync", new GetEnvironmentConfigRequestDto { ProjectId = ProjectId, EnvironmentName = environment });

    /// The user's Supabase token and Azure sign-in, and the workspace's Supabase organization and Azure subscription.
    async Task ConnectAsync(bool signInToAzure = true)
    {
        await app.Invoke<OperationResultDto>("LocalUserManager", "SaveSupabaseTokenConfig", new SaveSupabaseTokenConfigRequestDto { Token = Pat });
        SecureLocalStorage.RemoveKey(AppFixture.UserId, "AzureRefreshToken");
        SecureLocalStorage.RemoveKey(AppFixture.UserId, $"AzureRefreshToken:{TenantId}");
        if (signInToAzure)
            await app.Invoke<AuthenticateAzureResponseDto>("LocalUserManager", "ExchangeAzureOAuthCallbackAsync", new AzureOAuthCallbackRequestDto { CallbackUrl = await app.SignInToAzureAsync() });
        await app.CloudAsync("WorkspaceManager", "SetAzureSubscriptionOnWorkspaceAsync", new { WorkspaceId, AzureSubscriptionId = SubscriptionId, AzureTenantId = TenantId });
        await app.CloudAsync("WorkspaceManager", "SetSupabaseOrganizationOnWorkspaceAsync", new { WorkspaceId, SupabaseOrganizationId = "sample-org-ref" });
    }

    [Fact]
    public async Task AnEnvironmentIsCreatedConfiguredDeployedAndDeleted()
    {
        await ConnectAsync();

        var created = await StreamAsync("CreateEnvironmentAsync", new CreateEnvironmentRequestDto
        {
            ProjectId = ProjectId, EnvironmentName = "Staging", DeploySupabase = true, DeployToAzureServicePlan = true, DeployToAzureAppServer = true, DeployToAzureStaticWebApp = true
        });
        Assert.True(created.Last().Status == "Succeeded", string.Join(" | ", created.Select(p => p.ErrorMessage ?? p.StepName)));
        var config = await ConfigAsync("Staging");
        Assert.Equal(("SampleProject-Staging-asp", "F1", "SampleProject-Staging-webapp", "SampleProject-Staging-swa"),
            (config.AzureAppServicePlanName, config.AzureAppServicePlanSku, config.AzureAppServiceName, config.AzureStaticWebAppName));
        Assert.False(string.IsNullOrEmpty(config.SupabaseProjectRef));
        Assert.Contains(config.ConfigValues, c => c.Name == "VITE_API_URL" && c.Value == config.AzureAppServiceUrl);

        var tier = await app.Invoke<OperationResultDto>("LocalProjectManager", "UpdateEnvironmentResourceSkuAsync",
            new UpdateEnvironmentResourceSkuRequestDto { ProjectId = ProjectId, EnvironmentName = "Staging", ResourceKey = "appserver", Sku = "Basic B1" });
        Assert.True(tier.Success, tier.Message);
        Assert.Equal("B1", (await ConfigAsync("Staging")).AzureAppServicePlanSku);

        var deployed = await StreamAsync("DeployEnvironmentAsync", new DeployEnvironmentLocalRequestDto
        {
            ProjectId = ProjectId, EnvironmentName = "Staging", InitiateSupabaseDeploy = true, DeployToAzureStaticWebApp = true, DeployToAzureAppServer = true, InitiateAzureAppServiceDeploy = true
        });
        Assert.Equal("Succeeded", deployed.Last().Status);
        Assert.Equal("deploy/Staging", (await app.CloudAsync("ProjectManager", "GetProjectFull", new { ProjectId }))["Environments"]!.AsArray().Single(e => e!["Name"]!.GetValue<string>() == "Staging")!["GiteaBranchName"]!.GetValue<string>());

        var deleted = await StreamAsync("DeleteEnvironmentAsync", new DeleteEnvironmentRequestDto
        {
            ProjectId = ProjectId, EnvironmentName = "Staging", DeleteSupabase = true, DeleteAppServer = true, DeleteStaticWebApp = true, DeleteResourceGroup = true, DeleteEnvironment = true
        });
        Assert.True(deleted.Last().Status == "Succeeded", string.Join(" | ", deleted.Select(p => p.ErrorMessage ?? p.StepName)));
        var project = await app.CloudAsync("ProjectManager", "GetProjectFull", new { ProjectId });
        Assert.DoesNotContain(project["Environments"]!.AsArray(), e => e!["Name"]!.GetValue<string>() == "Staging");
        Assert.Equal("", project["AzureResourceGroupName"]!.GetValue<string>());
    }

    [Fact]
    public async Task WithoutASupabaseTokenOrAzureSignIn_TheStreamSaysSoAndStops()
    {
        await ConnectAsync(signInToAzure: false);
        SecureLocalStorage.RemoveKey(AppFixture.UserId, "SupabaseToken");
        var noToken = await StreamAsync("ProvisionEnvironmentAsync", new ProvisionEnvironmentRequestDto { ProjectId = ProjectId, EnvironmentName = "Qa", DatabasePassword = "pw" });
        Assert.True(noToken.Last() is { Completed: true, Success: false, SupabaseTokenExpired: true, Status: "Failed" });

        await ConnectAsync(signInToAzure: false);
        var noAzure = await StreamAsync("CleanupEnvironmentByNameAsync", new ProjectEnvironmentCleanupRequestDto { ProjectId = ProjectId, EnvironmentName = "Dev" });
        Assert.True(noAzure.Last() is { Completed: true, Success: false, AzureReauthRequired: true });
        Assert.Contains((await app.CloudAsync("ProjectManager", "GetProjectFull", new { ProjectId }))["Environments"]!.AsArray(), e => e!["Name"]!.GetValue<string>() == "Dev");
    }

    [Fact]
    public async Task ATierChangeThatThePolicyRefuses_IsAnErrorAndNothingChanges()
    {
        var response = await app.Post("LocalProjectManager", "UpdateEnvironmentResourceSkuAsync",
            new UpdateEnvironmentResourceSkuRequestDto { ProjectId = ProjectId, EnvironmentName = "Dev", ResourceKey = "appserver", Sku = "Basic B1" });

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal("", (await ConfigAsync("Dev")).AzureAppServicePlanSku);
    }

    [Fact]
    public async Task DeployingAStaticSiteTheEnvironmentLacks_FailsAtThatStep()
    {
        var steps = await StreamAsync("DeployEnvironmentAsync", new DeployEnvironmentLocalRequestDto { ProjectId = ProjectId, EnvironmentName = "Dev", DeployToAzureStaticWebApp = true });

        Assert.Equal("Failed", Assert.Single(steps).Status);
    }
}
