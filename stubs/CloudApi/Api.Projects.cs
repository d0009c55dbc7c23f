// Stand-in for the product's cloud API, for local runs and tests: ProjectManager, SystemContextManager and MigrationManager handlers.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CloudApi;

public static partial class Api
{
    const int LatestVersion = 25;                              // LocalMigrationManager.GetLatestMigrationVersion
    const string DeployYmlPath = ".github/workflows/deploy.yml";
    static readonly string[] ProjectInternals = ["Secrets", "Version", "SystemContext", "Migrations"];
    static readonly string[] FrontendConfigTypes = ["EnvSettings", "Client", "Variable"];

    static JsonObject Proj(JsonObject p) => Store.Project(p.G("ProjectId"));
    static JsonObject? Env(JsonObject project, string name) => project.A("Environments").OfType<JsonObject>()
        .FirstOrDefault(e => string.Equals(e.S("Name") ?? e.S("EnvironmentName"), name, StringComparison.OrdinalIgnoreCase));
    static string Repo(JsonObject project) => Gitea.RepoPath(project) ?? throw new StubException(409, $"Project {project.S("Name")} has no Gitea repository");

    static Guid AddSecret(JsonObject project, string? name, string? description, string value)
    {
        var id = Guid.NewGuid();
        project.A("Secrets").Add(new JsonObject { ["Id"] = id, ["Name"] = name, ["Description"] = description, ["Value"] = value });
        return id;
    }

    /// Null for a project that isn't there (deleted), as its callers read it.
    static JsonNode? GetProjectFull(JsonObject p, Caller c) => Store.FindOrNull(Store.Projects, p.G("ProjectId"))?.Without(ProjectInternals);

    static JsonNode GetProjectProvisioningInfo(JsonObject p, Caller c)
    {
        var pr = Proj(p);
        var ws = Store.Find(Store.Workspaces, pr.G("WorkspaceId"), "Workspace");
        return new JsonObject
        {
            ["ProjectId"] = pr["Id"]?.DeepClone(), ["WorkspaceId"] = pr["WorkspaceId"]?.DeepClone(),
            ["ProjectName"] = pr.Txt("Name"), ["ProjectDescription"] = pr.Txt("Description"),
            ["GiteaRepoName"] = pr.Txt("GiteaRepoName"), ["GiteaOrgName"] = pr.S("GiteaRepoOwner") ?? ws.Txt("GiteaOrgName"),
            ["WorkspaceName"] = ws.Txt("Name"), ["SupabaseOrganizationId"] = ws.Txt("SupabaseOrganizationId"),
            ["AzureSubscriptionId"] = ws.Txt("AzureSubscriptionId"), ["AzureTenantId"] = ws.Txt("AzureTenantId"),
        };
    }

    static JsonNode GetProjectOverviewById(JsonObject p, Caller c)
    {
        var pr = Proj(p);
        var sc = SystemContextOf(pr);
        var inProgress = Store.Of(Store.Tasks, p.G("ProjectId")).FirstOrDefault(t => t.S("Status") == "InProgress");
        var o = pr.Pick("Id", "WorkspaceId", "Name", "UserFriendlyName", "Description", "ReviewModeEnabled", "Flavor", "InitialPlanningComplete", "InitialPlanningThreadId");
        o["Overview"] = sc.Txt("Overview");
        o["WorkflowCount"] = sc.A("Workflows").Count;
        o["InProgressTaskId"] = inProgress?["Id"]?.DeepClone();
        o["InProgressTaskTitle"] = inProgress?.S("Name");
        return o;
    }

    static JsonNode CreateNewProject(JsonObject p, Caller c)
    {
        var wsId = p.G("WorkspaceId");
        var ws = Store.Find(Store.Workspaces, wsId, "Workspace");
        var name = p.Req("Name");
        if (Store.Projects.OfType<JsonObject>().Any(x => Store.Gid(x["WorkspaceId"]) == wsId && x.S("Name") == name))
            throw new StubException(409, $"Project '{name}' already exists in workspace {wsId}");
        var project = new JsonObject
        {
            ["Id"] = Guid.NewGuid(), ["WorkspaceId"] = wsId, ["Name"] = name, ["UserFriendlyName"] = p.S("UserFriendlyName") ?? name,
            ["Description"] = p.Txt("Description"), ["ReviewModeEnabled"] = false,
            ["GiteaRepoName"] = p.S("RepoName") ?? name, ["GiteaRepoOwner"] = p.S("GiteaRepoOwner") is { Length: > 0 } o ? o : ws.Txt("GiteaOrgName"),
            ["AzureResourceGroupName"] = "", ["Flavor"] = new JsonObject { ["IsDesktopElectron"] = p.B("IsDesktopElectronProject") },
            ["InitialPlanningComplete"] = false, ["ConfigValues"] = new JsonArray(), ["Environments"] = new JsonArray(),
            ["Version"] = LatestVersion, ["Secrets"] = new JsonArray(),
        };
        Store.Projects.Add(project);
        return project.Without(ProjectInternals);
    }

