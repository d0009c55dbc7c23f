/*
 * Creates and deletes Azure resources for a project through the Azure SDK accessor, and turns the
 * SDK results into DTOs. Most create methods first make sure the Microsoft.Web resource provider
 * is registered. The Provision* methods each run one environment step synchronously. A step loads
 * the provisioning info from the cloud service, ensures the resource group, runs a create delegate
 * that writes names onto the environment, saves the project through UpdateProjectInfo and returns
 * a single progress item. The delete variants that take a project follow the same pattern as an
 * async stream. In these steps an exception becomes a "Failed" progress entry instead of
 * propagating.
 */
using Azure.ResourceManager.AppService;
using Azure.ResourceManager.Resources;
using Contracts.Domain.Logic;
using Contracts.Dto;
using App.Local.Accessors;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using Contracts.Dto.Environments;

namespace App.Local.Engines;

public class AzureResourceEngine
{
    /// <summary>
    /// Every Azure SDK call goes through this accessor; this class only sequences the calls and
    /// maps their results.
    /// </summary>
    private readonly AzureSdkAccessor _azureSdkAccessor;
    /// <summary>
    /// Provision uses the synchronous Create because it blocks; the async methods await
    /// CreateAsync.
    /// </summary>
    private readonly LocalizerFactory _localizerFactory;
    /// <summary>
    /// Reaches the "ProjectManager" cloud service by method name, both to read provisioning info
    /// and to save the project record.
    /// </summary>
    private readonly CloudServiceAccessor _cloudServiceAccessor;

    public AzureResourceEngine(AzureSdkAccessor azureSdkAccessor, LocalizerFactory localizerFactory, CloudServiceAccessor cloudServiceAccessor)
    {
        _azureSdkAccessor = azureSdkAccessor;
        _localizerFactory = localizerFactory;
        _cloudServiceAccessor = cloudServiceAccessor;
    }

    public async Task<ResourceGroupDto> CreateResourceGroupAsync(
        string subscriptionId,
        string resourceGroupName,
        string location,
        string? tenantId = null)
    {
        // Provision keeps the group name from this result rather than the one it asked for, so
        // whatever name Azure reports ends up on the project.
        var result =
            await _azureSdkAccessor.CreateResourceGroupAsync(subscriptionId, resourceGroupName, location, tenantId);

        return new ResourceGroupDto
        {
            ResourceGroupName = result.Data.Name,
            Location = result.Data.Location,
            Id = result.Id.ToString()
        };
    }

    public async Task<StaticWebAppInfoDto> CreateStaticWebAppAsync(
        string subscriptionId,
        string resourceGroupName,
        string staticWebAppName,
        string location,
        string? tenantId = null)
    {
        // The provider is registered before the create call, because web resources cannot be
        // created in a subscription where Microsoft.Web is unregistered.
        await _azureSdkAccessor.EnsureMicrosoftWebResourceProviderRegisteredAsync(subscriptionId, true, tenantId);

        // Unlike the other create methods, the accessor's result is already a StaticWebAppInfoDto
        // and is returned without mapping.
        var result = await _azureSdkAccessor.CreateStaticWebAppWithFallbackAsync(
            subscriptionId,
            resourceGroupName,
            staticWebAppName,
            location,
            tenantId
        );

        return result;
    }

    public async Task DeleteStaticWebAppAsync(
        string subscriptionId,
        string resourceGroupName,
        string staticWebAppName,
        string? tenantId = null)
    {
        await _azureSdkAccessor.DeleteStaticWebAppAsync(subscriptionId, resourceGroupName, staticWebAppName, tenantId);
    }

    public async Task<AppServicePlanDto> CreateLinuxAppServicePlanAsync(
        string subscriptionId,
        string resourceGroupName,
        string planName,
        string? tenantId = null)
    {
        await _azureSdkAccessor.EnsureMicrosoftWebResourceProviderRegisteredAsync(subscriptionId, true, tenantId);

        // Callers cannot choose a location; every plan goes to this region, the same literal
        // Provision uses for groups, web apps and static sites.
        const string defaultLocation = "Central US";

        var result = await _azureSdkAccessor.CreateLinuxAppServicePlanAsync(
            subscriptionId,
            resourceGroupName,
            planName,
            defaultLocation,
            tenantId);

        // If the plan comes back with no Sku, SkuName is the empty string rather than null.
        return new AppServicePlanDto
        {
            Name = result.Data.Name,
            Location = result.Data.Location,
            Id = result.Id.ToString(),
            SkuName = result.Data.Sku?.Name ?? string.Empty
        };
    }

