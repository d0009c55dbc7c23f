using Azure.ResourceManager.AppService;
using Azure.ResourceManager.Resources;
using Contracts.Domain.Logic;
using Contracts.Dto;
using App.Local.Accessors;
using App.Local.Utilities.I18n;

namespace App.Local.Engines;

public class AzureResourceEngine
{
    private readonly AzureSdkAccessor _azureSdkAccessor;
    private readonly LocalizerFactory _localizerFactory;

    public AzureResourceEngine(AzureSdkAccessor azureSdkAccessor, LocalizerFactory localizerFactory)
    {
        _azureSdkAccessor = azureSdkAccessor;
        _localizerFactory = localizerFactory;
    }

    public async Task<ResourceGroupDto> CreateResourceGroupAsync(
        string subscriptionId,
        string resourceGroupName,
        string location,
        string? tenantId = null)
    {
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
        await _azureSdkAccessor.EnsureMicrosoftWebResourceProviderRegisteredAsync(subscriptionId, true, tenantId);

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

        const string defaultLocation = "Central US";

        var result = await _azureSdkAccessor.CreateLinuxAppServicePlanAsync(
            subscriptionId,
            resourceGroupName,
            planName,
            defaultLocation,
            tenantId);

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
        var localizer = await _localizerFactory.CreateAsync();

        try
        {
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
        var ok = await _azureSdkAccessor.DeleteStaticWebAppSlotAsync(
            subscriptionId,
            resourceGroupName,
            staticWebAppName,
            slotName,
            tenantId);

        return ok;
    }
}