    static long _repoIds = 1000;

    static JsonNode CreateRemoteRepo(JsonObject p, Caller c)
    {
        var (owner, name) = (p.Req("Owner"), p.Req("RepoName"));
        var path = Gitea.RepoPath(owner, name);
        if (Directory.Exists(path)) throw new StubException(409, $"Repository {owner}/{name} already exists");
        Gitea.InitBare(path);
        Gitea.CommitFiles(path, new Dictionary<string, string> { ["README.md"] = $"# {name}\n" }, "Initial commit"); // as Gitea's auto_init: main exists
        return new JsonObject
        {
            ["Id"] = ++_repoIds, ["Name"] = name, ["Description"] = p.Txt("Description"), ["UserId"] = p.G("UserId"),
            ["LocalRootPath"] = "", ["CloneUrl"] = Gitea.CloneUrl(path),
        };
    }

    static JsonNode UpdateProjectInfo(JsonObject p, Caller c)
    {
        var pr = Store.Project(p.G("Id"));
        foreach (var (key, value) in p.ToList())
            if (key != "Id" && !ProjectInternals.Contains(key)) pr[key] = value?.DeepClone();
        return Store.Ok("Project updated");
    }

    static JsonNode UpdateProjectConfigValues(JsonObject p, Caller c)
    {
        Proj(p)["ConfigValues"] = (p["ConfigValues"] as JsonArray)?.DeepClone() ?? new JsonArray();
        return Store.Ok("Config values updated");
    }

    static JsonNode DeleteProject(JsonObject p, Caller c)
    {
        var (pr, id) = (Proj(p), p.G("ProjectId"));
        string? error = null;
        try { if (Gitea.RepoPath(pr) is { } repo) Gitea.DeleteDir(repo); }
        catch (Exception e) { error = e.Message; }
        Store.Projects.Remove(pr);
        Store.Tasks.RemoveWhere(t => Store.Gid(t["ProjectId"]) == id);
        Store.Threads.RemoveWhere(t => Store.Gid(t["ProjectId"]) == id);
        return new JsonObject
        {
            ["Success"] = error is null, ["Message"] = error is null ? "Project and repository deleted" : "Project deleted; repository not deleted",
            ["GiteaRepoDeleted"] = error is null, ["GiteaRepoError"] = error,
        };
    }

    static JsonNode StoreProjectSecret(JsonObject p, Caller c)
    {
        var value = p.S("SecretValue") ?? throw new StubException(400, "SecretValue is required");
        var id = AddSecret(Proj(p), p.S("Name"), p.S("Description"), value);
        return new JsonObject { ["SecretId"] = id, ["Success"] = true, ["Message"] = "Secret stored" };
    }

    static JsonNode SetEnvironmentSecretValue(JsonObject p, Caller c)
    {
        var (pr, envName, key) = (Proj(p), p.Req("EnvironmentName"), p.Req("ConfigKey"));
        var env = Env(pr, envName) ?? throw new StubException(404, $"Environment '{envName}' not found");
        var secretId = AddSecret(pr, key, $"{key} of environment {envName}", p.Txt("SecretValue"));
        var values = env.A("ConfigValues");
        values.RemoveWhere(v => v.S("Name") == key);
        values.Add(new JsonObject { ["Name"] = key, ["Type"] = p["Type"]?.DeepClone(), ["Value"] = null, ["IsSecret"] = true, ["SecretId"] = secretId, ["Description"] = "" });
        return new JsonObject { ["Success"] = true, ["SecretId"] = secretId, ["Message"] = "Secret stored" };
    }

