// Stand-in for the NuGet package Azure.ResourceManager.AppService (not served here): App Service plans, web apps and their
// slots, static web apps and their builds, as App.Local reaches them; each call is one ARM request through the client's pipeline.
using System.Text.Json.Nodes;
using Azure.Core;
using Azure.ResourceManager.AppService.Models;
using Azure.ResourceManager.Resources;

namespace Azure.ResourceManager.AppService;

public static class AppServiceExtensions
{
    public static AppServicePlanResource GetAppServicePlanResource(this ArmClient client, ResourceIdentifier id) => new(client, id);

    public static AppServicePlanCollection GetAppServicePlans(this ResourceGroupResource resourceGroup) =>
        resourceGroup.GetCachedClient(client => new AppServicePlanCollection(client, resourceGroup.Id));

    public static Task<Response<AppServicePlanResource>> GetAppServicePlanAsync(this ResourceGroupResource resourceGroup, string name, CancellationToken cancellationToken = default) =>
        resourceGroup.GetAppServicePlans().GetAsync(name, cancellationToken);

    public static WebSiteCollection GetWebSites(this ResourceGroupResource resourceGroup) =>
        resourceGroup.GetCachedClient(client => new WebSiteCollection(client, resourceGroup.Id));

    public static Task<Response<WebSiteResource>> GetWebSiteAsync(this ResourceGroupResource resourceGroup, string name, CancellationToken cancellationToken = default) =>
        resourceGroup.GetWebSites().GetAsync(name, cancellationToken);

    public static StaticSiteCollection GetStaticSites(this ResourceGroupResource resourceGroup) =>
        resourceGroup.GetCachedClient(client => new StaticSiteCollection(client, resourceGroup.Id));

    public static Task<Response<StaticSiteResource>> GetStaticSiteAsync(this ResourceGroupResource resourceGroup, string name, CancellationToken cancellationToken = default) =>
        resourceGroup.GetStaticSites().GetAsync(name, cancellationToken);
}

public class AppServicePlanCollection : ArmCollection
{
    internal AppServicePlanCollection(ArmClient client, ResourceIdentifier resourceGroupId) : base(client, resourceGroupId) { }

    private string PathOf(string name) => $"{Id}/providers/Microsoft.Web/serverfarms/{name}";

    /// <summary>
    /// The waitUntil argument is ignored here, as in every CreateOrUpdateAsync of this file. One
    /// PUT is sent and its response body is taken as the finished resource. With
    /// WaitUntil.Completed, the library instead polls the long-running operation until ARM reports
    /// it done.
    /// </summary>
    public virtual async Task<ArmOperation<AppServicePlanResource>> CreateOrUpdateAsync(WaitUntil waitUntil, string name, AppServicePlanData data, CancellationToken cancellationToken = default)
    {
        var response = await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Put, PathOf(name), data.ToJson(), cancellationToken);
        return new CompletedArmOperation<AppServicePlanResource>(new(Client, AppServicePlanData.FromJson(ArmRest.Json(response))), response);
    }

    public virtual async Task<Response<AppServicePlanResource>> GetAsync(string name, CancellationToken cancellationToken = default)
    {
        var response = await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Get, PathOf(name), null, cancellationToken);
        return Response.FromValue(new AppServicePlanResource(Client, AppServicePlanData.FromJson(ArmRest.Json(response))), response);
    }
}

public class AppServicePlanResource : ArmResource
{
    private readonly AppServicePlanData? _data;

    internal AppServicePlanResource(ArmClient client, ResourceIdentifier id) : base(client, id) { }
    internal AppServicePlanResource(ArmClient client, AppServicePlanData data) : base(client, data.Id) => _data = data;

    public virtual bool HasData => _data != null;
    public virtual AppServicePlanData Data => _data ?? throw new InvalidOperationException("The resource has no data; call GetAsync first.");

    public virtual async Task<Response<AppServicePlanResource>> GetAsync(CancellationToken cancellationToken = default)
    {
        var response = await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Get, Id.ToString(), null, cancellationToken);
        return Response.FromValue(new AppServicePlanResource(Client, AppServicePlanData.FromJson(ArmRest.Json(response))), response);
    }

    /// <summary>
    /// waitUntil is ignored here, as in every DeleteAsync of this file. The operation counts as
    /// complete once the DELETE is answered, without the polling the library does for
    /// WaitUntil.Completed.
    /// </summary>
    public virtual async Task<ArmOperation> DeleteAsync(WaitUntil waitUntil, CancellationToken cancellationToken = default) =>
        new CompletedArmOperation(await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Delete, Id.ToString(), null, cancellationToken));
}

public class WebSiteCollection : ArmCollection
{
    internal WebSiteCollection(ArmClient client, ResourceIdentifier resourceGroupId) : base(client, resourceGroupId) { }

    private string PathOf(string name) => $"{Id}/providers/Microsoft.Web/sites/{name}";

    public virtual async Task<ArmOperation<WebSiteResource>> CreateOrUpdateAsync(WaitUntil waitUntil, string name, WebSiteData data, CancellationToken cancellationToken = default)
    {
        var response = await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Put, PathOf(name), data.ToJson(), cancellationToken);
        return new CompletedArmOperation<WebSiteResource>(new(Client, WebSiteData.FromJson(ArmRest.Json(response))), response);
    }

    public virtual async Task<Response<WebSiteResource>> GetAsync(string name, CancellationToken cancellationToken = default)
    {
        var response = await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Get, PathOf(name), null, cancellationToken);
        return Response.FromValue(new WebSiteResource(Client, WebSiteData.FromJson(ArmRest.Json(response))), response);
    }
}

