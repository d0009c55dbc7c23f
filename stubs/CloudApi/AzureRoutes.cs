// Stand-in for Microsoft's sign-in (login.microsoftonline.com: authorize and token, PKCE) and for Azure Resource Manager
// (management.azure.com: tenants, subscriptions, permissions, usages, resource providers, resource groups and the Microsoft.Web
// resources), for local runs and tests. One Microsoft account (below) signs in; everything it creates is kept in memory.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CloudApi;

/// <summary>
/// Answers the sign-in and management calls in memory, all under one lock, so concurrent requests
/// see consistent state. The PKCE code from Authorize is redeemed once at Token for a token pair.
/// Every management route goes through Arm, which checks the bearer token against the issued ones
/// and turns StubException into an error body. Subscription walks the path segments to reach
/// resources, which are stored by their full ARM id.
/// </summary>
public static class AzureRoutes
{
    // The Microsoft account that signs in: one tenant with two subscriptions.
    public const string AccountObjectId = "3f7d1f3e-5b9a-4c1e-9a57-2a0c6f1d2b11";
    public const string TenantId = "9b2d4c1a-7e3f-4a8b-b6c5-1d2e3f4a5b6c";
    static readonly (string Id, string Name)[] Subscriptions =
    [
        ("0f1e2d3c-4b5a-4968-8776-a5b4c3d2e1f0", "Contoso Dev"),
        ("1a2b3c4d-5e6f-4a7b-8c9d-0e1f2a3b4c5d", "Contoso Prod"),
    ];

    static readonly object Gate = new();
    static readonly Dictionary<string, (string Challenge, string ClientId, string RedirectUri)> Codes = new();
    static readonly HashSet<string> RefreshTokens = new();
    static readonly HashSet<string> AccessTokens = new();
    static readonly Dictionary<string, JsonObject> Resources = new(StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> RegisteredProviders = new(StringComparer.OrdinalIgnoreCase);

    public static void MapAzureRoutes(this WebApplication app)
    {
        app.MapGet("/{tenant}/oauth2/v2.0/authorize", Authorize);
        app.MapPost("/{tenant}/oauth2/v2.0/token", Token);
        app.MapGet("/tenants", (HttpRequest r) => Arm(r, _ => Value(new JsonArray(new JsonObject
        {
            ["id"] = $"/tenants/{TenantId}", ["tenantId"] = TenantId, ["displayName"] = "Contoso", ["defaultDomain"] = "contoso.onmicrosoft.com",
            ["tenantCategory"] = "Home", ["countryCode"] = "US", ["domains"] = new JsonArray("contoso.onmicrosoft.com"),
        }))));
        app.Map("/subscriptions", (HttpRequest r) => Arm(r, body => Subscription(r, [], body)));
        app.Map("/subscriptions/{**path}", (HttpRequest r, string path) => Arm(r, body => Subscription(r, path.Split('/', StringSplitOptions.RemoveEmptyEntries), body)));
    }

    /// The browser's sign-in: the account signs in at once and is sent back to redirect_uri with a one-time code.
    static IResult Authorize(string tenant, HttpRequest r)
    {
        var q = r.Query;
        if (string.IsNullOrEmpty(q["client_id"]) || string.IsNullOrEmpty(q["redirect_uri"]) || string.IsNullOrEmpty(q["code_challenge"]) || q["code_challenge_method"] != "S256")
            return Results.BadRequest("client_id, redirect_uri and an S256 code_challenge are required");
        var code = "code_" + Guid.NewGuid().ToString("N");
        lock (Gate) Codes[code] = (q["code_challenge"]!, q["client_id"]!, q["redirect_uri"]!);
        return Results.Redirect($"{q["redirect_uri"]}?code={code}&state={Uri.EscapeDataString(q["state"].ToString())}");
    }

    static async Task<IResult> Token(string tenant, HttpRequest r)
    {
        var form = await r.ReadFormAsync();
        // Only "common", "organizations" and the one tenant id are accepted here, while the real
        // sign-in service also takes a tenant's domain name and "consumers". Authorize ignores its
        // tenant entirely.
        if (tenant is not ("common" or "organizations" or TenantId)) return OAuthError("invalid_request", $"AADSTS90002: Tenant '{tenant}' not found.");
        lock (Gate)
        {
            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                    if (!Codes.Remove(form["code"].ToString(), out var issued)) return OAuthError("invalid_grant", "AADSTS70008: The provided authorization code is invalid or has expired.");
                    if (issued.ClientId != form["client_id"] || issued.RedirectUri != form["redirect_uri"]) return OAuthError("invalid_grant", "AADSTS50148: client_id or redirect_uri does not match the authorization request.");
                    var verifier = Encoding.ASCII.GetBytes(form["code_verifier"].ToString());
                    if (Convert.ToBase64String(SHA256.HashData(verifier)).TrimEnd('=').Replace('+', '-').Replace('/', '_') != issued.Challenge)
                        return OAuthError("invalid_grant", "AADSTS501481: The code verifier does not match the code challenge.");
                    return Issue();
                case "refresh_token":
                    if (!RefreshTokens.Contains(form["refresh_token"].ToString())) return OAuthError("invalid_grant", "AADSTS9002313: The refresh token is invalid.");
                    return Issue();
                default:
                    return OAuthError("unsupported_grant_type", "AADSTS70003: grant_type must be authorization_code or refresh_token.");
            }
        }
    }

