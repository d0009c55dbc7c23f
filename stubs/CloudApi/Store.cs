// Stand-in for the product's cloud API, for local runs and tests: the in-memory state (seeded from seed.json) and JSON helpers.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace CloudApi;

public sealed class StubException(int status, string message) : Exception(message)
{
    public int Status => status;
}

public record Caller(Guid UserId, bool Internal);

public delegate JsonNode? Handler(JsonObject payload, Caller caller);

public static class Store
{
    public static readonly object Gate = new();
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = null, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, Converters = { new JsonStringEnumConverter() },
    };
    public static JsonObject Root = new();

    public static JsonArray Users => Root.A("Users");
    public static JsonArray Workspaces => Root.A("Workspaces");
    public static JsonArray Projects => Root.A("Projects");
    public static JsonArray Tasks => Root.A("Tasks");
    public static JsonArray Threads => Root.A("Threads");
    public static JsonArray Insights => Root.A("Insights");

    public static void Load(string path) =>
        Root = JsonNode.Parse(File.ReadAllText(path), documentOptions: new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject
               ?? throw new InvalidDataException($"{path} must hold a JSON object");

    public static JsonObject? FindOrNull(JsonArray list, Guid id) => list.OfType<JsonObject>().FirstOrDefault(o => Gid(o["Id"]) == id);
    public static JsonObject Find(JsonArray list, Guid id, string what) => FindOrNull(list, id) ?? throw new StubException(404, $"{what} {id} not found");
    public static JsonObject Project(Guid id) => Find(Projects, id, "Project");
    public static JsonObject TaskById(Guid id) => Find(Tasks, id, "Task");
    public static IEnumerable<JsonObject> Of(JsonArray list, Guid projectId) => list.OfType<JsonObject>().Where(o => Gid(o["ProjectId"]) == projectId);

    public static Guid? Gid(JsonNode? n) =>
        n is JsonValue v && (v.TryGetValue<Guid>(out var g) || (v.TryGetValue<string>(out var s) && Guid.TryParse(s, out g))) ? g : null;

    // Payload readers (a missing or malformed required value is a 400).
    public static Guid G(this JsonObject o, string name) => Gid(o[name]) ?? throw new StubException(400, $"{name} must be a Guid");
    public static string? S(this JsonObject o, string name) => o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    public static string Txt(this JsonObject o, string name) => o.S(name) ?? "";
    public static string Req(this JsonObject o, string name) => o.S(name) is { Length: > 0 } s ? s : throw new StubException(400, $"{name} is required");
    public static bool B(this JsonObject o, string name) => o[name] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    public static int I(this JsonObject o, string name) => o[name] is JsonValue v && v.TryGetValue<int>(out var i) ? i : throw new StubException(400, $"{name} must be a number");

    public static JsonArray A(this JsonObject o, string name)
    {
        if (o[name] is not JsonArray a) o[name] = a = new JsonArray();
        return a;
    }

    public static JsonObject Without(this JsonObject o, params string[] keys)
    {
        var copy = (JsonObject)o.DeepClone();
        foreach (var k in keys) copy.Remove(k);
        return copy;
    }

    public static JsonObject Pick(this JsonObject o, params string[] keys)
    {
        var copy = new JsonObject();
        foreach (var k in keys) if (o.ContainsKey(k)) copy[k] = o[k]?.DeepClone();
        return copy;
    }

    public static void RemoveWhere(this JsonArray list, Func<JsonObject, bool> match)
    {
        foreach (var o in list.OfType<JsonObject>().Where(match).ToList()) list.Remove(o);
    }

    public static JsonObject Ok(string message) => new() { ["Success"] = true, ["Message"] = message };
    public static JsonObject Fail(string message) => new() { ["Success"] = false, ["Message"] = message };
}