    /// Secret config values of the project, overlaid by the task's config diffs, with values read from the stored secrets (by SecretId).
    /// Frontend types go out under their own name (VITE_*), backend ones as AppConfiguration__<Name> (ASP.NET env var override).
    static JsonNode GetSecretsForLocalRun(JsonObject p, Caller c)
    {
        var pr = Proj(p);
        var configs = new Dictionary<string, JsonObject>();
        foreach (var v in pr.A("ConfigValues").OfType<JsonObject>()) configs[$"{v.S("Name")}|{v.S("Type")}"] = v;
        if (Store.Gid(p["TaskId"]) is { } taskId && taskId != Guid.Empty)
            foreach (var d in Store.TaskById(taskId).A("ConfigDiffs").OfType<JsonObject>())
                if (d["Value"] is JsonObject v)
                {
                    var key = $"{v.S("Name")}|{v.S("Type")}";
                    if (d.Txt("Operation").Contains("Delete")) configs.Remove(key); else configs[key] = v;
                }
        var (back, front) = (new JsonObject(), new JsonObject());
        foreach (var v in configs.Values.Where(v => v.B("IsSecret")))
        {
            var secretId = Store.Gid(v["SecretId"]);
            var value = pr.A("Secrets").OfType<JsonObject>().FirstOrDefault(s => secretId != null && Store.Gid(s["Id"]) == secretId)?.S("Value") ?? v.S("Value");
            if (value is null) continue;
            var name = v.Txt("Name");
            if (FrontendConfigTypes.Contains(v.S("Type")) || name.StartsWith("VITE_")) front[name] = value;
            else back[$"AppConfiguration__{name}"] = value;
        }
        return new JsonObject { ["BackEndEnvVars"] = back, ["FrontEndEnvVars"] = front };
    }

    /// Points the environment's deploy branch (GiteaBranchName, default deploy/<env>) at main or at the task's branch.
    static JsonNode StartDeployEnvironment(JsonObject p, Caller c)
    {
        var (pr, envName) = (Proj(p), p.Req("EnvironmentName"));
        if (Env(pr, envName) is not { } env) return Store.Fail($"Environment '{envName}' not found");
        var taskId = Store.Gid(p["TaskId"]);
        var source = taskId is { } t && t != Guid.Empty ? Store.TaskById(t).S("BranchName") ?? "main" : "main";
        var branch = env.S("GiteaBranchName") is { Length: > 0 } b ? b : $"deploy/{envName}";
        var repo = Repo(pr);
        var (code, output) = Gitea.Git(repo, "branch", "-f", branch, source);
        if (code != 0) return Store.Fail($"Could not deploy '{source}' to {envName}: {output}");
        env["GiteaBranchName"] = branch;
        env["CommitSha"] = Gitea.Run(repo, "rev-parse", branch);
        env["LastDeployedTaskId"] = taskId;
        env["Deployments"] = (env["Deployments"]?.GetValue<int>() ?? 0) + 1;
        return new JsonObject { ["Success"] = true, ["Message"] = $"Deployed '{source}' to {envName}", ["BranchName"] = branch };
    }

    static JsonObject SystemContextOf(JsonObject project)
    {
        if (project["SystemContext"] is not JsonObject sc)
            project["SystemContext"] = sc = new JsonObject { ["Overview"] = "", ["TermDefinitions"] = new JsonArray(), ["UserTypes"] = new JsonArray(), ["Workflows"] = new JsonArray(), ["Resources"] = new JsonArray() };
        if (!sc.ContainsKey("Id")) sc["Id"] = Guid.NewGuid();
        return sc;
    }

    static JsonNode GetSystemContext(JsonObject p, Caller c) => SystemContextOf(Proj(p)).DeepClone();

    static JsonNode UpdateArchitectureModel(JsonObject p, Caller c)
    {
        SystemContextOf(Proj(p))["ArchitectureModel"] = p["ArchitectureModelDto"]?.DeepClone();
        return Store.Ok("Architecture model stored");
    }

    static JsonNode GetProjectVersion(JsonObject p, Caller c) => new JsonObject { ["Version"] = Proj(p)["Version"]?.DeepClone() ?? 0 };

    static JsonNode UpdateProjectVersion(JsonObject p, Caller c)
    {
        Proj(p)["Version"] = p.I("NewVersion");
        return Store.Ok($"Project version set to {p.I("NewVersion")}");
    }

    /// A migration step: applies its data change (if any) and records it in the project's "Migrations" list.
    static Handler Migration(string name, Func<JsonObject, JsonObject, string>? apply = null) => (p, c) =>
    {
        var pr = Proj(p);
        var message = apply?.Invoke(pr, p) ?? "applied";
        pr.A("Migrations").Add(new JsonObject { ["Name"] = name, ["AppliedUtc"] = DateTime.UtcNow, ["Message"] = message });
        return Store.Ok(message);
    };

    /// A migration step that commits the file contents it was sent to main of the project's repository.
    static Handler RepoMigration(string name, params (string Field, string Path)[] files) => Migration(name, (pr, p) =>
    {
        var content = files.Where(f => p.S(f.Field) != null).ToDictionary(f => f.Path, f => p.S(f.Field)!);
        var sha = Gitea.CommitFiles(Repo(pr), content, $"Migration {name}");
        return $"main at {sha} has {string.Join(", ", content.Keys)}";
    });

