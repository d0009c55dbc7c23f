// Stand-in for the NuGet package Azure.ResourceManager.AppService (not served here): the data that App.Local reads and writes,
// with their ARM JSON form (properties under "properties", as ARM sends them).
using System.Text.Json;
using System.Text.Json.Nodes;
using Azure.Core;
using Azure.ResourceManager.AppService.Models;
using Azure.ResourceManager.Models;

namespace Azure.ResourceManager.AppService.Models
{
    public class AppServiceSkuDescription
    {
        public string? Name { get; set; }
        public string? Tier { get; set; }

        internal JsonObject ToJson() => new() { ["name"] = Name, ["tier"] = Tier };

        internal static AppServiceSkuDescription? FromJson(JsonElement e) =>
            e.ValueKind == JsonValueKind.Object ? new AppServiceSkuDescription { Name = e.Str("name"), Tier = e.Str("tier") } : null;
    }

    public class AppServiceCorsSettings
    {
        public IList<string> AllowedOrigins { get; } = new List<string>();
        public bool? IsCredentialsSupported { get; set; }
    }

    public class SiteConfigProperties
    {
        public string? LinuxFxVersion { get; set; }
        public AppServiceCorsSettings? Cors { get; set; }

        internal JsonObject ToJson() => new()
        {
            ["linuxFxVersion"] = LinuxFxVersion,
            ["cors"] = Cors == null ? null : new JsonObject
            {
                ["allowedOrigins"] = new JsonArray(Cors.AllowedOrigins.Select(o => (JsonNode?)o).ToArray()),
                ["supportCredentials"] = Cors.IsCredentialsSupported
            }
        };

        internal static SiteConfigProperties? FromJson(JsonElement e)
        {
            if (e.ValueKind != JsonValueKind.Object) return null;
            var config = new SiteConfigProperties { LinuxFxVersion = e.Str("linuxFxVersion") };
            if (e.Obj("cors") is { ValueKind: JsonValueKind.Object } cors)
            {
                config.Cors = new AppServiceCorsSettings
                {
                    IsCredentialsSupported = cors.Obj("supportCredentials").ValueKind is JsonValueKind.True or JsonValueKind.False ? cors.Obj("supportCredentials").GetBoolean() : null
                };
                if (cors.Obj("allowedOrigins") is { ValueKind: JsonValueKind.Array } origins)
                    foreach (var o in origins.EnumerateArray()) config.Cors.AllowedOrigins.Add(o.GetString() ?? "");
            }
            return config;
        }
    }

    public readonly struct PublishingProfileFormat(string value) : IEquatable<PublishingProfileFormat>
    {
        public static implicit operator PublishingProfileFormat(string value) => new(value);
        public bool Equals(PublishingProfileFormat other) => string.Equals(value, other.ToString(), StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object? obj) => obj is PublishingProfileFormat other && Equals(other);
        public override int GetHashCode() => value?.ToLowerInvariant().GetHashCode() ?? 0;
        public override string ToString() => value;
    }

    public class CsmPublishingProfile
    {
        public PublishingProfileFormat? Format { get; set; }
    }

    /// <summary>A string dictionary as ARM answers it, e.g. a static web app's secrets.</summary>
    public class AppServiceConfigurationDictionary
    {
        public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();
    }
}

namespace Azure.ResourceManager.AppService
{
    internal static class ArmData
    {
        public static (ResourceIdentifier? Id, string? Name, ResourceType Type, AzureLocation Location, JsonElement Properties) Read(JsonElement e) =>
            (e.Str("id") is { } id ? new ResourceIdentifier(id) : null, e.Str("name"), e.Str("type") ?? "", new AzureLocation(e.Str("location") ?? ""), e.Obj("properties"));

        /// <summary>
        /// Here and in the ToJson methods, unset values are written as JSON null and tags are never
        /// written. The library's serializers leave unset properties out and send the data's tags.
        /// </summary>
        public static JsonObject Tracked(AzureLocation location, string? kind, JsonObject properties) =>
            new() { ["location"] = location.Name, ["kind"] = kind, ["properties"] = properties };
    }