    static IResult Issue()
    {
        string access = "azat_" + Guid.NewGuid().ToString("N"), refresh = "azrt_" + Guid.NewGuid().ToString("N");
        AccessTokens.Add(access);
        RefreshTokens.Add(refresh);
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The id_token is unsigned ("alg":"none", empty signature), whereas the real sign-in
        // service signs its ID tokens.
        var idToken = $"{Part("{\"alg\":\"none\",\"typ\":\"JWT\"}")}.{Part(new JsonObject { ["oid"] = AccountObjectId, ["sub"] = AccountObjectId, ["tid"] = TenantId, ["email"] = "dev@contoso.example", ["name"] = "Contoso Dev" }.ToJsonString())}.";
        // expires_in is reported, but issued access and refresh tokens never expire here, and
        // redeemed refresh tokens stay valid.
        return Results.Json(new { token_type = "Bearer", expires_in = 3600, scope = "https://management.azure.com/.default", access_token = access, refresh_token = refresh, id_token = idToken });
    }

    static IResult OAuthError(string error, string description) => Results.Json(new { error, error_description = description }, statusCode: 400);

    static async Task<IResult> Arm(HttpRequest r, Func<string, object?> handle)
    {
        var auth = r.Headers.Authorization.ToString();
        var body = await new StreamReader(r.Body).ReadToEndAsync();
        lock (Gate)
        {
            if (!auth.StartsWith("Bearer ") || !AccessTokens.Contains(auth[7..])) return ArmError(401, "InvalidAuthenticationToken", "The access token is invalid.");
            try
            {
                return handle(body) switch
                {
                    null => Results.Ok(),
                    string xml => Results.Text(xml, "application/xml"),
                    var json => Results.Text(((JsonNode)json).ToJsonString(), "application/json"),
                };
            }
            catch (StubException e) { return ArmError(e.Status, e.Status == 404 ? "ResourceNotFound" : "BadRequest", e.Message); }
        }
    }

    static IResult ArmError(int status, string code, string message) => Results.Json(new { error = new { code, message } }, statusCode: status);

    static JsonObject Value(JsonArray items) => new() { ["value"] = items };

    static JsonObject SubscriptionJson((string Id, string Name) s) => new()
    {
        ["id"] = $"/subscriptions/{s.Id}", ["subscriptionId"] = s.Id, ["tenantId"] = TenantId, ["displayName"] = s.Name, ["state"] = "Enabled", ["authorizationSource"] = "RoleBased",
    };

    static object? Subscription(HttpRequest r, string[] seg, string requestBody)
    {
        if (seg.Length == 0) return Value(new JsonArray(Subscriptions.Select(s => (JsonNode)SubscriptionJson(s)).ToArray()));
        var sub = Subscriptions.FirstOrDefault(s => s.Id.Equals(seg[0], StringComparison.OrdinalIgnoreCase));
        if (sub.Id == null) throw new StubException(404, $"The subscription '{seg[0]}' could not be found.");
        var prefix = $"/subscriptions/{sub.Id}";
        if (seg.Length == 1) return SubscriptionJson(sub);

        if (Is(seg[1], "providers") && seg.Length >= 3)
        {
            var ns = seg[2];
            if (Is(ns, "Microsoft.Authorization") && seg.Length == 4 && Is(seg[3], "permissions"))
                return Value(new JsonArray(new JsonObject { ["actions"] = new JsonArray("*"), ["notActions"] = new JsonArray() }));
            if (seg.Length == 6 && Is(seg[3], "locations") && Is(seg[5], "usages"))
                return Value(Is(ns, "Microsoft.Web")
                    ? new JsonArray(Usage("sites", Count(prefix, "/sites/"), 10), Usage("serverFarms", Count(prefix, "/serverfarms/"), 10))
                    : new JsonArray(Usage("cores", 0, 10)));
            // Registration takes effect at once. The real service passes through a "Registering"
            // state first.
            if (seg.Length == 4 && Is(seg[3], "register") && r.Method == "POST") RegisteredProviders.Add($"{sub.Id}/{ns}");
            var state = RegisteredProviders.Contains($"{sub.Id}/{ns}") ? "Registered" : "NotRegistered";
            return new JsonObject { ["id"] = $"{prefix}/providers/{ns}", ["namespace"] = ns, ["registrationState"] = state, ["resourceTypes"] = new JsonArray() };
        }

        if (!Is(seg[1], "resourceGroups")) throw new StubException(404, $"No route {r.Path}");
        if (seg.Length == 2) return Value(new JsonArray(Resources.Where(kv => IsGroup(kv.Key, prefix)).Select(kv => (JsonNode)kv.Value.DeepClone()).ToArray()));
        var groupId = $"{prefix}/resourceGroups/{seg[2]}";
        if (seg.Length > 3 && !Resources.ContainsKey(groupId)) throw new StubException(404, $"Resource group '{seg[2]}' could not be found.");
        var id = seg.Length == 3 ? groupId : $"{groupId}/{string.Join('/', seg[3..])}";

        switch (r.Method)
        {
            case "PUT":
                var body = (requestBody.Length > 0 ? JsonNode.Parse(requestBody) : null) as JsonObject ?? new JsonObject();
                if (seg.Length > 4 && Is(seg[4], "Microsoft.Web") && !RegisteredProviders.Contains($"{sub.Id}/Microsoft.Web"))
                    throw new StubException(409, "MissingSubscriptionRegistration: the subscription is not registered to use namespace 'Microsoft.Web'.");
                return Resources[id] = Stored(id, seg, body);
            case "DELETE":
                // A DELETE of a missing resource answers 200 here, where ARM answers 204 No
                // Content.
                if (!Resources.Remove(id)) return null;
                foreach (var child in Resources.Keys.Where(k => k.StartsWith(id + "/", StringComparison.OrdinalIgnoreCase)).ToList()) Resources.Remove(child);
                return null;
            case "POST" when Is(seg[^1], "publishxml") && Resources.TryGetValue(string.Join('/', id.Split('/')[..^1]), out var site):
                return PublishProfile(site);
            case "POST" when Is(seg[^1], "listSecrets") && Resources.TryGetValue(string.Join('/', id.Split('/')[..^1]), out var swa):
                return new JsonObject { ["properties"] = new JsonObject { ["apiKey"] = swa["properties"]!["apiKey"]!.DeepClone() } };
            case "GET" when Resources.TryGetValue(id, out var found):
                return found.DeepClone();
            case "GET" when Resources.ContainsKey(string.Join('/', id.Split('/')[..^1])) || seg.Length == 6:
                return Value(new JsonArray(Resources.Where(kv => kv.Key.StartsWith(id + "/", StringComparison.OrdinalIgnoreCase) && kv.Key.Count(c => c == '/') == id.Count(c => c == '/') + 1)
                    .Select(kv => (JsonNode)kv.Value.DeepClone()).ToArray()));
            default:
                throw new StubException(404, $"The resource '{id}' was not found.");
        }
    }

    /// What ARM keeps of a PUT: the body with id, name, type and the properties that Azure fills in.
    static JsonObject Stored(string id, string[] seg, JsonObject body)
    {
        var name = seg[^1];
        var type = seg.Length == 3 ? "Microsoft.Resources/resourceGroups" : string.Join('/', new[] { seg[4] }.Concat(seg[5..].Where((_, i) => i % 2 == 0)));
        var props = body["properties"] as JsonObject ?? new JsonObject();
        // Every PUT is reported as finished at once. Real long-running creates may first answer
        // Accepted and keep provisioning.
        props["provisioningState"] = "Succeeded";
        if (Is(type, "Microsoft.Web/sites") || Is(type, "Microsoft.Web/sites/slots"))
            props["defaultHostName"] = seg.Length == 9 ? $"{seg[6]}-{name}.azurewebsites.net".ToLowerInvariant() : $"{name}.azurewebsites.net".ToLowerInvariant();
        if (Is(type, "Microsoft.Web/staticSites"))
        {
            props["defaultHostname"] = $"{name}-{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)))[..6]}.azurestaticapps.net".ToLowerInvariant();
            props["apiKey"] = Resources.TryGetValue(id, out var old) ? old["properties"]?["apiKey"]?.DeepClone() : "swa_" + Guid.NewGuid().ToString("N");
        }
        body["id"] = id;
        body["name"] = name;
        body["type"] = type;
        body["properties"] = props;
        return body;
    }

    static string PublishProfile(JsonObject site)
    {
        var host = site["properties"]?["defaultHostName"]?.GetValue<string>() ?? "";
        var scm = host.Replace(".azurewebsites.net", ".scm.azurewebsites.net");
        var user = "$" + site["name"];
        // The password is a hash of the user name, so it is the same on every call and for every
        // run. Real publish profiles carry a generated secret.
        return $"<publishData><publishProfile profileName=\"{site["name"]} - Web Deploy\" publishMethod=\"MSDeploy\" publishUrl=\"{scm}:443\" msdeploySite=\"{site["name"]}\" userName=\"{user}\" userPWD=\"{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(user)))}\" destinationAppUrl=\"https://{host}\" /></publishData>";
    }

    static JsonObject Usage(string name, int current, int limit) =>
        new() { ["name"] = new JsonObject { ["value"] = name, ["localizedValue"] = name }, ["currentValue"] = current, ["limit"] = limit, ["unit"] = "Count" };

    static int Count(string subscriptionPrefix, string kind) =>
        Resources.Keys.Count(k => k.StartsWith(subscriptionPrefix, StringComparison.OrdinalIgnoreCase) && k.Contains("/providers/Microsoft.Web" + kind, StringComparison.OrdinalIgnoreCase) && !k.Contains("/slots/", StringComparison.OrdinalIgnoreCase));

    static bool IsGroup(string id, string subscriptionPrefix) =>
        id.StartsWith(subscriptionPrefix + "/resourceGroups/", StringComparison.OrdinalIgnoreCase) && id.Split('/').Length == 5;

    static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
