// Stand-in for the product's cloud API, for local runs and tests: POST /api/invoke {ManagerName, MethodName, Parameters:[payload]} → the handler's JSON.
// Start: dotnet run --project stubs/CloudApi [-- --urls http://127.0.0.1:5180] [--seed path] [--GiteaRoot dir]
// Env: CLOUDAPI_SEED (seed file), CLOUDAPI_GITEA_ROOT (folder of bare repos; default ./stubs/.gitea).
using System.Text.Json.Nodes;
using CloudApi;

var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:5180");

var seed = builder.Configuration["seed"] ?? Environment.GetEnvironmentVariable("CLOUDAPI_SEED") ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
Store.Load(seed);
Gitea.Root = Path.GetFullPath(builder.Configuration["GiteaRoot"] ?? Environment.GetEnvironmentVariable("CLOUDAPI_GITEA_ROOT") ?? Path.Combine("stubs", ".gitea"));
Gitea.EnsureSeedRepos();
Console.WriteLine($"CloudApi stand-in: seed {Path.GetFullPath(seed)}; Gitea root {Gitea.Root} (App.Local GiteaHostUrl = {Gitea.CloneUrl(Gitea.Root)})");

var app = builder.Build();

app.MapPost("/api/invoke", async (HttpRequest request) =>
{
    if (Subject(request.Headers.Authorization) is not { } user) return Results.Text("Missing or unreadable bearer token (a JWT with a Guid 'sub').", statusCode: 401);
    JsonObject? body = null;
    try { body = await JsonNode.ParseAsync(request.Body) as JsonObject; } catch (System.Text.Json.JsonException) { }
    if (body is null) return Results.Text("The body must be a JSON object {ManagerName, MethodName, Parameters}.", statusCode: 400);
    var key = $"{body.S("ManagerName")}.{body.S("MethodName")}";
    if (!Api.Handlers.TryGetValue(key, out var handler)) return Results.Text($"The cloud stand-in has no method {key}.", statusCode: 404);
    var payload = (body["Parameters"] as JsonArray)?.FirstOrDefault() as JsonObject ?? new JsonObject();
    try
    {
        lock (Store.Gate)
            return Results.Text(handler(payload, new Caller(user, request.Headers["X-RIDE-Internal-Call"] == "true"))?.ToJsonString(Store.Json) ?? "null", "application/json");
    }
    catch (StubException e) { return Results.Text($"{key}: {e.Message}", statusCode: e.Status); }
});

Packages.Map(app);
app.MapAzureRoutes();
app.MapSupabaseRoutes();
Api.AddEnvironmentHandlers();
app.MapGet("/stub/insights", () => { lock (Store.Gate) return Results.Text(Store.Insights.ToJsonString(Store.Json), "application/json"); });

app.Run();

// The user is the JWT's 'sub' (payload base64url-decoded, signature not checked).
static Guid? Subject(string? authorization)
{
    if (authorization is null || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
    var parts = authorization[7..].Trim().Split('.');
    if (parts.Length < 2) return null;
    try
    {
        var b64 = parts[1].Replace('-', '+').Replace('_', '/');
        var json = JsonNode.Parse(Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='))) as JsonObject;
        return json is null ? null : Store.Gid(json["sub"]);
    }
    catch (Exception) { return null; }
}