    /// V3/V7: the vite.config.ts sent goes on main, and the packages it imports that react-app/package.json lacks join its devDependencies.
    static string ViteConfigAndPackageJson(JsonObject pr, JsonObject p)
    {
        var (repo, config) = (Repo(pr), p.Req("ViteConfigContent"));
        var files = new Dictionary<string, string> { ["react-app/vite.config.ts"] = config };
        var (code, json) = Gitea.Git(repo, "show", "main:react-app/package.json");
        if (code == 0 && JsonNode.Parse(json) is JsonObject package)
        {
            var imported = Regex.Matches(config, @"from\s+['""]([^'"".][^'""]*)['""]").Select(m => m.Groups[1].Value)
                .Where(name => !name.StartsWith("node:")).Select(name => string.Join('/', name.Split('/').Take(name.StartsWith('@') ? 2 : 1)));
            var missing = imported.Distinct().Where(name => package["dependencies"]?[name] is null && package["devDependencies"]?[name] is null).ToList();
            if (package["devDependencies"] is not JsonObject dev) package["devDependencies"] = dev = new JsonObject();
            foreach (var name in missing) dev[name] = "latest";
            if (missing.Count > 0) files["react-app/package.json"] = package.ToJsonString(new JsonSerializerOptions(Store.Json) { WriteIndented = true }) + "\n";
        }
        var sha = Gitea.CommitFiles(repo, files, "Migration ViteConfigAndPackageJson");
        return $"main at {sha} has {string.Join(", ", files.Keys)}";
    }

    /// V10: the ViteServerOpen config values (VITE_SERVER_OPEN) go from the project and its environments.
    static string RemoveViteServerOpen(JsonObject pr, JsonObject p)
    {
        static bool IsViteServerOpen(JsonObject v) => string.Equals(v.Txt("Name").Replace("_", ""), "ViteServerOpen", StringComparison.OrdinalIgnoreCase);
        var lists = pr.A("Environments").OfType<JsonObject>().Select(e => e.A("ConfigValues")).Prepend(pr.A("ConfigValues")).ToList();
        var removed = lists.Sum(l => l.OfType<JsonObject>().Count(IsViteServerOpen));
        foreach (var list in lists) list.RemoveWhere(IsViteServerOpen);
        return $"ViteServerOpen configs removed={removed}";
    }

    static string AddReadmeTask(JsonObject pr, JsonObject p)
    {
        Store.Tasks.Add(NewTask(pr, "Update project README", "Describe the app in README.md."));
        return "added task 'Update project README'";
    }

    static string BackfillInitialPlanningComplete(JsonObject pr, JsonObject p)
    {
        pr["InitialPlanningComplete"] = pr.B("InitialPlanningComplete") || SystemContextOf(pr).A("Workflows").Count > 0;
        return $"InitialPlanningComplete={pr.B("InitialPlanningComplete")}";
    }

    static string RemoveReviewMode(JsonObject pr, JsonObject p)
    {
        pr["ReviewModeEnabled"] = false;
        int Move(string from)
        {
            var tasks = Store.Of(Store.Tasks, pr.G("Id")).Where(t => t.S("Status") == from).ToList();
            foreach (var t in tasks) t["Status"] = "InProgress";
            return tasks.Count;
        }
        return $"InReview->InProgress={Move("InReview")};NeedsChanges->InProgress={Move("NeedsChanges")};narratives updated=0";
    }

    static string BackfillUserFriendlyName(JsonObject pr, JsonObject p)
    {
        if (string.IsNullOrWhiteSpace(pr.S("UserFriendlyName"))) pr["UserFriendlyName"] = pr.Txt("Name");
        return $"UserFriendlyName={pr.S("UserFriendlyName")}";
    }

    static string BackfillConfigDescriptions(JsonObject pr, JsonObject p)
    {
        var missing = pr.A("ConfigValues").OfType<JsonObject>().Where(v => string.IsNullOrWhiteSpace(v.S("Description"))).ToList();
        foreach (var v in missing) v["Description"] = v.Txt("Name");
        return $"descriptions backfilled={missing.Count}";
    }

    static string BackfillCompletedTimestamps(JsonObject pr, JsonObject p)
    {
        var tasks = Store.Of(Store.Tasks, pr.G("Id")).Where(t => t.S("Status") == "Complete" && t["CompletedAtUtc"] is null).ToList();
        foreach (var t in tasks) t["CompletedAtUtc"] = DateTime.UtcNow;
        return $"timestamps backfilled={tasks.Count}";
    }
}