public class WebSiteResource : ArmResource
{
    internal WebSiteResource(ArmClient client, WebSiteData data) : base(client, data.Id) => Data = data;

    public virtual WebSiteData Data { get; }

    public virtual Task<Response<System.IO.Stream>> GetPublishingProfileXmlWithSecretsAsync(CsmPublishingProfile publishingProfileOptions, CancellationToken cancellationToken = default) =>
        PublishXml.GetAsync(Pipeline, Endpoint, Id, publishingProfileOptions, cancellationToken);

    public virtual async Task<Response<WebSiteSlotResource>> GetWebSiteSlotAsync(string slot, CancellationToken cancellationToken = default)
    {
        var response = await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Get, $"{Id}/slots/{slot}", null, cancellationToken);
        return Response.FromValue(new WebSiteSlotResource(Client, WebSiteData.FromJson(ArmRest.Json(response))), response);
    }

    public virtual async Task<ArmOperation> DeleteAsync(WaitUntil waitUntil, CancellationToken cancellationToken = default) =>
        new CompletedArmOperation(await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Delete, Id.ToString(), null, cancellationToken));
}

public class WebSiteSlotResource : ArmResource
{
    internal WebSiteSlotResource(ArmClient client, WebSiteData data) : base(client, data.Id) => Data = data;

    public virtual WebSiteData Data { get; }

    public virtual Task<Response<System.IO.Stream>> GetPublishingProfileXmlWithSecretsSlotAsync(CsmPublishingProfile publishingProfileOptions, CancellationToken cancellationToken = default) =>
        PublishXml.GetAsync(Pipeline, Endpoint, Id, publishingProfileOptions, cancellationToken);

    public virtual async Task<ArmOperation> DeleteAsync(WaitUntil waitUntil, CancellationToken cancellationToken = default) =>
        new CompletedArmOperation(await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Delete, Id.ToString(), null, cancellationToken));
}

internal static class PublishXml
{
    public static async Task<Response<System.IO.Stream>> GetAsync(Azure.Core.Pipeline.HttpPipeline pipeline, Uri endpoint, ResourceIdentifier id, CsmPublishingProfile options, CancellationToken cancellationToken)
    {
        var response = await ArmRest.SendAsync(pipeline, endpoint, RequestMethod.Post, $"{id}/publishxml", new JsonObject { ["format"] = options.Format?.ToString() }, cancellationToken);
        return Response.FromValue<System.IO.Stream>(new System.IO.MemoryStream(response.Content.ToArray()), response);
    }
}

public class StaticSiteCollection : ArmCollection
{
    internal StaticSiteCollection(ArmClient client, ResourceIdentifier resourceGroupId) : base(client, resourceGroupId) { }

    private string PathOf(string name) => $"{Id}/providers/Microsoft.Web/staticSites/{name}";

    public virtual async Task<ArmOperation<StaticSiteResource>> CreateOrUpdateAsync(WaitUntil waitUntil, string name, StaticSiteData data, CancellationToken cancellationToken = default)
    {
        var response = await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Put, PathOf(name), data.ToJson(), cancellationToken);
        return new CompletedArmOperation<StaticSiteResource>(new(Client, StaticSiteData.FromJson(ArmRest.Json(response))), response);
    }

    public virtual async Task<Response<StaticSiteResource>> GetAsync(string name, CancellationToken cancellationToken = default)
    {
        var response = await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Get, PathOf(name), null, cancellationToken);
        return Response.FromValue(new StaticSiteResource(Client, StaticSiteData.FromJson(ArmRest.Json(response))), response);
    }
}

public class StaticSiteResource : ArmResource
{
    internal StaticSiteResource(ArmClient client, StaticSiteData data) : base(client, data.Id) => Data = data;

    public virtual StaticSiteData Data { get; }

    public virtual async Task<Response<AppServiceConfigurationDictionary>> GetStaticSiteSecretsAsync(CancellationToken cancellationToken = default)
    {
        var response = await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Post, $"{Id}/listSecrets", null, cancellationToken);
        var secrets = new AppServiceConfigurationDictionary();
        if (ArmRest.Json(response).Obj("properties") is { ValueKind: System.Text.Json.JsonValueKind.Object } props)
            foreach (var p in props.EnumerateObject()) secrets.Properties[p.Name] = p.Value.GetString() ?? "";
        return Response.FromValue(secrets, response);
    }

    public virtual async Task<Response<StaticSiteBuildResource>> GetStaticSiteBuildAsync(string environmentName, CancellationToken cancellationToken = default)
    {
        var response = await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Get, $"{Id}/builds/{environmentName}", null, cancellationToken);
        // Only the build's id is read, so the resource carries no data. The library's
        // StaticSiteBuildResource holds the build's data from this response.
        return Response.FromValue(new StaticSiteBuildResource(Client, new ResourceIdentifier(ArmRest.Json(response).Str("id")!)), response);
    }

    public virtual async Task<ArmOperation> DeleteAsync(WaitUntil waitUntil, CancellationToken cancellationToken = default) =>
        new CompletedArmOperation(await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Delete, Id.ToString(), null, cancellationToken));
}

public class StaticSiteBuildResource : ArmResource
{
    internal StaticSiteBuildResource(ArmClient client, ResourceIdentifier id) : base(client, id) { }

    public virtual async Task<ArmOperation> DeleteAsync(WaitUntil waitUntil, CancellationToken cancellationToken = default) =>
        new CompletedArmOperation(await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Delete, Id.ToString(), null, cancellationToken));
}