    public async Task<WebAppDto> CreateLinuxWebAppAsync(AzureWebAppRequest request)
    {
        await _azureSdkAccessor.EnsureMicrosoftWebResourceProviderRegisteredAsync(
            request.SubscriptionId,
            true,
            request.TenantId);

        // The plan id decides which App Service plan hosts the app; the CORS origin is passed
        // through as given.
        var result = await _azureSdkAccessor.CreateLinuxWebAppAsync(
            request.SubscriptionId,
            request.ResourceGroupName,
            request.AppServiceName,
            request.Location,
            request.AppServicePlanId,
            request.CorsAllowedOrigin,
            request.TenantId);

        return new WebAppDto
        {
            Name = result.Name,
            Url = result.Url,
            PublishProfileXml = result.PublishProfileXml
        };
    }
    
    public async Task DeleteLinuxWebAppAsync(
        string subscriptionId,
        string resourceGroupName,
        string appServiceName,
        string? tenantId = null)
    {
        await _azureSdkAccessor.DeleteLinuxWebAppAsync(subscriptionId, resourceGroupName, appServiceName, tenantId);
    }

    public async Task<WebAppDto> GetAppServiceInfoAsync(
        string subscriptionId,
        string resourceGroupName,
        string appServiceName,
        string? slotName = null)
    {
        // The localizer is created before the try so the catch block can localize the wrapped
        // error message.
        var localizer = await _localizerFactory.CreateAsync();

        try
        {
            // The last argument is the tenant id; it is null because this method takes no tenant
            // parameter.
            var result = await _azureSdkAccessor.GetAppServiceInfoAsync(
                subscriptionId,
                resourceGroupName,
                appServiceName,
                slotName,
                null);

            var dto = new WebAppDto
            {
                Name = result.Name,
                Url = result.Url,
                PublishProfileXml = result.PublishProfileXml,
                AppServicePlanId = result.AppServicePlanId,
                AppServicePlanName = result.AppServicePlanName,
                AppServicePlanSku = result.AppServicePlanSku
            };

            return dto;
        }
        catch (Exception ex)
        {
            // Any failure is rethrown as a plain Exception. The localized template receives the
            // original message as {0}, and the original exception is kept as the inner exception.
            throw new Exception(
                string.Format(localizer.T(LocalStringKey.AzureResource_FailedToRetrieveAppServiceInfo), ex.Message),
                ex);
        }
    }
    
    public async Task DeleteLinuxAppServicePlanAsync(
        string subscriptionId,
        string resourceGroupName,
        string servicePlanName,
        string? tenantId = null)
    {
        await _azureSdkAccessor.DeleteLinuxAppServicePlanAsync(
            subscriptionId,
            resourceGroupName,
            servicePlanName,
            tenantId);
    }

    public async Task DeleteResourceGroupAsync(
        string subscriptionId,
        string resourceGroupName,
        string? tenantId = null)
    {
        await _azureSdkAccessor.DeleteResourceGroupAsync(
            subscriptionId,
            resourceGroupName,
            tenantId);
    }

    public async Task<bool> DeleteDeploymentSlotAsync(
        string subscriptionId,
        string resourceGroupName,
        string appServiceName,
        string slotName,
        string? tenantId = null)
    {
        // The accessor's success flag is returned unchanged to the caller.
        var ok = await _azureSdkAccessor.DeleteDeploymentSlotAsync(
            subscriptionId,
            resourceGroupName,
            appServiceName,
            slotName,
            tenantId);

        return ok;
    }

    public async Task<bool> DeleteStaticWebAppSlotAsync(
        string subscriptionId,
        string resourceGroupName,
        string staticWebAppName,
        string slotName,
        string? tenantId = null)
    {
        // As with deployment slots, the accessor's bool is passed straight through.
        var ok = await _azureSdkAccessor.DeleteStaticWebAppSlotAsync(
            subscriptionId,
            resourceGroupName,
            staticWebAppName,
            slotName,
            tenantId);

        return ok;
    }

    /// <summary>Creates the environment's Linux App Service plan ("project-environment-asp") and records it on the environment.</summary>
    public IEnumerable<EnvironmentOperationProgressDto> ProvisionAppServicePlan(ProjectFullDto project, CreateEnvironmentRequestDto request, string environmentLabel, Action<ProvisionResourceGroupResultDto> onProvisioned) =>
        Provision(project, request, environmentLabel, LocalStringKey.Stream_StepCreateAppServicePlan, onProvisioned, async (info, environment, namePrefix) =>
        {
            // The name arrives with the environment already appended; if ToSafeName gave "shop"
            // and the environment is "dev", the plan is "shop-dev-asp".
            var plan = await CreateLinuxAppServicePlanAsync(info.AzureSubscriptionId, project.AzureResourceGroupName, namePrefix + "-asp", info.AzureTenantId);
            (environment.AzureAppServicePlanName, environment.AzureAppServicePlanSku, environment.AzureAppServicePlanId) = (plan.Name, plan.SkuName, plan.Id);
            // The returned name becomes the tail of the progress item's description.
            return plan.Name;
        });

