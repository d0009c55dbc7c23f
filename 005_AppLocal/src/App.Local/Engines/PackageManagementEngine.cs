/*
 * Searches the NuGet and npm registries over HTTP and adds a package to a project's manifest. The
 * two search methods each send one query to a public search endpoint and reduce every hit to a DTO
 * with a short, newest-first version list; npm search also fetches each package's registry
 * document for dist-tags and versions. AddNugetPackageAsync edits the .csproj XML directly, saves
 * it, then re-reads the text to confirm the reference. AddNpmPackageAsync snapshots package.json
 * and package-lock.json, edits the dependency maps (adding an @types package when a tsconfig.json
 * sits beside it), saves, runs the install through NodeProcessAccessor, and compares the before
 * and after text to decide success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Xml.Linq;
using Contracts.Dto;
using App.Local.Accessors;
using App.Local.Utilities.I18n;

namespace App.Local.Engines
{
    /// <summary>
    /// Holds only readonly injected services; each public method creates its own HTTP client and
    /// localizer, so concurrent calls share no mutable state.
    /// </summary>
    public class PackageManagementEngine
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly FileSystemAccessor _fileSystemAccessor;
        private readonly NodeProcessAccessor _nodeProcessAccessor;
        private readonly LocalizerFactory _localizerFactory;

        public PackageManagementEngine(
            IHttpClientFactory httpClientFactory,
            FileSystemAccessor fileSystemAccessor,
            NodeProcessAccessor nodeProcessAccessor,
            LocalizerFactory localizerFactory)
        {
            _httpClientFactory = httpClientFactory;
            _fileSystemAccessor = fileSystemAccessor;
            _nodeProcessAccessor = nodeProcessAccessor;
            _localizerFactory = localizerFactory;
        }

        /// <summary>
        /// Defaults are no prereleases, 10 results and 5 versions per package. A non-success HTTP
        /// status makes GetStringAsync throw, and a response without "data", or a hit without "id"
        /// or "version", makes GetProperty throw; neither is caught here.
        /// </summary>
        public async Task<NugetPackageSearchResultDto> SearchNugetPackagesAsync(NugetPackageSearchRequestDto request)
        {
            var client = _httpClientFactory.CreateClient();
            var includePre = request.IncludePrerelease ?? false;
            var pageSize = request.PageSize ?? 10;
            var maxVersions = request.MaxVersionsPerPackage ?? 5;

            // The query is escaped as a data string so spaces and '&' cannot break the query
            // string; semVerLevel=2.0.0 is sent with every request.
            var url = $"https://api-v2v3search-0.nuget.org/query" +
                      $"?q={Uri.EscapeDataString(request.Query)}&prerelease={(includePre ? "true" : "false")}&semVerLevel=2.0.0" +
                      $"&take={pageSize}";
            var jsonStr = await client.GetStringAsync(url);
            using var json = JsonDocument.Parse(jsonStr);
            var results = new NugetPackageSearchResultDto();

            foreach (var item in json.RootElement.GetProperty("data").EnumerateArray())
            {
                var id = item.GetProperty("id").GetString() ?? "";
                var latest = item.GetProperty("version").GetString() ?? "";
                var authors = "";
                // Authors may arrive as a single string or as an array; array entries that are
                // blank or not strings are dropped and the rest joined, e.g. ["A", "", "B"]
                // becomes "A, B".
                if (item.TryGetProperty("authors", out var authorsEl))
                {
                    if (authorsEl.ValueKind == JsonValueKind.String)
                    {
                        authors = authorsEl.GetString() ?? "";
                    }
                    else if (authorsEl.ValueKind == JsonValueKind.Array)
                    {
                        var authorsList = new System.Collections.Generic.List<string>();
                        foreach (var a in authorsEl.EnumerateArray())
                        {
                            if (a.ValueKind == JsonValueKind.String)
                            {
                                var av = a.GetString();
                                if (!string.IsNullOrWhiteSpace(av)) authorsList.Add(av!);
                            }
                        }
                        authors = string.Join(", ", authorsList);
                    }
                }
                var desc = (item.TryGetProperty("description", out var descEl) && descEl.ValueKind == JsonValueKind.String)
                    ? descEl.GetString() ?? ""
                    : "";

                string? iconUrl = null;
                if (item.TryGetProperty("iconUrl", out var iconEl) && iconEl.ValueKind == JsonValueKind.String)
                    iconUrl = iconEl.GetString();

                string? projectUrl = null;
                if (item.TryGetProperty("projectUrl", out var projEl) && projEl.ValueKind == JsonValueKind.String)
                    projectUrl = projEl.GetString();

                // GET versions
                var versions = new System.Collections.Generic.List<string>();
                // Each entry is an object with its own "version" string; entries lacking one are
                // skipped. Later steps treat the last entry as the newest.
                if (item.TryGetProperty("versions", out var versionsEl) && versionsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var vEl in versionsEl.EnumerateArray())
                    {
                        if (vEl.TryGetProperty("version", out var vVal) && vVal.ValueKind == JsonValueKind.String)
                        {
                            versions.Add(vVal.GetString()!);
                        }
                    }
                }

                // fallback to 'latest' if versions is empty
                if (versions.Count == 0 && !string.IsNullOrWhiteSpace(latest))
                {
                    versions.Add(latest);
                }

                // Any hyphen marks a prerelease, so "2.0.0-beta.1" is filtered out while "2.0.0"
                // is kept.
                static bool IsPrerelease(string v) => v.IndexOf('-') >= 0;
                var versionsStable = versions.Where(v => !IsPrerelease(v)).ToList();
                var chosenVersions = includePre ? versions : versionsStable;
                // Keeps the newest maxVersions entries from the end of the list: with 8 chosen
                // versions and a maximum of 5, Skip(3) leaves the last five. A maximum of zero or
                // less leaves an empty list whenever there are versions.
                var chosenVersionsTrimmed = chosenVersions.Count <= maxVersions ? chosenVersions : chosenVersions.Skip(Math.Max(0, chosenVersions.Count - maxVersions)).ToList();
                // Versions is reversed so the newest comes first. Latest is taken from the
                // unfiltered list, so it can be a prerelease even when prereleases are excluded.
                // HasMoreVersions is true only when trimming dropped something.
                results.Results.Add(new NugetPackageInfoDto
                {
                    Id = id,
                    Version = latest,
                    Authors = authors,
                    Description = desc,
                    IconUrl = iconUrl,
                    ProjectUrl = projectUrl,
                    Versions = chosenVersionsTrimmed.AsEnumerable().Reverse().ToList(),
                    Latest = versions.LastOrDefault(),
                    LatestStable = versionsStable.LastOrDefault(),
                    HasMoreVersions = chosenVersions.Count > chosenVersionsTrimmed.Count
                });
            }
            return results;
        }

     /// <summary>
     /// Adds or updates a PackageReference by editing the project XML in place, then reports the
     /// file text before and after. A document without a root element throws instead of returning a
     /// failed result.
     /// </summary>
     public async Task<AddNugetPackageResultDto> AddNugetPackageAsync(AddNugetPackageRequestDto request, string csprojPath)
     {
         var localizer = _localizerFactory.Create();
         // The raw text is read before loading so the result can show the untouched original for
         // comparison.
         var beforeCsproj = File.ReadAllText(csprojPath);

         var doc = XDocument.Load(csprojPath);
         var root = doc.Root ?? throw new InvalidOperationException(localizer.T(LocalStringKey.Package_InvalidCsprojMissingRoot));

         // New references go into the first ItemGroup, matched by local name; one is created at
         // the end of the root when none exists.
         var itemGroup = root.Elements().FirstOrDefault(e => e.Name.LocalName == "ItemGroup");
         if (itemGroup == null)
         {
             itemGroup = new XElement(root.GetDefaultNamespace() + "ItemGroup");
             root.Add(itemGroup);
         }

         // The existing-reference lookup scans every ItemGroup in the root's default namespace and
         // matches Include case-insensitively, so a reference in a later group is updated where it
         // is rather than duplicated.
         var ns = root.GetDefaultNamespace();
         var existing = root.Elements(ns + "ItemGroup").Elements(ns + "PackageReference")
         .FirstOrDefault(e => string.Equals(e.Attribute("Include")?.Value, request.PackageId, StringComparison.OrdinalIgnoreCase));

         if (existing != null)
         {
             var existingVersion = existing.Attribute("Version")?.Value;
             // An identical version (compared ignoring case) returns success without saving, and
             // the before and after text are the same string.
             if (string.Equals(existingVersion, request.Version, StringComparison.OrdinalIgnoreCase))
             {
                 return new AddNugetPackageResultDto
                 {
                     Success = true,
                     Message = string.Format(localizer.T(LocalStringKey.Package_NugetAlreadyInstalledNoChanges), request.PackageId, request.Version),
                     CsprojPath = csprojPath,
                     BeforeCsproj = beforeCsproj,
                     AfterCsproj = beforeCsproj,
                     InstallLog = ""
                 };
             }
         }

         if (existing != null)
         {
             // Overwrites only the Version attribute, leaving the element's position and other
             // attributes as they were.
             existing.SetAttributeValue("Version", request.Version);
         }
         else
         {
             itemGroup.Add(new XElement(ns + "PackageReference",
                 new XAttribute("Include", request.PackageId),
                 new XAttribute("Version", request.Version)));
         }

         // The whole document is rewritten, and XDocument.Load does not keep insignificant
         // whitespace by default, so the after text can differ from the before text in formatting
         // as well as in the reference.
         doc.Save(csprojPath);
         var afterCsproj = File.ReadAllText(csprojPath);

         // Success is decided on text: the saved file must contain Include="id" directly followed
         // by Version="ver", matched ignoring case.
         var expected = $"<PackageReference Include=\"{request.PackageId}\" Version=\"{request.Version}\"";
         var hasPackageReference = afterCsproj.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;

         var success = hasPackageReference;
         var message = success
             ? string.Format(localizer.T(LocalStringKey.Package_NugetAddedOrUpdated), request.PackageId, request.Version)
             : string.Format(localizer.T(LocalStringKey.Package_NugetAddFailed), request.PackageId, request.Version);

         return new AddNugetPackageResultDto
         {
             Success = success,
             Message = message,
             CsprojPath = csprojPath,
             BeforeCsproj = beforeCsproj,
             AfterCsproj = afterCsproj,
             InstallLog = string.Empty,
         };
     }

     /// <summary>
     /// Sends one search request, then one registry request per hit, one after another, so a page
     /// of 10 costs 11 requests. A maximum of 0 is replaced by 5.
     /// </summary>
     public async Task<NpmPackageSearchResultDto> SearchNpmPackagesAsync(NpmPackageSearchRequestDto request)
     {
         var client = _httpClientFactory.CreateClient();
         
         var pageSize = request.Size ?? 10;
         var maxVersions = request.MaxVersionsPerPackage == 0 ? 5 : request.MaxVersionsPerPackage;
         var url = $"https://registry.npmjs.org/-/v1/search?text={Uri.EscapeDataString(request.Query)}&size={pageSize}";
         var jsonStr = await client.GetStringAsync(url);
         using var json = JsonDocument.Parse(jsonStr);
         var results = new NpmPackageSearchResultDto();

         foreach (var item in json.RootElement.GetProperty("objects").EnumerateArray())
         {
             var pkg = item.GetProperty("package");
             var name = pkg.GetProperty("name").GetString() ?? "";
             var latest = pkg.GetProperty("version").GetString() ?? "";
             // A missing description becomes an empty string rather than null.
             var desc = pkg.TryGetProperty("description", out var descEl) ? (descEl.GetString() ?? "") : "";

             // GET links (homepage, repository)
             string? homepage = null;
             string? repository = null;
             // Homepage and repository stay null when the "links" object or the individual link is
             // absent.
             if (pkg.TryGetProperty("links", out var linksEl) && linksEl.ValueKind == JsonValueKind.Object)
             {
                 if (linksEl.TryGetProperty("homepage", out var homepageEl))
                     homepage = homepageEl.GetString();
                 if (linksEl.TryGetProperty("repository", out var repositoryEl))
                     repository = repositoryEl.GetString();
             }

             // GET dist-tags and versions from package registry
             var versions = new List<string>();
             var distTags = new Dictionary<string, string>();
             var hasMore = false;
             
             // Any failure in the per-package fetch is swallowed, so that hit is still returned,
             // with whatever dist-tags were read before the failure and possibly no versions.
             try
             {
                 var versionsJson = await client.GetStringAsync($"https://registry.npmjs.org/{Uri.EscapeDataString(name)}");
                 using var versionDoc = JsonDocument.Parse(versionsJson);
                 
                 if (versionDoc.RootElement.TryGetProperty("dist-tags", out var distTagsEl) && distTagsEl.ValueKind == JsonValueKind.Object)
                 {
                     foreach (var tag in distTagsEl.EnumerateObject())
                     {
                         // Maps each tag to its version, e.g. "latest" to "4.17.21"; a later
                         // duplicate tag name overwrites an earlier one.
                         distTags[tag.Name] = tag.Value.GetString() ?? "";
                     }
                 }
                 
                if (versionDoc.RootElement.TryGetProperty("versions", out var versionsObj) && versionsObj.ValueKind == JsonValueKind.Object)
                {
                    // Versions come in the property order of the registry's "versions" object. The
                    // "latest" tag's version is put first and removed from the pool so it is not
                    // listed twice.
                    var allVersions = versionsObj.EnumerateObject().Select(p => p.Name).ToList();
                    if (distTags.TryGetValue("latest", out var latestTag) && allVersions.Contains(latestTag))
                    {
                        versions.Add(latestTag);
                        allVersions.Remove(latestTag);
                    }
                    // With maxVersions 5 and a latest tag present, 4 slots remain; from a pool of
                    // 20 the last 4 are taken and reversed to newest-first, and hasMore is true
                    // because 20 > 4. Without a latest tag all 5 slots come from the pool.
                    var remaining = Math.Max(0, maxVersions - versions.Count);
                    var tail = allVersions.Count <= remaining ? allVersions : allVersions.Skip(Math.Max(0, allVersions.Count - remaining)).ToList();
                    tail.Reverse();
                    versions.AddRange(tail);
                    hasMore = allVersions.Count > tail.Count;
                }
             }
             catch
             {
                 // If fetch fails, continue with search data only
             }

             results.Results.Add(new NpmPackageInfoDto
             {
                 Name = name,
                 Version = latest,
                 Description = desc,
                 Homepage = homepage,
                 Repository = repository,
                 Versions = versions,
                 DistTags = distTags,
                 HasMoreVersions = hasMore
             });
         }
         return results;
     }
 
     /// <summary>
     /// Returns failure results with debug logs instead of throwing for unreadable or malformed
     /// package.json. On success the returned snapshots and log are left empty.
     /// </summary>
     public async Task<AddNpmPackageResultDto> AddNpmPackageAsync(AddNpmPackageRequestDto request, string packageJsonPath)
     {
         var localizer = _localizerFactory.Create();
         // The manifest path must include a directory part; the lock file, tsconfig.json and the
         // install all use that directory.
         var cwd = Path.GetDirectoryName(packageJsonPath)!;
         List<string> debugLogs = new List<string> { 
             $"[Debug] packageJsonPath: {packageJsonPath}", 
             $"[Debug] cwd: {cwd}",
             $"[Debug] package.json exists: {File.Exists(packageJsonPath)}",
         };

         // GET before
         var beforePkg = File.Exists(packageJsonPath) ? File.ReadAllText(packageJsonPath) : string.Empty;
         debugLogs.Add($"[Debug] beforePkg length: {beforePkg.Length}");
         var beforeLockPath = Path.Combine(cwd, "package-lock.json");
         var beforeLock = File.Exists(beforeLockPath) ? File.ReadAllText(beforeLockPath) : string.Empty;
         debugLogs.Add($"[Debug] beforeLock length: {beforeLock.Length}");

         // The "name@version" spec is used only in messages and logs; the manifest itself is
         // edited through the JSON tree.
         var spec = string.IsNullOrWhiteSpace(request.Version) ? request.PackageName : $"{request.PackageName}@{request.Version}";

         // Check if already installed before modifying package.json
         bool alreadyInstalled = false;
         // A package counts as installed when dependencies or devDependencies holds a non-blank
         // value for it and either no version was requested or the stored text equals the request
         // ignoring case, so "^1.2.0" against a request of "1.2.0" is not a match. Errors here,
         // such as a non-string value, are only logged and leave the flag false.
         try
         {
             if (!string.IsNullOrWhiteSpace(beforePkg))
             {
                 using var beforeDoc = JsonDocument.Parse(beforePkg);
                 var requestedVersion = request.Version?.Trim() ?? string.Empty;
                 
                 if (beforeDoc.RootElement.TryGetProperty("dependencies", out var deps) &&
                     deps.TryGetProperty(request.PackageName, out var depVal))
                 {
                     var existing = depVal.GetString()?.Trim() ?? string.Empty;
                     alreadyInstalled = !string.IsNullOrWhiteSpace(existing) && (string.IsNullOrEmpty(requestedVersion) || string.Equals(existing, requestedVersion, StringComparison.OrdinalIgnoreCase));
                 }
                 
                 if (!alreadyInstalled && beforeDoc.RootElement.TryGetProperty("devDependencies", out var devDeps) &&
                     devDeps.TryGetProperty(request.PackageName, out var devDepVal))
                 {
                     var existing = devDepVal.GetString()?.Trim() ?? string.Empty;
                     alreadyInstalled = !string.IsNullOrWhiteSpace(existing) && (string.IsNullOrEmpty(requestedVersion) || string.Equals(existing, requestedVersion, StringComparison.OrdinalIgnoreCase));
                 }
             }
         }
         catch (Exception ex)
         {
             debugLogs.Add($"[Debug] Error parsing package.json for alreadyInstalled: {ex}");
         }

         // A missing or blank manifest fails here, after the installed check, which skipped blank
         // text.
         if (string.IsNullOrWhiteSpace(beforePkg))
         {
             return new AddNpmPackageResultDto
             {
                 Success = false,
                 Message = localizer.T(LocalStringKey.Package_NpmFailedToReadPackageJson),
                 PackageJsonPath = packageJsonPath,
                 BeforePackageJson = beforePkg,
                 AfterPackageJson = beforePkg, // no change
                 BeforePackageLockJson = beforeLock,
                 AfterPackageLockJson = beforeLock,
                 InstallLog = string.Join("\n", debugLogs)
             };
         }

         JsonNode? rootNode;
         try
         {
			rootNode = JsonNode.Parse(beforePkg);
         }
         catch (Exception e)
         {
             debugLogs.Add($"[Debug] Error parsing package.json: {e}");
             return new AddNpmPackageResultDto
             {
                 Success = false,
                 Message = localizer.T(LocalStringKey.Package_NpmPackageJsonParseFailed),
                 PackageJsonPath = packageJsonPath,
                 BeforePackageJson = beforePkg,
                 AfterPackageJson = beforePkg,
                 BeforePackageLockJson = beforeLock,
                 AfterPackageLockJson = beforeLock,
                 InstallLog = string.Join("\n", debugLogs)
             };
         }

         // Parsing can succeed with an array or a scalar at the root, which cannot hold dependency
         // maps.
         if (rootNode is not JsonObject root)
         {
             debugLogs.Add("[Debug] package.json root was not an object.");
             return new AddNpmPackageResultDto
             {
                 Success = false,
                 Message = localizer.T(LocalStringKey.Package_NpmPackageJsonNotObject),
                 PackageJsonPath = packageJsonPath,
                 BeforePackageJson = beforePkg,
                 AfterPackageJson = beforePkg,
                 BeforePackageLockJson = beforeLock,
                 AfterPackageLockJson = beforeLock,
                 InstallLog = string.Join("\n", debugLogs)
             };
         }


		// Both maps are ensured and attached to the root, replacing any value that is not an
		// object, so a written manifest always carries both keys.
		var dependencies = root["dependencies"] as JsonObject ?? new JsonObject();
		root["dependencies"] = dependencies;

		var devDependencies = root["devDependencies"] as JsonObject ?? new JsonObject();
		root["devDependencies"] = devDependencies;

		// An explicit version is used trimmed; otherwise the registry's latest is written with a
		// caret, e.g. "4.17.21" becomes "^4.17.21", and the literal "latest" is used when it
		// cannot be resolved.
		string wantedVersion;
		if (!string.IsNullOrWhiteSpace(request.Version))
		{
			wantedVersion = request.Version.Trim();
		}
		else
		{
			var latestVersion = await TryResolveLatestVersionAsync(request.PackageName);
			wantedVersion = latestVersion is null ? "latest" : $"^{latestVersion}";
            debugLogs.Add($"[Debug] resolved version: {wantedVersion}");
		}

         // Types are only considered when a tsconfig.json sits in the same directory as
         // package.json.
         var hasTsConfig = File.Exists(Path.Combine(cwd, "tsconfig.json"));

         var typesPkg = GetTypesPackageName(request.PackageName);
         var hasTypes = false;

         // A types package already present in either map is left alone.
         if (!string.IsNullOrWhiteSpace(typesPkg))
         {
             hasTypes = dependencies.TryGetPropertyValue(typesPkg, out _) || devDependencies.TryGetPropertyValue(typesPkg, out _);
         }

         bool willAddTypes = false;
         string? typesVersionToWrite = null;
        #nullable disable
         // An already-installed package keeps its existing entry rather than being overwritten.
         if (!alreadyInstalled)
         {
             dependencies[request.PackageName] = wantedVersion;
         }
 
         // The types package is checked on the registry before being written, so a name derived by
         // GetTypesPackageName that does not exist is only logged.
         if (hasTsConfig && !string.IsNullOrWhiteSpace(typesPkg) && !hasTypes)
         {
             var typesExists = await NpmPackageExistsAsync(typesPkg);
             if (typesExists)
             {
                 var latestTypesVersion = await TryResolveLatestVersionAsync(typesPkg);
                 typesVersionToWrite = latestTypesVersion is null ? "latest" : $"^{latestTypesVersion}";
                 devDependencies[typesPkg] = typesVersionToWrite;
                 willAddTypes = true;
                 debugLogs.Add($"[Debug] will add types {typesPkg}@{typesVersionToWrite}");
             }
             else
             {
                 debugLogs.Add($"[Debug] types package not found on registry: {typesPkg}");
             }
         }

         // Nothing is written and no install runs; the in-memory edits to root are discarded.
         if (alreadyInstalled && !willAddTypes)
         {
             debugLogs.Add($"[Debug] {spec} already installed and no types to add.");
             return new AddNpmPackageResultDto
             {
                 Success = true,
                 Message = string.Format(localizer.T(LocalStringKey.Package_NpmAlreadyInstalledNoChanges), spec),
                 PackageJsonPath = packageJsonPath,
                 BeforePackageJson = string.Empty,
                 AfterPackageJson = string.Empty,
                 BeforePackageLockJson = string.Empty,
                 AfterPackageLockJson = string.Empty,
                 InstallLog = string.Empty
             };
         }
 
        // The whole manifest is re-serialized with indentation, which can reformat lines that were
        // not edited.
        var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
        var updatedPkgJson = root.ToJsonString(jsonOptions);
        await File.WriteAllTextAsync(packageJsonPath, updatedPkgJson);

         debugLogs.Add("[Debug] package.json updated; invoking dependency install via accessor");
         // Runs the install synchronously in the manifest's directory; its outcome and output
         // drive the message below.
         var installResult = _nodeProcessAccessor.InstallDependencies(cwd);
         var installSucceeded = installResult.Success;
         var installStdout = installResult.Stdout;
         var installStderr = installResult.Stderr;

        var afterLockPath = Path.Combine(cwd, "package-lock.json");
        var finalPkg = File.Exists(packageJsonPath) ? File.ReadAllText(packageJsonPath) : string.Empty;
        var finalLock = File.Exists(afterLockPath) ? File.ReadAllText(afterLockPath) : string.Empty;
        debugLogs.Add($"[Debug] finalPkg length: {finalPkg.Length}");
        debugLogs.Add($"[Debug] finalLock length: {finalLock.Length}");
        
        // The comparison is purely textual, so any difference, including reformatting from the
        // rewrite, counts as a change; the install must also succeed.
        var pkgChanged = beforePkg != finalPkg;
        var success = installSucceeded && pkgChanged;

		// Message order: installed with types, installed, manifest unchanged, raw stderr text,
		// then a generic install failure naming the package.
		var message = success
			? (willAddTypes && !string.IsNullOrWhiteSpace(typesPkg)
				? string.Format(localizer.T(LocalStringKey.Package_NpmInstalledWithTypes), spec, typesPkg + (typesVersionToWrite is null ? string.Empty : $"@{typesVersionToWrite}"))
				: string.Format(localizer.T(LocalStringKey.Package_NpmInstalled), spec))
			: !pkgChanged
				? string.Format(localizer.T(LocalStringKey.Package_NpmFailedToUpdatePackageJson), spec)
				: !string.IsNullOrWhiteSpace(installStderr)
					? installStderr.Trim()
					: string.Format(localizer.T(LocalStringKey.Package_NpmFailedToInstall), request.PackageName);

        // Stdout and stderr are trimmed and joined, skipping any that are blank.
        var logSegments = new[] { installStdout, installStderr }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim());
        var installLog = string.Join("\n", logSegments);

		// On failure the raw before and after text of both files is returned together with the
		// debug lines followed by the install output.
		return new AddNpmPackageResultDto
        {
            Success = success,
            Message = message,

            // store raw file contents before/after so client can render unified diff
            PackageJsonPath = packageJsonPath,
            BeforePackageJson = success ? string.Empty : beforePkg,
            AfterPackageJson = success ? string.Empty : finalPkg,  // Always include final on failure

            BeforePackageLockJson = success ? string.Empty : beforeLock,
            AfterPackageLockJson = success ? string.Empty : finalLock,
            InstallLog = success ? string.Empty : string.Join("\n", debugLogs.Append(installLog).Where(s => !string.IsNullOrWhiteSpace(s)))
        };
    }
 
     /// TypeScript needs types for the package you import. Don't expect npm install X to automatically install types.
     static string? GetTypesPackageName(string packageName)
     {
         // Maps "lodash" to "@types/lodash" and "@babel/core" to "@types/babel__core"; blank names
         // and names already under @types yield null.
         if (string.IsNullOrWhiteSpace(packageName)) return null;
         if (packageName.StartsWith("@types/", StringComparison.OrdinalIgnoreCase)) return null;
 
         // Scoped: @scope/name -> @types/scope__name
         if (packageName.StartsWith("@", StringComparison.Ordinal))
         {
             // Empty segments are removed, so only a scope plus a single name part maps; "@a/b/c"
             // has three parts and yields null.
             var parts = packageName.Split('/', StringSplitOptions.RemoveEmptyEntries);
             if (parts.Length == 2)
             {
                 var scope = parts[0].TrimStart('@');
                 var name = parts[1];
                 return $"@types/{scope}__{name}";
             }
             return null; // don't guess other scoped patterns
         }
 
         // Unscoped
         return $"@types/{packageName}";
     }
 
     /// <summary>
     /// Treats any success status as existing; a non-success status or any exception returns false.
     /// The name is escaped as a single path segment, so the slash in a scoped name is
     /// percent-encoded.
     /// </summary>
     async Task<bool> NpmPackageExistsAsync(string packageName)
     {
         try
         {
             var client = _httpClientFactory.CreateClient();
             using var resp = await client.GetAsync($"https://registry.npmjs.org/{Uri.EscapeDataString(packageName)}");
             return resp.IsSuccessStatusCode;
         }
         catch
         {
             return false;
         }
     }
 
     /// <summary>
     /// Reads the "version" field from the registry's latest document and returns it trimmed; a
     /// missing or blank field, a network error, a parse error or a non-string value all yield
     /// null.
     /// </summary>
     async Task<string?> TryResolveLatestVersionAsync(string packageName)
     {
         try
         {
             var client = _httpClientFactory.CreateClient();
             var jsonStr = await client.GetStringAsync($"https://registry.npmjs.org/{Uri.EscapeDataString(packageName)}/latest");
             using var doc = JsonDocument.Parse(jsonStr);
             if (doc.RootElement.TryGetProperty("version", out var v))
             {
                 var s = v.GetString();
                 return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
             }
         }
         catch { }
         return null;
     }
 }
 }
