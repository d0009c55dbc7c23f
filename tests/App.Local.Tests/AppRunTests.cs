/*
 * Drives App.Local's AppRunManager end to end against the sample project. Each run test opens a
 * RunAndStreamStatusAsync stream and reads newline-delimited status objects until one matches. It
 * then probes the backend and frontend over HTTP, and disposing the stream turns the app off. Root
 * is read first so that samples/setup.sh restores the project when its launch settings file is
 * gone, and the build-error tests restore Program.cs in a finally block. The side-effect test
 * pushes jobs straight onto SideEffectJobQueue.Instance and waits on a completion source carried
 * by the last job to learn that the ones before it have run.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using App.Local.Logic;
using App.Local.Utilities;
using App.ServiceInvoker;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.BuildAndRun;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace App.Local.Tests;

/// <summary>Running the sample project from App.Local: AppRunManager's run and status, and the side-effect jobs.</summary>
[Collection("App")]
public class AppRunTests(AppFixture app)
{
    /// <summary>
    /// Shared client for the local backend and the Vite dev server. The callback returns true for
    /// every certificate, so the development https certificate needs no trust setup. The 20-second
    /// timeout bounds each probe.
    /// </summary>
    private static readonly HttpClient Insecure = new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true }) { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>The sample project, put in place by samples/setup.sh when it is not there (another test may have reset it).</summary>
    private string Root
    {
        get
        {
            var root = Path.Combine(app.Home, "RideProjects", AppFixture.ProjectName);
            // The launch settings file serves as the marker: when it is missing, the project was
            // reset or removed, so setup.sh rebuilds it with the fixture's GiteaRoot as its
            // argument.
            if (!File.Exists(Path.Combine(root, "Services", "App.Api", "Properties", "launchSettings.json")))
            {
                using var setup = System.Diagnostics.Process.Start("bash", [Path.Combine(AppFixture.RepoRoot, "samples", "setup.sh"), app.GiteaRoot])!;
                setup.WaitForExit();
                // A nonzero exit fails the calling test here, rather than later when files turn
                // out to be missing.
                Assert.Equal(0, setup.ExitCode);
            }
            return root;
        }
    }

    [Fact]
    public async Task RunAndStreamStatus_BackendAnswersFrontendStarts_ThenStatusIsReadAndTheAppTurnedOff()
    {
        string backendUrl;
        // Read only for its side effect of putting the sample project in place.
        _ = Root;
        // The using block ends before the off checks, so by then DisposeAsync has turned the app
        // off and drained the stream.
        await using (var run = await StatusStream.Start(app, AppFixture.ProjectName))
        {
            var healthy = await run.Until(s => s.Overall == AppOverallState.Healthy);
            Assert.Equal(SubsystemState.Running, healthy.Backend.State);
            Assert.Equal(SubsystemState.Running, healthy.Frontend.State);
            Assert.Contains(healthy.BackendLogTail, l => l.Contains("Now listening on:"));
            backendUrl = healthy.BackendUrl!;
            Assert.Equal($"https://localhost:{healthy.BackendPort}", backendUrl);
            // Only that the request does not throw is checked, so any status code is accepted; the
            // frontend, by contrast, must answer 200.
            await Insecure.GetAsync(backendUrl);
            Assert.Equal(HttpStatusCode.OK, (await Insecure.GetAsync(healthy.FrontendUrl)).StatusCode);

            var status = await app.Invoke<AppRunStatusDto>("AppRunManager", "GetStatusAsync", new GetAppRunStatusRequestDto { ProjectName = AppFixture.ProjectName });
            Assert.True(status.IsOn);
            Assert.Equal(AppOverallState.Healthy, status.Overall);
        }

        // GetLatestStatusAsync takes no project name, unlike GetStatusAsync, and must report Off
        // once the stream has been disposed.
        var off = await app.Invoke<AppRunStatusDto>("AppRunManager", "GetLatestStatusAsync");
        Assert.False(off.IsOn);
        Assert.Equal(AppOverallState.Off, off.Overall);
        // A refused connection shows the backend process was stopped, not merely marked off.
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => Insecure.GetAsync(backendUrl));
    }

    [Fact]
    public async Task RunAndStreamStatus_ABackendBuildErrorIsAProblemInTheStatus()
    {
        var program = Path.Combine(Root, "Services", "App.Api", "Program.cs");
        var source = File.ReadAllText(program);
        var line = Array.FindIndex(source.Split('\n'), l => l.StartsWith("var app = builder.Build();")) + 1;
        // Assigning a string to an int is compile error CS0029, which the problem's Code must
        // carry.
        File.WriteAllText(program, source.Replace("var app = builder.Build();", "var app = builder.Build(); int broken = \"text\";"));
        try
        {
            await using var run = await StatusStream.Start(app, AppFixture.ProjectName);
            var status = await run.Until(s => s.Problems.Any(p => p.Kind == ProblemKind.BuildError));

            var problem = status.Problems.First(p => p.Kind == ProblemKind.BuildError);
            Assert.Equal(ProblemTarget.Backend, problem.Target);
            Assert.Equal("CS0029", problem.Code);
            Assert.Equal((program, line), (problem.File, problem.Line));
            Assert.Equal(AppOverallState.Error, status.Overall);
            Assert.Equal("open-errors", status.NextStep?.Action);
        }
        finally
        {
            // Puts the original text back even when an assertion failed, so later tests build the
            // untouched project.
            File.WriteAllText(program, source);
        }
    }

    [Fact]
    public async Task RunAndStreamStatus_AnErrorAddedWhileRunningIsAProblemAtItsFile_UntilAHotReloadClearsIt()
    {
        var program = Path.Combine(Root, "Services", "App.Api", "Program.cs");
        var source = File.ReadAllText(program);
        try
        {
            await using var run = await StatusStream.Start(app, AppFixture.ProjectName);
            // Waiting for Healthy first means the edit lands on a running app, so the error is
            // reported while running rather than by the first build.
            await run.Until(s => s.Overall == AppOverallState.Healthy);
            File.WriteAllText(program, source.Replace("var app = builder.Build();", "var app = builder.Build(); int broken = \"text\";"));
            var broken = await run.Until(s => s.Problems.Any(p => p.Kind == ProblemKind.BuildError));
            // Restoring the file while the stream is still open lets the same run report the
            // problem as cleared.
            File.WriteAllText(program, source);
            var cleared = await run.Until(s => s.Problems.Count == 0);

            Assert.Equal(program, broken.Problems.First(p => p.Kind == ProblemKind.BuildError).File);
            // A restart count of 0 shows the backend recovered without being restarted.
            Assert.Equal((AppOverallState.Healthy, 0), (cleared.Overall, cleared.Backend.RestartCount));
        }
        finally
        {
            File.WriteAllText(program, source);
        }
    }

    [Fact]
    public async Task StartFrontendNpmInstallInBackground_InstallsTheFrontendPackages()
    {
        var modules = Path.Combine(Root, "react-app", "node_modules");
        // Removing node_modules forces a real install, so the file checks below cannot pass on
        // leftovers.
        if (Directory.Exists(modules)) Directory.Delete(modules, recursive: true);

        // The call only starts the install, so Success reports the start and the files are polled
        // for afterwards.
        var result = await app.Invoke<OperationResultDto>("AppRunManager", "StartFrontendNpmInstallInBackgroundAsync", new ProjectNameIdDto { ProjectName = AppFixture.ProjectName });

        Assert.True(result.Success);
        // The hidden lockfile inside node_modules is the completion marker, polled for up to
        // Eventually's limit.
        await Eventually(() => File.Exists(Path.Combine(modules, ".package-lock.json")));
        Assert.True(File.Exists(Path.Combine(modules, "vite", "package.json")));
    }

    [Fact]
    public async Task SideEffectJobs_RunWhenQueued_AndShutdownEndsWhatTheyStarted()
    {
        _ = app.Factory.Services; // App.Local is up, with its job worker
        _ = Root;
        // The backend's https profile needs the development certificate (the app run above makes it too).
        System.Diagnostics.Process.Start(Path.Combine(app.Home, "Tools", "dotnet", "dotnet"), "dev-certs https")!.WaitForExit();
        // The first install runs before the two restarts. The trailing install carries the
        // completion source, so its result arrives once the jobs before it have run.
        var install = await Queue(SideEffectJobType.InstallFrontendDependencies, SideEffectJobType.RestartBackend, SideEffectJobType.RestartFrontend, SideEffectJobType.InstallFrontendDependencies);
        Assert.True(install.Succeeded);

        // The backend URL is read from the frontend's .env line and sliced after the
        // "VITE_API_URL=" prefix. Single fails if that key is missing or repeated.
        var backendUrl = File.ReadAllLines(Path.Combine(Root, "react-app", ".env")).Single(l => l.StartsWith("VITE_API_URL="))["VITE_API_URL=".Length..];
        await Insecure.GetAsync(backendUrl);
        Assert.NotNull(await FrontendDevServer());

        // Cleanup must stop both processes: the backend refuses connections and no Vite port from
        // 5173 to 5179 answers.
        await Queue(SideEffectJobType.ProcessCleanupForProject, SideEffectJobType.InstallFrontendDependencies);
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => Insecure.GetAsync(backendUrl));
        Assert.Null(await FrontendDevServer());

        await Queue(SideEffectJobType.RestartBackend, SideEffectJobType.InstallFrontendDependencies);
        await Insecure.GetAsync(backendUrl);
        // Stopping the hosted ProcessCleanupService, as the host would on shutdown, must end the
        // backend that the last restart job started.
        await app.Factory.Services.GetServices<IHostedService>().OfType<ProcessCleanupService>().Single().StopAsync(CancellationToken.None);
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => Insecure.GetAsync(backendUrl));
    }

    [Fact]
    public async Task Status_AProjectWithoutABackendIsASetupProblem_ASecondRunIsRefused_AndAProjectNameIsNeeded()
    {
        _ = Root;
        await using (var run = await StatusStream.Start(app, "NoSuchProject"))
        {
            // With no such project the backend fails setup. Waiting for the frontend to reach
            // Stopped lets it settle as well before the single problem is checked.
            var status = await run.Until(s => s.Problems.Count > 0 && s.Frontend.State == SubsystemState.Stopped);
            var problem = Assert.Single(status.Problems);
            Assert.Equal((ProblemKind.SetupRequired, ProblemTarget.Backend), (problem.Kind, problem.Target));
            Assert.Contains("Backend directory not found", problem.Message);
            // IsOn stays true even though the run errored, because the stream is still open until
            // disposal.
            Assert.Equal((true, AppOverallState.Error, SubsystemState.Error), (status.IsOn, status.Overall, status.Backend.State));

            // Posted while the first stream is still open, so the manager refuses a second run;
            // the refusal surfaces as a 500.
            var second = await app.Post("AppRunManager", "RunAndStreamStatusAsync", new StartAppRunRequestDto { ProjectName = "NoSuchProject" }, route: "/api/stream");
            Assert.Equal(HttpStatusCode.InternalServerError, second.StatusCode);
        }

        // GetStatusAsync without a ProjectName also ends in a 500.
        var unnamed = await app.Post("AppRunManager", "GetStatusAsync", new GetAppRunStatusRequestDto());
        Assert.Equal(HttpStatusCode.InternalServerError, unnamed.StatusCode);
        Assert.Equal(AppOverallState.Off, (await app.Invoke<AppRunStatusDto>("AppRunManager", "GetLatestStatusAsync")).Overall);
        // The run that streamed to its end is logged to the cloud's insights, as an invoked call is.
        await Eventually(() => JsonNode.Parse(app.Stub.GetStringAsync("/stub/insights").Result)!.AsArray()
            .Any(e => e!["Request"]!["MethodName"]!.GetValue<string>() == "RunAndStreamStatusAsync" && e["Request"]!["Succeeded"]!.GetValue<bool>()));
    }

    /// <summary>Queues the jobs; the last is an install whose result tells that the ones before it have run.</summary>
    private static Task<BuildResultDto> Queue(params SideEffectJobType[] jobs)
    {
        // RunContinuationsAsynchronously keeps the awaiting test off the job worker's thread when
        // the worker completes the source.
        var done = new TaskCompletionSource<BuildResultDto>(TaskCreationOptions.RunContinuationsAsynchronously);
        // jobs[..^1] is every job but the last, queued without a completion source; with a single
        // job it is empty.
        foreach (var job in jobs[..^1]) SideEffectJobQueue.Instance.Enqueue(new SideEffectJob(job, AppFixture.ProjectName));
        SideEffectJobQueue.Instance.Enqueue(new SideEffectJob(jobs[^1], AppFixture.ProjectName, done));
        // WaitAsync throws a TimeoutException after five minutes; the queued jobs themselves are
        // not cancelled.
        return done.Task.WaitAsync(TimeSpan.FromMinutes(5));
    }

    /// <summary>The port of a Vite dev server that answers (Vite starts at 5173 and takes the next free one).</summary>
    private static async Task<int?> FrontendDevServer()
    {
        // Ports 5173 through 5179 are tried, seven in all. The first whose /@vite/client answers
        // with a non-empty body is returned.
        for (var port = 5173; port < 5180; port++)
        {
            try
            {
                if ((await Insecure.GetStringAsync($"http://localhost:{port}/@vite/client")).Length > 0) return port;
            }
            catch (HttpRequestException)
            {
            }
        }
        return null;
    }

    private static async Task Eventually(Func<bool> condition)
    {
        // Polls every 500 ms for at most 600 tries, about five minutes. The final assert checks
        // once more, so a condition met on the last wait still passes.
        for (var i = 0; i < 600 && !condition(); i++) await Task.Delay(500);
        Assert.True(condition());
    }

    /// <summary>RunAndStreamStatusAsync read as it streams; disposing turns the app off and reads the stream to its end.</summary>
    private sealed class StatusStream(AppFixture app, HttpResponseMessage response, StreamReader reader) : IAsyncDisposable
    {
        public static async Task<StatusStream> Start(AppFixture app, string projectName)
        {
            var client = app.Factory.CreateClient();
            // The response stays open for the whole run, so the client timeout is disabled; Until
            // applies its own limit per wait.
            client.Timeout = Timeout.InfiniteTimeSpan;
            // The body is the service-invoker envelope of manager, method and a one-element
            // parameter array, serialized with the endpoint's own JSON options.
            var request = new HttpRequestMessage(HttpMethod.Post, "/api/stream")
            {
                Content = JsonContent.Create(new { ManagerName = "AppRunManager", MethodName = "RunAndStreamStatusAsync", Parameters = new[] { new StartAppRunRequestDto { ProjectName = projectName } } }, options: ServiceInvokerEndpoints.Json)
            };
            request.Headers.Authorization = new("Bearer", AppFixture.Token());
            // ResponseHeadersRead returns once the headers arrive, so status lines can be read as
            // the server writes them.
            var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            // A refused start fails the test, with the server's response body as the message.
            if (!response.IsSuccessStatusCode) Assert.Fail(await response.Content.ReadAsStringAsync());
            return new StatusStream(app, response, new StreamReader(await response.Content.ReadAsStreamAsync()));
        }

        public async Task<AppRunStatusDto> Until(Func<AppRunStatusDto, bool> condition)
        {
            // Each Until call gets its own five-minute budget; cancelling the token throws out of
            // ReadLineAsync.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            AppRunStatusDto? last = null;
            // Each line is one JSON status. Statuses before the match are consumed and dropped, so
            // a later Until sees only what follows.
            while (await reader.ReadLineAsync(timeout.Token) is { } line)
            {
                last = JsonSerializer.Deserialize<AppRunStatusDto>(line, ServiceInvokerEndpoints.Json)!;
                if (condition(last)) return last;
            }
            // If the stream ends without a match, the test fails with the last status seen, or
            // null if none arrived.
            throw new InvalidOperationException("The status stream ended; last status: " + JsonSerializer.Serialize(last));
        }

        public async ValueTask DisposeAsync()
        {
            // Turning the app off ends the server's stream. Reading to the end waits for that, so
            // the next test does not start while this run is still shutting down.
            await app.Invoke<object>("AppRunManager", "TurnOffAsync");
            while (await reader.ReadLineAsync() is not null) { }
            response.Dispose();
        }
    }
}
