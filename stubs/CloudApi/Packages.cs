// Stand-in for the NuGet search service (api-v2v3search-0.nuget.org/query) and the npm registry (registry.npmjs.org:
// /-/v1/search, /{name}, /{name}/latest), for local runs and tests. It answers from the packages on this machine: the
// NuGet package folders (NUGET_PACKAGES, ~/.nuget/packages, /opt/nuget/packages) and the global node_modules folders
// (with the packages bundled inside them), found by the words searched: every word in the name, description or tags.
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace CloudApi;

public static class Packages
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/query", (string? q, bool? prerelease, int? take) =>
            Json(new JsonObject { ["data"] = new JsonArray(NugetPackages()
                .Where(p => Matches(q, p.Id, p.Description, p.Tags))
                .Select(p => p with { Versions = p.Versions.Where(v => prerelease == true || !v.Contains('-')).ToList() })
                .Where(p => p.Versions.Count > 0)
                .Take(take ?? 20)
                .Select(p => (JsonNode)new JsonObject
                {
                    ["id"] = p.Id, ["version"] = p.Versions[^1], ["authors"] = p.Authors, ["description"] = p.Description,
                    ["iconUrl"] = p.IconUrl, ["projectUrl"] = p.ProjectUrl,
                    ["versions"] = new JsonArray(p.Versions.Select(v => (JsonNode)new JsonObject { ["version"] = v }).ToArray())
                }).ToArray()) }));

        app.MapGet("/-/v1/search", (string? text, int? size) =>
            Json(new JsonObject { ["objects"] = new JsonArray(NpmPackages()
                .Where(p => Matches(text, p.Name, p.Description, p.Keywords))
                .Take(size ?? 20)
                .Select(p => (JsonNode)new JsonObject
                {
                    ["package"] = new JsonObject
                    {
                        ["name"] = p.Name, ["version"] = p.Version, ["description"] = p.Description,
                        ["links"] = new JsonObject { ["homepage"] = p.Homepage, ["repository"] = p.Repository }
                    }
                }).ToArray()) }));

        // The real registry lists every published version under "versions". This returns only the
        // locally installed one, tagged latest.
        app.MapGet("/{name}", (string name) => FindNpm(name) is { } p
            ? Json(new JsonObject
            {
                ["name"] = p.Name, ["dist-tags"] = new JsonObject { ["latest"] = p.Version },
                ["versions"] = new JsonObject { [p.Version] = new JsonObject { ["name"] = p.Name, ["version"] = p.Version } }
            })
            : Results.NotFound(new JsonObject { ["error"] = "Not found" }.ToJsonString()));

        app.MapGet("/{name}/latest", (string name) => FindNpm(name) is { } p
            ? Json(new JsonObject { ["name"] = p.Name, ["version"] = p.Version })
            : Results.NotFound(new JsonObject { ["error"] = "Not found" }.ToJsonString()));
    }

    record NugetPackage(string Id, List<string> Versions, string Authors, string Description, string Tags, string? IconUrl, string? ProjectUrl);

    record NpmPackage(string Name, string Version, string Description, string Keywords, string? Homepage, string? Repository);

    static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");

    /// True when every word of the query is in one of the fields (case-insensitive); an empty query matches nothing.
    public static bool Matches(string? query, params string?[] fields)
    {
        var words = (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length > 0 && words.All(w => fields.Any(f => f?.Contains(w, StringComparison.OrdinalIgnoreCase) == true));
    }

    static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    static IEnumerable<NugetPackage> NugetPackages() =>
        new[] { Environment.GetEnvironmentVariable("NUGET_PACKAGES"), Path.Combine(Home, ".nuget", "packages"), "/opt/nuget/packages" }
            .Where(Directory.Exists).Distinct()
            .SelectMany(Directory.EnumerateDirectories)
            .GroupBy(d => Path.GetFileName(d)!, StringComparer.OrdinalIgnoreCase)
            .Select(g => ReadNuget(g.SelectMany(Directory.EnumerateDirectories).ToList()))
            .OfType<NugetPackage>()
            .OrderBy(p => p.Id, StringComparer.OrdinalIgnoreCase);

    static NugetPackage? ReadNuget(List<string> versionDirs)
    {
        var nuspecs = versionDirs.Select(d => Directory.EnumerateFiles(d, "*.nuspec").FirstOrDefault()).OfType<string>().ToList();
        if (nuspecs.Count == 0) return null;
        var versions = versionDirs.Select(d => Path.GetFileName(d)!).Distinct().OrderBy(v => Version.TryParse(v.Split('-')[0], out var parsed) ? parsed : new Version()).ThenBy(v => v).ToList();
        var meta = XDocument.Load(nuspecs[^1]).Descendants().FirstOrDefault(e => e.Name.LocalName == "metadata");
        string? Get(string name) => meta?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
        return new NugetPackage(Get("id") ?? Path.GetFileName(Path.GetDirectoryName(nuspecs[0]))!, versions, Get("authors") ?? "",
            Get("description") ?? "", Get("tags") ?? "", Get("iconUrl"), Get("projectUrl"));
    }

    static IEnumerable<string> NodeModulesRoots() =>
        new[] { "/usr/lib/node_modules", "/usr/local/lib/node_modules" }
            .Concat(Directory.Exists(Path.Combine(Home, "Tools", "node")) ? Directory.EnumerateDirectories(Path.Combine(Home, "Tools", "node")).Select(d => Path.Combine(d, "lib", "node_modules")) : [])
            .Where(Directory.Exists);

    static IEnumerable<NpmPackage> NpmPackages()
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var root in NodeModulesRoots())
        foreach (var dir in PackageDirs(root).SelectMany(d => new[] { d }.Concat(PackageDirs(Path.Combine(d, "node_modules")))))
            if (ReadNpm(dir) is { } p && seen.Add(p.Name)) yield return p;
    }

    static IEnumerable<string> PackageDirs(string nodeModules) =>
        !Directory.Exists(nodeModules) ? [] : Directory.EnumerateDirectories(nodeModules)
            .SelectMany(d => Path.GetFileName(d)!.StartsWith('@') ? Directory.EnumerateDirectories(d) : [d])
            .Where(d => !Path.GetFileName(d)!.StartsWith('.'));

    static NpmPackage? FindNpm(string name)
    {
        name = Uri.UnescapeDataString(name);
        return NpmPackages().FirstOrDefault(p => p.Name == name);
    }

    static NpmPackage? ReadNpm(string dir)
    {
        var file = Path.Combine(dir, "package.json");
        if (!File.Exists(file)) return null;
        try
        {
            if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject pkg || pkg["name"]?.GetValue<string>() is not { Length: > 0 } name) return null;
            var repo = pkg["repository"] is JsonObject r ? r["url"]?.ToString() : pkg["repository"]?.ToString();
            var keywords = pkg["keywords"] is JsonArray k ? string.Join(' ', k.Select(x => x?.ToString())) : "";
            return new NpmPackage(name, pkg["version"]?.ToString() ?? "0.0.0", pkg["description"]?.ToString() ?? "", keywords, pkg["homepage"]?.ToString(), repo);
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