    /// <summary>Creates the environment's Linux web app ("project-environment-webapp") on its App Service plan, or on the request's
    /// existing plan, allowing its static site's origin (http://localhost while it has none), and records it on the environment.</summary>
    public IEnumerable<EnvironmentOperationProgressDto> ProvisionAppServer(ProjectFullDto project, CreateEnvironmentRequestDto request, string environmentLabel, Action<ProvisionResourceGroupResultDto> onProvisioned) =>
        Provision(project, request, environmentLabel, LocalStringKey.Stream_StepCreateAppServer, onProvisioned, async (info, environment, namePrefix) =>
        {
            // A requested existing plan overrides the environment's plan. Its resource id is built
            // by hand in the project's resource group and subscription; otherwise the app uses
            // whatever plan id the environment already holds, such as one recorded by
            // ProvisionAppServicePlan.
            if (!string.IsNullOrWhiteSpace(request.ExistingAzureServicePlanName))
                (environment.AzureAppServicePlanName, environment.AzureAppServicePlanId) = (request.ExistingAzureServicePlanName,
                    $"/subscriptions/{info.AzureSubscriptionId}/resourceGroups/{project.AzureResourceGroupName}/providers/Microsoft.Web/serverfarms/{request.ExistingAzureServicePlanName}");
            // The CORS origin is the recorded static site URL, forced to https. That URL is only
            // present if ProvisionStaticFrontend ran before this step.
            var webApp = await CreateLinuxWebAppAsync(new AzureWebAppRequest
            {
                AppServiceName = namePrefix + "-webapp",
                AppServicePlanId = environment.AzureAppServicePlanId,
                SubscriptionId = info.AzureSubscriptionId,
                ResourceGroupName = project.AzureResourceGroupName,
                Location = "Central US",
                CorsAllowedOrigin = string.IsNullOrWhiteSpace(environment.AzureStaticWebAppUrl) ? "http://localhost" : UrlUtility.EnsureHttpsUrl(environment.AzureStaticWebAppUrl),
                TenantId = info.AzureTenantId
            });
            (environment.AzureAppServiceName, environment.AzureAppServiceUrl) = (webApp.Name, webApp.Url);
            // Name and URL are written onto the environment before Provision saves the project, so
            // they persist with it.
            return webApp.Name;
        });

    /// <summary>Creates the environment's static web app ("project-environment-swa") and records it on the environment.</summary>
    public IEnumerable<EnvironmentOperationProgressDto> ProvisionStaticFrontend(ProjectFullDto project, CreateEnvironmentRequestDto request, string environmentLabel, Action<ProvisionResourceGroupResultDto> onProvisioned) =>
        Provision(project, request, environmentLabel, LocalStringKey.Stream_StepCreateStaticSite, onProvisioned, async (info, environment, namePrefix) =>
        {
            // The static site's URL recorded here is what ProvisionAppServer later uses as the web
            // app's CORS origin.
            var site = await CreateStaticWebAppAsync(info.AzureSubscriptionId, project.AzureResourceGroupName, namePrefix + "-swa", "Central US", info.AzureTenantId);
            (environment.AzureStaticWebAppName, environment.AzureStaticWebAppUrl, environment.AzureStaticWebAppSku) = (site.Name, site.Url, site.Sku);
            return site.Name;
        });

