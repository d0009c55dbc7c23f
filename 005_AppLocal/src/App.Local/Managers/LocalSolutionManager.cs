/*
 * Each run method streams log entries. Work that reports through callbacks fills a concurrent
 * queue, which the method drains after each await and yields. A run stops the previous process of
 * its kind, starts a new one, and waits for a ready line, an error line or a timeout. The process
 * is kept only when it became ready. The Stop methods and CleanupProcesses take the kept processes
 * out under one shared lock and end them.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using App.Local.Engines;
using App.Local.Utilities;
using App.Local.Utilities.Helpers;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic.BuildRun;
using Contracts.Dto;

namespace App.Local.Managers;

/// <summary>
/// Builds and runs a project's backend (dotnet run) and frontend (npm run dev) through SolutionEngine, for the
/// side-effect jobs; keeps the processes it started so that a restart or a cleanup can end them.
/// </summary>
public class LocalSolutionManager
{
    /// <summary>
    /// The backend gets twice the frontend's wait, since it is measured from process start, after
    /// the build has already finished.
    /// </summary>
    private const int BackendReadyTimeoutMs = 120_000;
    private const int FrontendReadyTimeoutMs = 60_000;

    private readonly SolutionEngine _solutionEngine;
    private readonly object _lock = new();
    /// <summary>
    /// These hold only processes that reported ready; they are set and cleared only under _lock.
    /// </summary>
    private Process? _backendProcess;
    private Process? _frontendProcess;

    public LocalSolutionManager(SolutionEngine solutionEngine)
    {
        _solutionEngine = solutionEngine;
    }

    /// <summary>Builds the backend, ends the one this manager runs, starts it on a free port and ends once it listens.</summary>
    public async IAsyncEnumerable<LogEntryDto> RunBackendBuildAndRunAsync(BuildRunRequestDto request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Callbacks from the engine and from process output may fire on other threads, so the
        // queue is concurrent; the iterator alone drains it.
        var logs = new ConcurrentQueue<LogEntryDto>();
        var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);

        // Build output is queued during the build and yielded only once the build has finished.
        var build = await _solutionEngine.BuildDotNetApp(request, logs.Enqueue);
        while (logs.TryDequeue(out var entry)) yield return entry;
        if (!build.Succeeded)
        {
            yield return Log("Error", $"Backend build failed with {build.Errors.Count} error(s); not started.");
            yield break;
        }

        // The tracked backend is ended before a port is picked and the new one is started, so at
        // most one backend is tracked.
        StopBackend();
        var port = _solutionEngine.FindFreePort();
        // The launch settings and the frontend's env file are both written with the same port
        // before the process is started.
        _solutionEngine.PatchBackendLaunchSettings(projectRoot, port);
        _solutionEngine.PatchFrontendEnvPreserveVars(projectRoot, port);
        var psi = _solutionEngine.GetBackendRunProcessStartInfo(projectRoot, logs.Enqueue);

        // Readiness is a "Now listening on:" line. An "Unhandled exception" or ": error " line
        // counts as an error, and so does two minutes without either.
        var (ready, process) = await StartAndWaitAsync(psi, logs,
            line => line.Contains("Now listening on:", StringComparison.OrdinalIgnoreCase),
            line => line.Contains("Unhandled exception", StringComparison.OrdinalIgnoreCase) || line.Contains(": error ", StringComparison.OrdinalIgnoreCase),
            BackendReadyTimeoutMs);
        while (logs.TryDequeue(out var entry)) yield return entry;

        if (ready)
        {
            lock (_lock) _backendProcess = process;
            yield return Log("Info", $"Backend running on port {port} (pid {process.Id}).");
        }
        else
        {
            // A process that is not ready is killed with its child processes and never stored, so
            // the Stop methods cannot reach it.
            ProcessUtilities.KillProcessTree(process);
            yield return Log("Error", "Backend did not start.");
        }
    }

    /// <summary>Starts the frontend's dev server (npm run dev in react-app) and ends once it is ready.</summary>
    public async IAsyncEnumerable<LogEntryDto> RunFrontendBuildAndRunAsync(BuildRunRequestDto request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var logs = new ConcurrentQueue<LogEntryDto>();
        var reactDir = Path.Combine(ProjectPathHelper.GetProjectRoot(request.ProjectName), "react-app");

        // Unlike the backend, the frontend is not built first; only the previous dev server is
        // ended.
        StopFrontend();
        var psi = _solutionEngine.GetFrontendRunProcessStartInfo(reactDir);
        var (ready, process) = await StartAndWaitAsync(psi, logs,
            line => line.Contains("Local:", StringComparison.OrdinalIgnoreCase) || line.Contains("ready in", StringComparison.OrdinalIgnoreCase),
            line => line.Contains("npm ERR!", StringComparison.OrdinalIgnoreCase) || line.Contains("Missing script", StringComparison.OrdinalIgnoreCase),
            FrontendReadyTimeoutMs);
        while (logs.TryDequeue(out var entry)) yield return entry;

        if (ready)
        {
            lock (_lock) _frontendProcess = process;
            yield return Log("Info", $"Frontend dev server running (pid {process.Id}).");
        }
        else
        {
            ProcessUtilities.KillProcessTree(process);
            yield return Log("Error", "Frontend dev server did not start.");
        }
    }

    /// <summary>
    /// Errors keeps only Error severity; every other severity, such as a warning, goes to Warnings.
    /// </summary>
    public async Task<BuildResultDto> InstallFrontendDependenciesAsync(BuildRunRequestDto request)
    {
        var result = await _solutionEngine.InstallReactDependencies(ProjectPathHelper.GetProjectRoot(request.ProjectName));
        return new BuildResultDto
        {
            Succeeded = result.Succeeded,
            Errors = result.Errors.Where(e => e.Severity == ErrorSeverity.Error).Select(ToDto).ToList(),
            Warnings = result.Errors.Where(e => e.Severity != ErrorSeverity.Error).Select(ToDto).ToList()
        };
    }

    /// <summary>
    /// The field is swapped to null inside the lock and the kill happens outside it. Of two
    /// concurrent callers, only the first gets the process; the second sees null and does nothing.
    /// </summary>
    public void StopFrontend()
    {
        Process? process;
        lock (_lock)
        {
            process = _frontendProcess;
            _frontendProcess = null;
        }
        Stop(process);
    }

    public void StopBackend()
    {
        Process? process;
        lock (_lock)
        {
            process = _backendProcess;
            _backendProcess = null;
        }
        Stop(process);
    }

    /// <summary>Ends every process this manager started.</summary>
    public void CleanupProcesses()
    {
        StopBackend();
        StopFrontend();
    }

    /// <summary>
    /// A null process is a no-op, so stopping when nothing runs is harmless.
    /// </summary>
    private static void Stop(Process? process)
    {
        if (process is null) return;
        ProcessUtilities.KillProcessTree(process);
        // The wait is bounded at five seconds and any exception is swallowed, so the process is
        // disposed however the wait ends.
        try { process.WaitForExit(5000); } catch { }
        process.Dispose();
    }

    /// <summary>
    /// Returns the process even when it is not ready, so the caller decides whether to keep or kill
    /// it.
    /// </summary>
    private async Task<(bool Ready, Process Process)> StartAndWaitAsync(ProcessStartInfo psi, ConcurrentQueue<LogEntryDto> logs,
        Func<string, bool> readyDetector, Func<string, bool> errorDetector, int timeoutMs)
    {
        var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // This captured flag gates the output handlers. After the monitor returns, the caller
        // drains the queue once and never again, so later lines are not queued.
        var streaming = true;
        process.OutputDataReceived += (_, e) => { if (streaming && e.Data != null) logs.Enqueue(Log("Info", e.Data)); };
        process.ErrorDataReceived += (_, e) => { if (streaming && e.Data != null) logs.Enqueue(Log("Error", e.Data)); };
        process.Start();
        // The monitor is set up before BeginOutputReadLine and BeginErrorReadLine start reading,
        // and its bool result is the ready flag.
        var monitor = _solutionEngine.MonitorProcessForReadyAsync(process, readyDetector, errorDetector, timeoutMs);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        var ready = await monitor;
        streaming = false;
        return (ready, process);
    }

    /// <summary>
    /// Timestamps are UTC and taken when the entry is made; for process output, that is when the
    /// line arrives.
    /// </summary>
    private static LogEntryDto Log(string severity, string message) =>
        new() { Timestamp = DateTime.UtcNow, Severity = severity, Message = message };

    /// <summary>
    /// A null file path or error code becomes an empty string, and the severity is sent as the
    /// enum's name.
    /// </summary>
    private static BuildErrorDto ToDto(BuildError e) => new()
    {
        FilePath = e.FilePath ?? string.Empty,
        Line = e.Line,
        Column = e.Column,
        ErrorCode = e.ErrorCode ?? string.Empty,
        Message = e.Message,
        Severity = e.Severity.ToString()
    };
}
