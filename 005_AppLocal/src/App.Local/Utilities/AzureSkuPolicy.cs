namespace App.Local.Utilities;

/// <summary>
/// Which Azure tier changes an environment allows. "static" is the Static Web App (Free, Standard); "appserver" is the
/// App Service plan, whose targets are the buckets AzureSdkAccessor.UpdateAppServicePlanSkuAsync takes ("Basic B1", "P0v3", ...);
/// the SKU stored on the environment may be the bucket or Azure's own name ("B1").
/// </summary>
public static class AzureSkuPolicy
{
    private static readonly string[] StaticWebAppSkus = ["Free", "Standard"];
    private static readonly string[] AppServicePlanBuckets = ["Free F1", "Basic B1", "Basic B2", "Basic B3", "P0v3", "P1v3", "P2v3", "P3v3"];

    public static bool CanTransition(string resourceKey, string? from, string to)
    {
        var known = resourceKey switch
        {
            "static" => StaticWebAppSkus,
            "appserver" => AppServicePlanBuckets,
            _ => []
        };
        var current = known.FirstOrDefault(k => string.Equals(k, from, StringComparison.OrdinalIgnoreCase)
                                                || string.Equals(k.Split(' ')[^1], from, StringComparison.OrdinalIgnoreCase));
        return current != null && known.Contains(to) && current != to;
    }
}
