// Stand-in for Supabase's management API (api.supabase.com /v1), for local runs and tests: organizations, projects, their API
// keys, pooler and PostgREST config, and auth settings, kept in memory. Each call needs a personal access token that it knows
// (Pat below, the seed account's); a missing or unknown token is answered 401.
using System.Text.Json.Nodes;

namespace CloudApi;

/// <summary>
/// Mimics the management API with in-memory organizations and projects, guarded by one lock. Call
/// resolves the bearer token to that token's organization list. WithProject limits project routes
/// to projects in those organizations. Only the seed token is ever known, and state is lost on
/// restart.
/// </summary>
public static class SupabaseRoutes
{
    public const string Pat = "sbp_local0000000000000000000000000000000000";

    static readonly object Gate = new();
    static readonly Dictionary<string, List<JsonObject>> OrganizationsByPat = new() { [Pat] = [new() { ["id"] = "sample-org-ref", ["name"] = "Sample Org" }] };
    static readonly Dictionary<string, JsonObject> Projects = new();
    static int _nextProjectId = 1;

    public static void MapSupabaseRoutes(this WebApplication app)
    {
        app.MapGet("/v1/organizations", (HttpRequest r) => Call(r, orgs => Results.Json(new JsonArray(orgs.Select(o => (JsonNode)o.DeepClone()).ToArray()))));
        app.MapPost("/v1/organizations", async (HttpRequest r) =>
        {
            var name = (await Body(r))?["name"]?.GetValue<string>();
            return Call(r, orgs =>
            {
                if (string.IsNullOrWhiteSpace(name)) return Fail(400, "name is required");
                var org = new JsonObject { ["id"] = $"{new string(name.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray())}-{Guid.NewGuid().ToString("N")[..8]}", ["name"] = name };
                orgs.Add(org);
                return Results.Json(org.DeepClone(), statusCode: 201);
            });
        });
        app.MapPost("/v1/projects", async (HttpRequest r) =>
        {
            var body = await Body(r);
            return Call(r, orgs =>
            {
                var orgId = body?["organization_id"]?.GetValue<string>();
                if (orgs.All(o => o["id"]!.GetValue<string>() != orgId)) return Fail(404, $"Organization {orgId} not found");
                if (string.IsNullOrWhiteSpace(body?["name"]?.GetValue<string>()) || string.IsNullOrWhiteSpace(body?["db_pass"]?.GetValue<string>())) return Fail(400, "name and db_pass are required");
                var projectRef = Guid.NewGuid().ToString("N")[..20];
                var project = new JsonObject
                {
                    ["id"] = projectRef, ["ref"] = projectRef, ["number"] = _nextProjectId++, ["organization_id"] = orgId, ["name"] = body!["name"]!.GetValue<string>(),
                    ["region"] = body["region"]?.GetValue<string>() ?? "us-east-1", ["created_at"] = DateTime.UtcNow.ToString("O"), ["status"] = "COMING_UP",
                };
                Projects[projectRef] = project;
                return Results.Json(project.DeepClone(), statusCode: 201);
            });
        });
        // The project reports COMING_UP once, then ACTIVE_HEALTHY.
        app.MapGet("/v1/projects/{projectRef}", (HttpRequest r, string projectRef) => Call(r, orgs => WithProject(orgs, projectRef, p =>
        {
            var answer = p.DeepClone();
            // The real API reports COMING_UP for minutes. Here the second read already sees
            // ACTIVE_HEALTHY.
            p["status"] = "ACTIVE_HEALTHY";
            return Results.Json(answer);
        })));
        app.MapDelete("/v1/projects/{projectRef}", (HttpRequest r, string projectRef) => Call(r, orgs => WithProject(orgs, projectRef, p =>
        {
            Projects.Remove(projectRef);
            return Results.Json(new JsonObject { ["id"] = p["number"]!.DeepClone(), ["ref"] = projectRef, ["name"] = p["name"]!.DeepClone() });
        })));
        app.MapGet("/v1/projects/{projectRef}/config/database/pooler", (HttpRequest r, string projectRef) => Call(r, orgs => WithProject(orgs, projectRef, p =>
            Results.Json(new JsonArray(new JsonObject { ["db_host"] = $"aws-0-{p["region"]}.pooler.supabase.com", ["db_port"] = 6543, ["db_user"] = $"postgres.{projectRef}", ["db_name"] = "postgres", ["pool_mode"] = "transaction" })))));
        app.MapGet("/v1/projects/{projectRef}/api-keys", (HttpRequest r, string projectRef) => Call(r, orgs => WithProject(orgs, projectRef, p => Results.Json(new JsonArray(
            new JsonObject { ["name"] = "anon", ["type"] = "legacy", ["api_key"] = Key(p, "anon") },
            new JsonObject { ["name"] = "service_role", ["type"] = "legacy", ["api_key"] = Key(p, "service_role") },
            new JsonObject { ["name"] = "default", ["type"] = "publishable", ["api_key"] = $"sb_publishable_{Key(p, "publishable")[..24]}" },
            new JsonObject { ["name"] = "default", ["type"] = "secret", ["api_key"] = $"sb_secret_{Key(p, "secret")[..32]}", ["secret_jwt_template"] = new JsonObject { ["role"] = "service_role" } })))));
        app.MapGet("/v1/projects/{projectRef}/postgrest", (HttpRequest r, string projectRef) => Call(r, orgs => WithProject(orgs, projectRef, p =>
            Results.Json(new JsonObject { ["db_schema"] = "public,storage,graphql_public", ["max_rows"] = 1000, ["jwt_secret"] = Key(p, "jwt_secret") }))));
        app.MapGet("/v1/projects/{projectRef}/config/auth", (HttpRequest r, string projectRef) => Call(r, orgs => WithProject(orgs, projectRef, p =>
            Results.Json(p["auth"]?.DeepClone() ?? new JsonObject { ["site_url"] = "http://localhost:3000", ["uri_allow_list"] = "" }))));
        app.MapMethods("/v1/projects/{projectRef}/config/auth", ["PATCH"], async (HttpRequest r, string projectRef) =>
        {
            var body = await Body(r);
            return Call(r, orgs => WithProject(orgs, projectRef, p =>
            {
                var auth = p["auth"] as JsonObject ?? new JsonObject { ["site_url"] = "http://localhost:3000", ["uri_allow_list"] = "" };
                foreach (var (key, value) in body ?? new JsonObject()) auth[key] = value?.DeepClone();
                p["auth"] = auth;
                return Results.Json(auth.DeepClone());
            }));
        });
    }

    static async Task<JsonObject?> Body(HttpRequest r)
    {
        try { return await JsonNode.ParseAsync(r.Body) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    static IResult Call(HttpRequest r, Func<List<JsonObject>, IResult> handle)
    {
        var auth = r.Headers.Authorization.ToString();
        lock (Gate)
        {
            if (!auth.StartsWith("Bearer ") || !OrganizationsByPat.TryGetValue(auth[7..], out var orgs)) return Fail(401, "Unauthorized");
            return handle(orgs);
        }
    }

    static IResult WithProject(List<JsonObject> orgs, string projectRef, Func<JsonObject, IResult> handle) =>
        Projects.TryGetValue(projectRef, out var p) && orgs.Any(o => o["id"]!.GetValue<string>() == p["organization_id"]!.GetValue<string>())
            ? handle(p)
            : Fail(404, $"Project {projectRef} not found");

    static string Key(JsonObject project, string role) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{project["ref"]}:{role}"))).ToLowerInvariant();

    static IResult Fail(int status, string message) => Results.Json(new { message }, statusCode: status);
}
