/*
 * Checks the local invoke endpoint. An internal call to LocalInsightsManager.logInvocation
 * succeeds and its entry reaches the stub's /stub/insights list, and each kind of bad request gets
 * its own status code.
 */
using System.Net;
using System.Text.Json.Nodes;
using Contracts.Dto;

namespace App.Local.Tests;

[Collection("App")]
public class InvokerTests(AppFixture app)
{
    [Fact]
    public async Task LogInvocation_IsReachedByNameAndLoggedToTheCloud()
    {
        var entry = new LogInvocationRequestDto { ManagerName = "CodingManager", MethodName = "ReadFile", Succeeded = true, DurationMs = 12 };

        // The camel-case method name still resolves.
        var result = await app.Invoke<OperationResultDto>("LocalInsightsManager", "logInvocation", entry, internalCall: true);

        Assert.True(result.Success);
        var logged = JsonNode.Parse(await app.Stub.GetStringAsync("/stub/insights"))!.AsArray();
        Assert.Contains(logged, e => e!["Request"]!["ManagerName"]!.GetValue<string>() == "CodingManager" && e["Request"]!["MethodName"]!.GetValue<string>() == "ReadFile");
    }

    [Fact]
    public async Task Invoke_RefusesUnknownNamesInternalCallsAndParametersThatDoNotBind()
    {
        Assert.Equal(HttpStatusCode.NotFound, (await app.Post("NoSuchManager", "Anything")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await app.Post("LocalInsightsManager", "NoSuchMethod")).StatusCode);
        // Without internalCall the known method is refused with 403. A string DurationMs fails
        // binding with 400, and so does a valid body posted to /api/stream.
        Assert.Equal(HttpStatusCode.Forbidden, (await app.Post("LocalInsightsManager", "LogInvocation", new LogInvocationRequestDto())).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Post("LocalInsightsManager", "LogInvocation", new { DurationMs = "soon" }, internalCall: true)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Post("LocalInsightsManager", "LogInvocation", new LogInvocationRequestDto(), internalCall: true, route: "/api/stream")).StatusCode);
    }
}
