using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Contracts.Dto;
using App.ServiceInvoker;
using Microsoft.AspNetCore.Mvc.Testing;

namespace App.Local.Tests;

[CollectionDefinition("App")]
public class AppCollection : ICollectionFixture<AppFixture>;

/// <summary>
/// App.Local as Program.cs builds it, with the cloud stand-in (stubs/CloudApi) started beside it on a free port,
/// and a home folder of its own (projects go to ~/RideProjects).
/// </summary>
public sealed class AppFixture : IDisposable
{
    public const string UserId = "7c88f9f2-e145-46f0-b7c5-999bfd6c4858";
    public const string ProjectName = "SampleProject";

    public static readonly string RepoRoot = FindRepoRoot();
    public string Home { get; } = Directory.CreateTempSubdirectory("ride-test-home-").FullName;
    public string GiteaRoot => Path.Combine(Home, "gitea");
    public string StubUrl { get; }
    public WebApplicationFactory<Program> Factory { get; }
    public HttpClient Stub { get; }
    private readonly Process _stub;

    public AppFixture()
    {
        // Read before HOME is replaced, so it still names the real profile's Tools folder; the
        // symlink then makes it visible under the test home.
        var realTools = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Tools");
        Environment.SetEnvironmentVariable("HOME", Home);
        if (Directory.Exists(realTools)) Directory.CreateSymbolicLink(Path.Combine(Home, "Tools"), realTools);

        StubUrl = $"http://127.0.0.1:{FreePort()}";
        var stubDir = Path.Combine(RepoRoot, "stubs", "CloudApi");
        var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(stubDir, "bin", "Debug", "net10.0", "CloudApi.dll")}\" --urls {StubUrl}")
        {
            WorkingDirectory = stubDir, RedirectStandardOutput = true, RedirectStandardError = true
        };
        psi.Environment["CLOUDAPI_GITEA_ROOT"] = GiteaRoot;
        _stub = Process.Start(psi)!;
        // The handlers are empty, but reading both redirected streams keeps the child from
        // blocking once a pipe buffer fills.
        _stub.OutputDataReceived += (_, _) => { };
        _stub.ErrorDataReceived += (_, _) => { };
        _stub.BeginOutputReadLine();
        _stub.BeginErrorReadLine();
        Stub = new HttpClient { BaseAddress = new Uri(StubUrl) };
        WaitForStub();

        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
        {
            b.UseSetting("LocalAppConfiguration:CloudApiUrl", StubUrl);
            b.UseSetting("LocalAppConfiguration:GiteaHostUrl", "file://" + GiteaRoot);
            b.UseSetting("LocalAppConfiguration:StarterKitPath", Path.Combine(RepoRoot, "samples", "SampleProject"));
            foreach (var host in new[] { "login.microsoftonline.com", "management.azure.com", "api.supabase.com", "api-v2v3search-0.nuget.org", "registry.npmjs.org" })
                b.UseSetting($"OutsideHosts:{host}", StubUrl);
        });
    }

    /// <summary>A bearer token as the front end sends it, for the seed user.</summary>
    public static string Token(string userId = UserId)
    {
        // Base64url without padding, so the token is header.payload. with an empty signature after
        // the final dot.
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return $"{Part("{\"alg\":\"none\",\"typ\":\"JWT\"}")}.{Part($"{{\"sub\":\"{userId}\",\"email\":\"dev@ride.example\"}}")}.";
    }

    /// <summary>Posts {ManagerName, MethodName, Parameters} as the front end does.</summary>
    public async Task<HttpResponseMessage> Post(string manager, string method, object? parameter = null, bool internalCall = false, string route = "/api/invoke")
    {
        var client = Factory.CreateClient();
        var request = new HttpRequestMessage(HttpMethod.Post, route)
        {
            Content = JsonContent.Create(new { ManagerName = manager, MethodName = method, Parameters = parameter == null ? Array.Empty<object>() : new[] { parameter } }, options: ServiceInvokerEndpoints.Json)
        };
        request.Headers.Authorization = new("Bearer", Token());
        if (internalCall) request.Headers.Add(ServiceInvokerEndpoints.InternalCallHeader, "true");
        return await client.SendAsync(request);
    }

    public async Task<T> Invoke<T>(string manager, string method, object? parameter = null, bool internalCall = false)
    {
        var response = await Post(manager, method, parameter, internalCall);
        var body = await response.Content.ReadAsStringAsync();
        // A failing status fails the test with the status code and the response body in the
        // message.
        Assert.True(response.IsSuccessStatusCode, $"{manager}.{method}: {(int)response.StatusCode} {body}");
        return JsonSerializer.Deserialize<T>(body, ServiceInvokerEndpoints.Json)!;
    }

    /// <summary>Calls a streaming method and reads every item it yields.</summary>
    public async Task<List<T>> Stream<T>(string manager, string method, object? parameter = null)
    {
        var response = await Post(manager, method, parameter, route: "/api/stream");
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{manager}.{method}: {(int)response.StatusCode} {body}");
        // The streamed body is read as newline-delimited JSON: each non-empty line is deserialized
        // as one item.
        return body.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonSerializer.Deserialize<T>(l, ServiceInvokerEndpoints.Json)!).ToList();
    }

    /// <summary>Signs in to Azure as the front end does: opens the sign-in address (at the stand-in) and hands App.Local where it was sent back.</summary>
    public async Task<string> SignInToAzureAsync()
    {
        var url = new Uri((await Invoke<GetAzureAuthUrlResponseDto>("LocalUserManager", "GetAzureAuthUrlAsync")).Url);
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var response = await browser.GetAsync(new Uri(new Uri(StubUrl), url.PathAndQuery));
        return response.Headers.Location!.ToString();
    }

    /// <summary>Calls the cloud stand-in directly, as the front end does for cloud-only methods.</summary>
    public async Task<JsonObject> CloudAsync(string manager, string method, object parameter)
    {
        // Default serializer options keep the anonymous type's property names as written
        // (ManagerName, MethodName, Parameters).
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/invoke") { Content = JsonContent.Create(new { ManagerName = manager, MethodName = method, Parameters = new[] { parameter } }, options: new JsonSerializerOptions()) };
        request.Headers.Authorization = new("Bearer", Token());
        var response = await Stub.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body);
        return JsonNode.Parse(body)!.AsObject();
    }

    private void WaitForStub()
    {
        // Up to 200 tries, 100 ms apart: about 20 seconds plus the time of the connect attempts.
        for (var i = 0; i < 200; i++)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(new Uri(StubUrl).Host, new Uri(StubUrl).Port);
                return;
            }
            catch (SocketException)
            {
                // Stops waiting at once if the child has already died, reporting its exit code.
                if (_stub.HasExited) throw new InvalidOperationException($"the cloud stand-in exited with {_stub.ExitCode}");
                Thread.Sleep(100);
            }
        }
        throw new TimeoutException("the cloud stand-in did not start");
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRepoRoot()
    {
        // Walks up from the test binaries' folder until one holds Ride.slnx.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Ride.slnx"))) dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("Ride.slnx");
    }

    public void Dispose()
    {
        Factory.Dispose();
        try { _stub.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _stub.Dispose();
    }
}
