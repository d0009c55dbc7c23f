// Stand-in for the NuGet package Azure.ResourceManager.AppService (not served here): the one place where its resources send
// their requests, through the ArmClient's pipeline (auth, retry, transport), to the Microsoft.Web routes of ARM.
using System.Text.Json;
using System.Text.Json.Nodes;
using Azure.Core;
using Azure.Core.Pipeline;

namespace Azure.ResourceManager.AppService;

internal static class ArmRest
{
    public const string ApiVersion = "2024-04-01";

    public static async Task<Response> SendAsync(HttpPipeline pipeline, Uri endpoint, RequestMethod method, string path, JsonNode? body, CancellationToken cancellationToken)
    {
        var message = pipeline.CreateMessage();
        message.Request.Method = method;
        message.Request.Uri.Reset(endpoint);
        message.Request.Uri.AppendPath(path, false);
        message.Request.Uri.AppendQuery("api-version", ApiVersion, true);
        message.Request.Headers.Add("Accept", "application/json");
        if (body != null)
        {
            message.Request.Headers.Add("Content-Type", "application/json");
            message.Request.Content = RequestContent.Create(BinaryData.FromString(body.ToJsonString()));
        }
        await pipeline.SendAsync(message, cancellationToken).ConfigureAwait(false);
        if (message.Response.Status >= 400)
        {
            throw new RequestFailedException(message.Response);
        }
        return message.Response;
    }

    public static JsonElement Json(Response response) => JsonDocument.Parse(response.Content).RootElement.Clone();

    public static string? Str(this JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public static JsonElement Obj(this JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;
}

/// <summary>A long-running operation that ARM answered as done in its first response.</summary>
internal sealed class CompletedArmOperation<T>(T value, Response response) : ArmOperation<T>
{
    public override string Id => response.ClientRequestId;
    public override T Value => value;
    public override bool HasValue => true;
    public override bool HasCompleted => true;
    public override Response GetRawResponse() => response;
    /// <summary>
    /// Sends no request. The library's operations fetch the status from ARM while an operation
    /// runs, but this one always answers its first response.
    /// </summary>
    public override Response UpdateStatus(CancellationToken cancellationToken = default) => response;
    public override ValueTask<Response> UpdateStatusAsync(CancellationToken cancellationToken = default) => new(response);
    /// <summary>
    /// Returns at once. The library's operations poll ARM until the work finishes, while this value
    /// is whatever the first response held.
    /// </summary>
    public override Response<T> WaitForCompletion(CancellationToken cancellationToken = default) => Response.FromValue(value, response);
    public override ValueTask<Response<T>> WaitForCompletionAsync(CancellationToken cancellationToken = default) => new(Response.FromValue(value, response));
}

internal sealed class CompletedArmOperation(Response response) : ArmOperation
{
    public override string Id => response.ClientRequestId;
    public override bool HasCompleted => true;
    public override Response GetRawResponse() => response;
    public override Response UpdateStatus(CancellationToken cancellationToken = default) => response;
    public override ValueTask<Response> UpdateStatusAsync(CancellationToken cancellationToken = default) => new(response);
    public override Response WaitForCompletionResponse(CancellationToken cancellationToken = default) => response;
    public override ValueTask<Response> WaitForCompletionResponseAsync(CancellationToken cancellationToken = default) => new(response);
}