    public class AppServicePlanData : TrackedResourceData
    {
        public AppServicePlanData(AzureLocation location) : base(location) { }
        /// <summary>
        /// Tags start empty and system data starts null because FromJson reads neither. The library
        /// fills both from ARM's response.
        /// </summary>
        private AppServicePlanData(ResourceIdentifier? id, string? name, ResourceType type, AzureLocation location)
            : base(id, name, type, null, new Dictionary<string, string>(), location) { }

        public AppServiceSkuDescription? Sku { get; set; }
        public string? Kind { get; set; }
        public bool? IsReserved { get; set; }

        internal JsonObject ToJson()
        {
            var json = ArmData.Tracked(Location, Kind, new JsonObject { ["reserved"] = IsReserved });
            json["sku"] = Sku?.ToJson();
            return json;
        }

        internal static AppServicePlanData FromJson(JsonElement e)
        {
            var (id, name, type, location, props) = ArmData.Read(e);
            return new AppServicePlanData(id, name, type, location)
            {
                Sku = AppServiceSkuDescription.FromJson(e.Obj("sku")),
                Kind = e.Str("kind"),
                IsReserved = props.Obj("reserved").ValueKind is JsonValueKind.True or JsonValueKind.False ? props.Obj("reserved").GetBoolean() : null
            };
        }
    }

    public class WebSiteData : TrackedResourceData
    {
        public WebSiteData(AzureLocation location) : base(location) { }
        private WebSiteData(ResourceIdentifier? id, string? name, ResourceType type, AzureLocation location)
            : base(id, name, type, null, new Dictionary<string, string>(), location) { }

        public ResourceIdentifier? AppServicePlanId { get; set; }
        public ManagedServiceIdentity? Identity { get; set; }
        public SiteConfigProperties? SiteConfig { get; set; }
        public string? DefaultHostName { get; private set; }
        public string? Kind { get; set; }

        internal JsonObject ToJson()
        {
            var json = ArmData.Tracked(Location, Kind, new JsonObject
            {
                ["serverFarmId"] = AppServicePlanId?.ToString(),
                ["siteConfig"] = SiteConfig?.ToJson()
            });
            // Only the identity type is sent; the library also serializes user-assigned
            // identities.
            json["identity"] = Identity == null ? null : new JsonObject { ["type"] = Identity.ManagedServiceIdentityType.ToString() };
            return json;
        }

        internal static WebSiteData FromJson(JsonElement e)
        {
            var (id, name, type, location, props) = ArmData.Read(e);
            return new WebSiteData(id, name, type, location)
            {
                Kind = e.Str("kind"),
                AppServicePlanId = props.Str("serverFarmId") is { Length: > 0 } plan ? new ResourceIdentifier(plan) : null,
                SiteConfig = SiteConfigProperties.FromJson(props.Obj("siteConfig")),
                DefaultHostName = props.Str("defaultHostName"),
                Identity = e.Obj("identity").Str("type") is { } identityType ? new ManagedServiceIdentity(identityType) : null
            };
        }
    }

    public class StaticSiteData : TrackedResourceData
    {
        public StaticSiteData(AzureLocation location) : base(location) { }
        private StaticSiteData(ResourceIdentifier? id, string? name, ResourceType type, AzureLocation location)
            : base(id, name, type, null, new Dictionary<string, string>(), location) { }

        public AppServiceSkuDescription? Sku { get; set; }
        public string? DefaultHostname { get; private set; }

        internal JsonObject ToJson()
        {
            var json = ArmData.Tracked(Location, null, new JsonObject());
            json["sku"] = Sku?.ToJson();
            return json;
        }

        internal static StaticSiteData FromJson(JsonElement e)
        {
            var (id, name, type, location, props) = ArmData.Read(e);
            return new StaticSiteData(id, name, type, location)
            {
                Sku = AppServiceSkuDescription.FromJson(e.Obj("sku")),
                DefaultHostname = props.Str("defaultHostname")
            };
        }
    }
}