    /// <summary>One resource of CreateEnvironmentAsync: in the workspace's Azure subscription, in the project's resource group
    /// (made "project-rg" when it has none), creates it for the project's environment, saves the project's record and hands
    /// on the environment's plan id; a failure is reported as the step's failure and hands on nothing.</summary>
    private List<EnvironmentOperationProgressDto> Provision(ProjectFullDto project, CreateEnvironmentRequestDto request, string environmentLabel, LocalStringKey stepKey,
        Action<ProvisionResourceGroupResultDto> onProvisioned, Func<ProjectProvisioningInfoDto, ProjectEnvironmentDto, string, Task<string>> create)
    {
        var localizer = _localizerFactory.Create();
        try
        {
            // The lookup throws inside the try, so an unknown environment name produces a "Failed"
            // step instead of an exception.
            var environment = project.Environments.FirstOrDefault(e => e.MatchesEnvironment(request.EnvironmentName))
                ?? throw new Exception(string.Format(localizer.T(LocalStringKey.Project_EnvironmentNotFound), request.EnvironmentName));
            // GetAwaiter().GetResult() blocks on the async call and rethrows its exception
            // unwrapped, so the catch sees the real message.
            var info = _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectProvisioningInfoDto>("ProjectManager", "GetProjectProvisioningInfoAsync", new ProjectIdDto { ProjectId = project.Id }).GetAwaiter().GetResult();
            // The safe project name is capped at 50 characters before any suffix is appended.
            var namePrefix = NameNormalizer.ToSafeName(project.Name, maxLength: 50);
            // The group is created on every step, even when the project already names one. With no
            // name, "shop" yields "shop-rg". The returned name is then stored on the project.
            project.AzureResourceGroupName = CreateResourceGroupAsync(info.AzureSubscriptionId, string.IsNullOrWhiteSpace(project.AzureResourceGroupName) ? namePrefix + "-rg" : project.AzureResourceGroupName, "Central US", info.AzureTenantId)
                .GetAwaiter().GetResult().ResourceGroupName;
            // The environment is an element of project.Environments, so the delegate's in-place
            // changes are saved by the update that follows.
            var name = create(info, environment, namePrefix + "-" + request.EnvironmentName).GetAwaiter().GetResult();
            // The whole project, including the updated environment, is sent to the cloud service
            // as the new record.
            _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("ProjectManager", "UpdateProjectInfo", project).GetAwaiter().GetResult();
            // This runs only on success. For the plan step it hands on the new plan id; for the
            // other steps it hands on whatever plan id the environment holds.
            onProvisioned(new ProvisionResourceGroupResultDto { AzureServicePlanId = environment.AzureAppServicePlanId });
            // A successful step reports "Running", with a description like "<label> dev:
            // shop-dev-asp".
            return [new() { StepName = localizer.T(stepKey), Status = "Running", Description = $"{environmentLabel} {request.EnvironmentName}: {name}" }];
        }
        catch (Exception ex)
        {
            // Any exception from lookup, Azure calls or saving becomes one "Failed" item carrying
            // the message, and onProvisioned is skipped.
            return [new() { StepName = localizer.T(stepKey), Status = "Failed", Description = ex.Message }];
        }
    }

    /// <summary>Deletes the environment's app server and clears it from the environment's record.</summary>
    public IAsyncEnumerable<EnvironmentOperationProgressDto> DeleteAppServiceAsync(ProjectFullDto project, ProjectEnvironmentDto env) =>
        DeleteEnvironmentResourceAsync(project, LocalStringKey.Cleanup_DeleteAzureWebAppStep, async info =>
        {
            // The web app is deleted from the project's current resource group, using the name
            // recorded on the environment.
            await DeleteLinuxWebAppAsync(info.AzureSubscriptionId, project.AzureResourceGroupName, env.AzureAppServiceName, info.AzureTenantId);
            // The fields are cleared only after the delete succeeds, so the following save
            // persists an environment without the app.
            env.AzureAppServiceName = env.AzureAppServiceUrl = string.Empty;
        });

    /// <summary>Deletes the environment's static site and clears it from the environment's record.</summary>
    public IAsyncEnumerable<EnvironmentOperationProgressDto> DeleteStaticWebAppAsync(ProjectFullDto project, ProjectEnvironmentDto env) =>
        DeleteEnvironmentResourceAsync(project, LocalStringKey.Cleanup_DeleteAzureStaticWebAppStep, async info =>
        {
            await DeleteStaticWebAppAsync(info.AzureSubscriptionId, project.AzureResourceGroupName, env.AzureStaticWebAppName, info.AzureTenantId);
            // All three static site fields are cleared together, so the saved record keeps no
            // partial reference to the site.
            env.AzureStaticWebAppName = env.AzureStaticWebAppUrl = env.AzureStaticWebAppSku = string.Empty;
        });

    /// <summary>
    /// C# forbids yield return inside a try that has a catch. The error is therefore captured in a
    /// variable, and the single progress item is yielded after the try.
    /// </summary>
    private async IAsyncEnumerable<EnvironmentOperationProgressDto> DeleteEnvironmentResourceAsync(ProjectFullDto project, LocalStringKey stepKey, Func<ProjectProvisioningInfoDto, Task> delete)
    {
        var localizer = await _localizerFactory.CreateAsync();
        string? error = null;
        try
        {
            // Provisioning info is fetched first to get the subscription and tenant. If the delete
            // throws, the save is skipped and the record keeps the resource's names.
            await delete(await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectProvisioningInfoDto>("ProjectManager", "GetProjectProvisioningInfoAsync", new ProjectIdDto { ProjectId = project.Id }));
            await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("ProjectManager", "UpdateProjectInfo", project);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        // On success Description is null; on failure it holds the exception message.
        yield return new EnvironmentOperationProgressDto { StepName = localizer.T(stepKey), Status = error == null ? "Succeeded" : "Failed", Description = error };
    }
}
