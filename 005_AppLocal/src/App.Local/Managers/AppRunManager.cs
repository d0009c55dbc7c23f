/*
 * Runs a project's backend and frontend development processes locally and folds their event
 * streams into one status snapshot that callers can stream or poll. RunAndStreamStatusAsync
 * fetches optional cloud secrets and the project flavor, resets all per-run state under _lock,
 * then starts one background loop per subsystem. The frontend loop waits for a port and a base URL
 * that the backend loop publishes through two TaskCompletionSources. Most state changes go through
 * Set/Add helpers that replace a record or edit the problem list under _lock and enqueue a full
 * snapshot; the streaming method drains that queue every 50 ms and emits only snapshots whose
 * content changed. TurnOffAsync cancels the shared token, waits for both loops, kills the Electron
 * process tree and checks the tracked process IDs, while a per-folder npm install can run ahead of
 * a run and is awaited by the frontend loop.
 */
using App.ServiceInvoker;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Dto;
using Contracts.Dto.BuildAndRun;
using Contracts.Dto.Tasks;
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities;
using App.Local.Utilities.Helpers;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;

using System.Collections.Concurrent;
using System.Diagnostics;

namespace App.Local.Managers;



/// <summary>
/// Holds at most one run at a time: _isOn is checked and set under _lock when a run starts, and
/// every per-run field below is reset at that point, so one instance carries state from one run
/// into the next only until the next start.
/// </summary>
public class AppRunManager : IManagerService, IAsyncDisposable
{
    private readonly SourceControlEngine _sourceControlEngine;

    private readonly CloudServiceAccessor _cloudServiceAccessor;
    /// <summary>
    /// Keyed by the full path of a project's react-app folder, compared case-insensitively, so
    /// requests that spell the same folder differently share one install task; each entry is
    /// removed when its task finishes.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task> _frontendInstallTasksByDir = new(StringComparer.OrdinalIgnoreCase);
    private readonly LocalizerFactory _localizerFactory;

    public AppRunManager(SourceControlEngine sourceControlEngine,
                         CloudServiceAccessor cloudServiceAccessor,
                         LocalizerFactory localizerFactory)
    {
        _sourceControlEngine = sourceControlEngine;
        _cloudServiceAccessor = cloudServiceAccessor;
        _localizerFactory = localizerFactory;
    }

    // ===== Lifecycle =====
    private volatile bool _isOn = false;

    /// <summary>
    /// Created per run and handed to both loops; cancelling it ends their event streams.
    /// TurnOffAsync takes it and sets this field to null.
    /// </summary>
    private CancellationTokenSource? _masterCts;

    /// <summary>
    /// Together with _frontendTask, this decides when the status stream ends: the stream stops once
    /// _isOn is false and both tasks are complete or null.
    /// </summary>
    private Task? _backendTask;

    /// <summary>
    /// Set in the same locked block as _backendTask and cleared by TurnOffAsync.
    /// </summary>
    private Task? _frontendTask;

    /// <summary>
    /// A value of 0 means the backend failed before choosing a port; FrontendLoopAsync skips
    /// launching when it receives a value of 0 or less. RunContinuationsAsynchronously keeps the
    /// frontend loop's continuation off the backend loop's thread.
    /// </summary>
    private TaskCompletionSource<int>? _backendPortTcs; // set once port is known (or error)
    /// <summary>
    /// Completed with the normalized listening URL on the first ApplicationStartedEvent;
    /// WaitForBackendBaseUrlAsync waits up to 45 seconds for it before falling back to a URL built
    /// from the port.
    /// </summary>
    private TaskCompletionSource<string>? _backendBaseUrlTcs;


    // snapshots
    private SubsystemStatus _be = new(SubsystemState.Idle);

    /// <summary>
    /// Both subsystem records are immutable and replaced with `with` expressions under _lock;
    /// ToAggregateDto reads them to build each snapshot.
    /// </summary>
    private SubsystemStatus _fe = new(SubsystemState.Idle);

    // Server-held problems/logs
    private readonly object _lock = new();

    /// <summary>
    /// Problems added by the most recent TypeScript diagnostics batch, kept so the next batch can
    /// remove exactly those entries from _problems before adding its own.
    /// </summary>
    private readonly List<ProblemDto> _lastFrontendTypeScriptProblems = new();

    /// <summary>
    /// Capped at LogTailLimit lines by PushLogLine; each snapshot receives a copy of this list.
    /// </summary>
    private readonly List<string> _backendLogTail = [];

    /// <summary>
    /// Frontend counterpart of _backendLogTail, capped the same way.
    /// </summary>
    private readonly List<string> _frontendLogTail = [];

    /// <summary>
    /// Deduplicated by AddProblem; while a run is on, any entry makes ComputeOverall report Error.
    /// </summary>
    private readonly List<ProblemDto> _problems = [];

    /// <summary>
    /// Set from PortSelectedEvent and copied into _be.Port by SetBackendStarting, SetBackendRunning
    /// and SetBackendNote.
    /// </summary>
    private int _backendPort = 0;

    /// <summary>
    /// Normalized listening URL of the backend; the frontend loop treats a non-blank value as
    /// confirmation that the backend is ready.
    /// </summary>
    private string? _backendUrl;

    /// <summary>
    /// Stays null for desktop Electron projects, so snapshots carry no preview URL and the
    /// checklist omits the frontend line.
    /// </summary>
    private string? _frontendUrl;

    /// <summary>
    /// Copied from the project flavor at run start; decides whether FrontendStartedEvent launches
    /// an Electron window.
    /// </summary>
    private bool _isDesktopElectronProject = false;

    /// <summary>
    /// Until this becomes true, FrontendStartedEvent leaves the frontend in Starting instead of
    /// Running.
    /// </summary>
    private bool _hasReceivedTypeScriptDiagnosticsSnapshot = false;

    /// <summary>
    /// Rebuilt by RecomputeNextStep whenever problems change; null when no rule matches.
    /// </summary>
    private NextStepDto? _nextStep;

    /// <summary>
    /// With 200 lines, appending a 201st line drops the oldest one.
    /// </summary>
    private const int LogTailLimit = 200;

    /// <summary>
    /// Codes attached to setup problems; RecomputeNextStep matches them case-insensitively to
    /// choose a concrete action.
    /// </summary>
    private const string SetupCodeDevCert = "dev-cert";

    private const string SetupCodeNpmInstall = "npm-install";

    /// <summary>
    /// Each item is a complete snapshot; the stream drains the whole queue per tick and keeps only
    /// the newest item.
    /// </summary>
    private readonly ConcurrentQueue<AppRunStatusDto> _updates = new();

    private string? _lastProjectRoot;

    /// <summary>
    /// Fire-and-forget entry point: it returns a successful result when the name is blank, when the
    /// install is queued and when resolving the path throws, so the outcome of the install is not
    /// reported through this result.
    /// </summary>
    [RequireAuthenticated]
    public Task<OperationResultDto> StartFrontendNpmInstallInBackgroundAsync(ProjectNameIdDto dto)
    {
        try
        {
            if (dto is null || string.IsNullOrWhiteSpace(dto.ProjectName))
            {
                return Task.FromResult(new OperationResultDto
                {
                    Success = true,
                    Message = string.Empty
                });
            }

            // The install runs in the react-app folder under this root; FrontendLoopAsync later
            // waits on the same folder key.
            var projectRoot = ProjectPathHelper.GetProjectRoot(dto.ProjectName);
            StartInstallInBackground(projectRoot);

            return Task.FromResult(new OperationResultDto
            {
                Success = true,
                Message = string.Empty
            });
        }
        catch
        {
            return Task.FromResult(new OperationResultDto
            {
                Success = true,
                Message = string.Empty
            });
        }
    }

    /// <summary>
    /// A call for a folder that already has an entry reuses the running task instead of starting a
    /// second install; blank roots and blank keys do nothing.
    /// </summary>
    private void StartInstallInBackground(string? projectRootPath)
    {
        if (string.IsNullOrWhiteSpace(projectRootPath)) return;

        var reactDir = Path.Combine(projectRootPath, "react-app");
        // Turning the folder into a full path lets differently written paths to the same folder
        // map to one dictionary entry.
        var key = NormalizeDirKey(reactDir);
        if (string.IsNullOrWhiteSpace(key)) return;

        _frontendInstallTasksByDir.GetOrAdd(
            key,
            dirKey =>
            {
                // The task body catches every exception, so the task itself always completes
                // successfully and awaiting it never rethrows an install failure.
                var t = Task.Run(async () =>
                {
                    try
                    {
                        var loc = await _localizerFactory.CreateAsync();
                        var toolsError = NodeProcessAccessor.EnsureNodeToolsInstalled(loc);
                        // When Node tools are missing the task ends without installing anything.
                        if (toolsError is not null) return;

                        Directory.CreateDirectory(key);
                        // CancellationToken.None means turning a run off does not stop an install
                        // that is already under way.
                        await NodeProcessAccessor.RunNpmInstallAsync(key, CancellationToken.None);
                    }
                    catch
                    {
                        // Swallow: frontend loop will report and proceed/fail.
                    }
                });

                // Removing the entry on completion, successful or not, lets a later call start a
                // fresh install; ExecuteSynchronously runs the removal on the thread that
                // completed the task.
                _ = t.ContinueWith(
                    _ =>
                    {
                        _frontendInstallTasksByDir.TryRemove(key, out _);
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);

                return t;
            });
    }

    /// <summary>
    /// Completes at once when the root is blank or no install for that folder is in progress;
    /// otherwise it waits for the install, and cancellation ends only the wait, not the install.
    /// </summary>
    private Task WaitForAnyInstallAsync(string? projectRootPath, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(projectRootPath))
            return Task.CompletedTask;

        var reactDir = Path.Combine(projectRootPath, "react-app");
        var key = NormalizeDirKey(reactDir);
        if (string.IsNullOrWhiteSpace(key))
            return Task.CompletedTask;

        return _frontendInstallTasksByDir.TryGetValue(key, out var inProgress)
            ? inProgress.WaitAsync(cancellationToken)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Returns the trimmed full path, falling back to the trimmed input when GetFullPath throws;
    /// for example " C:\p\react-app " becomes "C:\p\react-app".
    /// </summary>
    private static string NormalizeDirKey(string reactAppDir)
    {
        if (string.IsNullOrWhiteSpace(reactAppDir)) return string.Empty;
        try
        {
            return Path.GetFullPath(reactAppDir.Trim());
        }
        catch
        {
            return reactAppDir.Trim();
        }
    }

    /// <summary>
    /// Synchronous variant used by the Set helpers and public methods; the loops use CreateAsync
    /// instead.
    /// </summary>
    private ILocalizer CreateLocalizer()
    {
        return _localizerFactory.Create();
    }

    // ===== Public API ========================================================

    public async IAsyncEnumerable<AppRunStatusDto> RunAndStreamStatusAsync(StartAppRunRequestDto request)
    {
        // This is an async iterator, so nothing in this body, including the argument checks below,
        // runs until the caller starts enumerating.
        var loc = CreateLocalizer();
        if (request == null)
            throw new ArgumentNullException(nameof(request));
        if (string.IsNullOrWhiteSpace(request.ProjectName))
            throw new ArgumentException(loc.T(LocalStringKey.AppRun_ProjectNameRequired), nameof(request));

        var projectRootPath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
        _lastProjectRoot = projectRootPath;

        Contracts.Dto.Tasks.TaskSecretsForLocalRunDto? secrets = null;
        // Secrets are fetched only when a project ID and a task ID are present; their back-end and
        // front-end variable sets are later passed to the two loops.
        if (request.ProjectId is not null && request.ProjectId.Value != Guid.Empty && request.TaskId != Guid.Empty)
        {
            try
            {
                // Any failure leaves secrets null, and both loops then receive a null environment
                // dictionary.
                secrets = await _cloudServiceAccessor.InvokeCloudMethodAsync<TaskSecretsForLocalRunDto>(
                    "ProjectManager",
                    "GetSecretsForLocalRunAsync",
                    new GetTaskSecretsForLocalRunRequestDto
                    {
                        ProjectId = request.ProjectId.Value,
                        TaskId = request.TaskId ?? Guid.Empty
                    });
            }
            catch
            {
                // Best-effort: if cloud not configured (or task has no secrets), just run with system env.
            }
        }

        var isDesktopElectron = false;
        // A failed lookup or a project without a desktop Electron flavor leaves the run in web
        // mode.
        if (request.ProjectId is not null && request.ProjectId.Value != Guid.Empty)
        {
            try
            {
                var project = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>(
                    "ProjectManager",
                    "GetProjectFull",
                    new ProjectIdDto
                    {
                        ProjectId = request.ProjectId.Value,
                    },
                    false,
                    false);

                isDesktopElectron = project?.Flavor?.IsDesktopElectron == true;
            }
            catch
            {
                isDesktopElectron = false;
            }
        }

        // Checking and setting _isOn in one locked block makes a second start while a run is on
        // throw instead of starting duplicate loops.
        lock (_lock)
        {
            if (_isOn)
                throw new InvalidOperationException(loc.T(LocalStringKey.AppRun_ApplicationAlreadyOn));

            _isOn = true;
            _masterCts = new CancellationTokenSource();
            // New completion sources are needed per run because each one can complete only once.
            _backendPortTcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            _backendBaseUrlTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            _backendPort = 0;
            _backendUrl = null;
            _frontendUrl = null;
            _backendProcessId = null;
            _frontendProcessId = null;
            _electronProcessId = null;

            // The previous run's Electron job is released before its PID fields are reused; errors
            // from disposing it are ignored.
            try { _electronJob?.Dispose(); } catch { }
            _electronJob = null;
            _isDesktopElectronProject = isDesktopElectron;
            _hasReceivedTypeScriptDiagnosticsSnapshot = false;
            _lastFrontendTypeScriptProblems.Clear();
            _problems.Clear();
            _nextStep = null;
            _backendLogTail.Clear();
            _frontendLogTail.Clear();
            // The backend shows Starting at once, while the frontend stays Idle because it cannot
            // begin until a port is published.
            _be = _be with { State = SubsystemState.Starting, LastEvent = loc.T(LocalStringKey.AppRun_StartingBackend) };
            _fe = _fe with { State = SubsystemState.Idle, LastEvent = loc.T(LocalStringKey.AppRun_WaitingForBackendPort) };
            // The note replaces LastEvent for both subsystems in this one snapshot only.
            EnqueueSnapshot(loc.T(LocalStringKey.AppRun_SwitchOn));

            // Start background loops for backend and frontend
            _backendTask = Task.Run(() => BackendLoopAsync(projectRootPath, secrets?.BackEndEnvVars, _masterCts!.Token));
            // Both loops start inside the lock after the completion sources exist, since
            // FrontendLoopAsync dereferences _backendPortTcs with `!` and BackendLoopAsync
            // completes it.
            _frontendTask = Task.Run(() => FrontendLoopAsync(projectRootPath, secrets?.FrontEndEnvVars, _masterCts!.Token));
        }

        // Tracks the last snapshot handed to the caller so identical snapshots are not emitted
        // twice.
        AppRunStatusDto? lastEmitted = null;
        while (true)
        {
            // Drain any pending updates and emit the latest snapshot we haven't emitted yet.
            await Task.Delay(50).ConfigureAwait(false);

            AppRunStatusDto? latest = null;
            // Intermediate snapshots are discarded: if five updates were queued during the 50 ms
            // wait, only the fifth is compared and possibly emitted.
            while (_updates.TryDequeue(out var snap))
                latest = snap;

            // DeepEqual does not compare LastEvent or TimestampUtc, so a snapshot that differs
            // only in its note text is not emitted.
            if (latest is not null && !DeepEqual(lastEmitted, latest))
            {
                lastEmitted = latest;
                yield return latest;
            }

            // Exit condition: we are OFF and both background loops have completed
            var turnedOff = !_isOn;
            // A null task counts as finished; TurnOffAsync sets both tasks to null, so after it
            // runs only _isOn decides the exit.
            var loopsDone = (_backendTask?.IsCompleted ?? true) && (_frontendTask?.IsCompleted ?? true);
            if (turnedOff && loopsDone)
                yield break;
        }
    }

    public Task<AppRunStatusDto> GetStatusAsync(GetAppRunStatusRequestDto request)
    {
        // Checks the name and records the resolved root, then returns the current state without
        // starting or stopping anything.
        var loc = CreateLocalizer();
        if (request is null)
            throw new ArgumentNullException(nameof(request));
        if (string.IsNullOrWhiteSpace(request.ProjectName))
            throw new ArgumentException(loc.T(LocalStringKey.AppRun_ProjectNameRequired), nameof(request));

        // Resolve canonical root
        var projectRootPath = ProjectPathHelper.GetProjectRoot(request.ProjectName);

        lock (_lock)
        {
            _lastProjectRoot = projectRootPath;
            return Task.FromResult(ToAggregateDto());
        }
    }
    /// <summary>
    /// Returns the current snapshot without validating any project name.
    /// </summary>
    public Task<AppRunStatusDto> GetLatestStatusAsync()
    {
        lock (_lock)
        {
            return Task.FromResult(ToAggregateDto());
        }
    }

    public async Task TurnOffAsync()
    {
        // Returns without doing anything when no run is on, so repeated or concurrent calls after
        // the first one are no-ops.
        var loc = CreateLocalizer();
        CancellationTokenSource? masterCts;
        Task? beTask, feTask;
        int? bePid;
        int? fePid;
        int? electronPid;

        lock (_lock)
        {
            if (!_isOn)
                return;

            // With _isOn false and both subsystems Stopped, ComputeOverall reports Off rather than
            // SwitchingOff for this snapshot.
            _isOn = false;

            // Mark as switching off immediately for clients
            _be = _be with { State = SubsystemState.Stopped, LastEvent = loc.T(LocalStringKey.AppRun_Stopping) };
            _fe = _fe with { State = SubsystemState.Stopped, LastEvent = loc.T(LocalStringKey.AppRun_Stopping) };
            EnqueueSnapshot(loc.T(LocalStringKey.AppRun_SwitchOff));

            // Handles are copied to locals and the fields cleared, so the rest of this method
            // works on the old run even if a new run starts while it waits, which _isOn being
            // false already allows.
            masterCts = _masterCts;
            beTask = _backendTask;
            feTask = _frontendTask;
            bePid = _backendProcessId;
            fePid = _frontendProcessId;
            electronPid = _electronProcessId;
            _masterCts = null;
            _backendTask = null;
            _frontendTask = null;
            // With these fields null, TrySetPort and TrySetBackendBaseUrl do nothing for the
            // stopping loops.
            _backendPortTcs = null;
            _backendBaseUrlTcs = null;
        }

        // Cancel all background work (this should also kill OS processes if token-aware)
        try { masterCts?.Cancel(); } catch { }

        // Wait for loops to acknowledge termination
        try
        {
            // Both loops catch OperationCanceledException themselves; any other failure from the
            // wait is ignored so the liveness checks below still run.
            await Task.WhenAll(beTask ?? Task.CompletedTask, feTask ?? Task.CompletedTask);
        }
        catch
        {
            // swallow for now
        }

        // The backend and frontend processes are only checked here, not killed; a process that
        // outlives its loop is reported in the exception below.
        var alive = new List<string>();
        if (bePid is { } b && IsProcessAlive(b)) alive.Add($"backend(pid={b})");
        if (fePid is { } f && IsProcessAlive(f)) alive.Add($"frontend(pid={f})");

        // Electron is a fullscreen window (Chromium main + GPU + utility/renderer processes). Killing the
        // directly-tracked main process leaves those behind and the window lingers; kill the whole tree.
        if (electronPid is { } e && IsProcessAlive(e))
        {
            try
            {
                // Killing the whole tree also ends the Chromium helper processes that the main
                // Electron process started.
                using var electron = System.Diagnostics.Process.GetProcessById(e);
                App.Local.Utilities.ProcessUtilities.KillProcessTree(electron);
            }
            catch { }

            if (IsProcessAlive(e)) alive.Add($"electron(pid={e})");
        }

        // If anything is still alive, report it
        if (alive.Count > 0)
        {
            // For example "Failed to stop: backend(pid=1234) is still running."; because _isOn is
            // already false, a retry of this method returns immediately.
            throw new InvalidOperationException("Failed to stop: " + string.Join(", ", alive) + " is still running.");
        }

        lock (_lock)
        {
            // The states are already Stopped, so only the event text changes here.
            _be = _be with { LastEvent = loc.T(LocalStringKey.AppRun_Stopped) };
            _fe = _fe with { LastEvent = loc.T(LocalStringKey.AppRun_Stopped) };
            EnqueueSnapshot(loc.T(LocalStringKey.AppRun_AllProcessesStopped));
        }
    }

    /// <summary>
    /// Both disposal paths run TurnOffAsync, so disposing can throw the still-running exception
    /// from that method.
    /// </summary>
    [InternalOnly]
    public async Task DisposeAsync()
    {
        await TurnOffAsync();
    }

    /// <summary>
    /// Explicit implementation so `await using` goes through the same shutdown as the public
    /// DisposeAsync.
    /// </summary>
    ValueTask IAsyncDisposable.DisposeAsync()
    {
        return new ValueTask(TurnOffAsync());
    }

    // ===== Loops =============================================================

    // ===== Backend Loop ======================================================
    private async Task BackendLoopAsync(string projectRoot, Dictionary<string, string>? extraEnv, CancellationToken ct)
    {
        // Turns each backend process event into state, problems and log lines; every exit path
        // that has not announced a port completes the port source with 0, so the frontend loop
        // stops waiting. restartCount counts hot-reload restarts seen in this run.
        var loc = await _localizerFactory.CreateAsync();
        var restartCount = 0;
        var portAnnounced = false;

        try
        {
            // The token is passed both to the accessor and through WithCancellation, so
            // cancellation ends enumeration even between events.
            await foreach (var evt in DotnetProcessAccessor.RunProjectBackend(
                    projectRoot,
                    ct,
                    loc,
                    extraEnv).WithCancellation(ct))
            {
                switch (evt)
                {
                    // The three setup failures end the loop; the dev-cert code on the certificate
                    // problem lets RecomputeNextStep offer the trust-certificate action.
                    case ToolsNotInstalledEvent e:
                        AddSetupProblem(ProblemTarget.Backend, string.Format(loc.T(LocalStringKey.AppRun_ToolsNotInstalled), Safe(e)));
                        if (!portAnnounced) TrySetPort(0);
                        return;

                    case UserDeniedCertificateEvent e:
                        AddSetupProblem(ProblemTarget.Backend, string.Format(loc.T(LocalStringKey.AppRun_DevCertNotTrusted), Safe(e)), code: SetupCodeDevCert);
                        if (!portAnnounced) TrySetPort(0);
                        return;

                    case DotnetRestoreFailedEvent e:
                        AddSetupProblem(ProblemTarget.Backend, string.Format(loc.T(LocalStringKey.AppRun_RestoreFailed), Safe(e)));
                        if (!portAnnounced) TrySetPort(0);
                        return;

                    // Once announced, later exit paths skip TrySetPort(0); TrySetPort would ignore
                    // a second value anyway.
                    case PortSelectedEvent e:
                        _backendPort = e.Port;
                        TrySetPort(e.Port);
                        portAnnounced = true;
                        SetBackendNote(string.Format(loc.T(LocalStringKey.AppRun_BackendPortSelected), e.Port));
                        break;

                    // Recorded under _lock because TurnOffAsync reads it from another thread to
                    // check liveness.
                    case BackendProcessStartedEvent e:
                        lock (_lock)
                        {
                            _backendProcessId = e.ProcessId;
                        }
                        break;

                    // Sets the backend to Error, appends a log line and records a BuildError
                    // problem.
                    case BuildErrorEvent e:
                        AddBackendBuildProblem(e);
                        break;

                    case BuildWarningEvent e:
                        {
                            // Warnings only update the note and log; they are not added to
                            // _problems, so they never push the overall state to Error.
                            var text = FormatDiag(e.FilePath, e.LineNumber, e.ColumnNumber, e.ErrorCode, e.Message);
                            SetBackendNote(text);
                            AppendBackendLog("warning" + (string.IsNullOrWhiteSpace(e.ErrorCode) ? "" : " " + e.ErrorCode) + ": " + text);
                            break;
                        }

                    // Moves the backend back to Running with the last known URL and clears every
                    // backend problem kind, including setup and runtime problems.
                    case BackendBuildClearedEvent e:
                        SetBackendRunning(_backendUrl, restartCount);
                        ClearProblemsFor(ProblemTarget.Backend);
                        if (!string.IsNullOrWhiteSpace(e.Message))
                        {
                            SetBackendNote(e.Message);
                            AppendBackendLog(e.Message);
                        }
                        break;

                    // The backend drops back to Starting with the new restart count until a later
                    // ApplicationStartedEvent sets it Running.
                    case ProcessRestartedEvent e:
                        restartCount++;
                        SetBackendStarting(string.Format(loc.T(LocalStringKey.AppRun_HotReloadRestart), Safe(e)), restartCount);
                        // Next lines will likely include Running and NowListeningOnUrl again
                        break;

                    case ApplicationStartedEvent e:
                        _backendUrl = NormalizeBackendBaseUrl(e.ListeningUrl, _backendPort);
                        SetBackendRunning(_backendUrl, restartCount);
                        TrySetBackendBaseUrl(_backendUrl, _backendPort);
                        ClearProblemsFor(ProblemTarget.Backend);
                        break;

                    case RunningLogEvent e:
                        AppendBackendLog(e.Message);
                        SetBackendNote(e.Message);
                        break;

                    // On cancellation the backend is just Stopped; otherwise SetBackendStopped
                    // runs first and AddRuntimeProblem then calls SetBackendError, so the final
                    // state is Error with the reason as LastError.
                    case ApplicationTerminatedEvent e:
                        if (!portAnnounced) TrySetPort(0);
                        if (ct.IsCancellationRequested)
                        {
                            SetBackendStopped(loc.T(LocalStringKey.AppRun_TerminatedByCancellation));
                        }
                        else
                        {
                            var reason = e.Reason ?? string.Format(loc.T(LocalStringKey.AppRun_ExitedWithCode), e.ExitCode);
                            SetBackendStopped(reason);
                            AddRuntimeProblem(ProblemTarget.Backend, reason);
                        }
                        return;

                    default:
                        // ignore
                        break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the loop quietly as Stopped, without adding a problem.
            if (!portAnnounced) TrySetPort(0);
            SetBackendStopped(loc.T(LocalStringKey.AppRun_Cancelled));
        }
        catch (Exception ex)
        {
            // Any other exception becomes a runtime problem, which also sets the backend to Error.
            if (!portAnnounced) TrySetPort(0);
            AddRuntimeProblem(ProblemTarget.Backend, string.Format(loc.T(LocalStringKey.AppRun_BackendLoopCrashed), ex.Message));
        }
    }
    // ===== Frontend Loop =====================================================
    private async Task FrontendLoopAsync(string projectRoot, Dictionary<string, string>? extraViteEnv, CancellationToken ct)
    {
        // Waits for the backend port and base URL, then for any pending npm install, before
        // launching the dev server and translating its events; a port of 0 or less skips the
        // frontend entirely.
        var loc = await _localizerFactory.CreateAsync();
        int port = 0;
        try
        {
            SetFrontendNote(loc.T(LocalStringKey.AppRun_WaitingForBackendPort));
            // Relies on RunAndStreamStatusAsync having created the port source before this loop
            // started.
            port = await _backendPortTcs!.Task.WaitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            SetFrontendStopped(loc.T(LocalStringKey.AppRun_CancelledWhileWaitingForBackendPort));
            return;
        }

        // The backend loop publishes 0 when it failed; the frontend is marked Stopped without
        // adding a problem of its own.
        if (port <= 0)
        {
            SetFrontendStopped(loc.T(LocalStringKey.AppRun_BackendPortUnavailableSkippingFrontend));
            return;
        }

        SetFrontendNote(string.Format(loc.T(LocalStringKey.AppRun_BackendPortReceivedWaitingForReady), port));

        string backendBaseUrl;
        try
        {
            // Returns the published URL, or after 45 seconds a URL built from the port; throws
            // only when the run is cancelled.
            backendBaseUrl = await WaitForBackendBaseUrlAsync(port, ct);
        }
        catch (OperationCanceledException)
        {
            SetFrontendStopped(loc.T(LocalStringKey.AppRun_CancelledWhileWaitingForBackendReadiness));
            return;
        }

        bool backendConfirmed;
        // Only picks which note is shown; the frontend launches with backendBaseUrl in both cases.
        lock (_lock)
            backendConfirmed = !string.IsNullOrWhiteSpace(_backendUrl);


        // If another install is currently running for this reactDir, wait for it to complete.
        try
        {
            // Waiting here keeps the dev server from starting while npm install is still writing
            // the react-app folder.
            await WaitForAnyInstallAsync(projectRoot, ct);
        }
        catch (OperationCanceledException)
        {
            SetFrontendStopped(loc.T(LocalStringKey.AppRun_CancelledWhileWaitingForBackendReadiness));
            return;
        }

        if (backendConfirmed)
            SetFrontendNote(string.Format(loc.T(LocalStringKey.AppRun_BackendReadyLaunchingFrontend), backendBaseUrl));
        else
            SetFrontendNote(string.Format(loc.T(LocalStringKey.AppRun_BackendStillStartingLaunchingFrontendFallback), backendBaseUrl));

        var restartCount = 0;
        SetFrontendStarting(string.Format(loc.T(LocalStringKey.AppRun_StartingDevServer), backendBaseUrl), restartCount);
        var sawStarted = false;
        var warnedNoReadyUrl = false;
        // Start time for the one-time 90-second warning about a missing ready URL.
        var startTs = DateTime.UtcNow;

        try
        {
            // The accessor gets its own copy of the variables, or null when there are none.
            Dictionary<string, string>? viteEnv = null;
            if (extraViteEnv is not null && extraViteEnv.Count > 0)
                viteEnv = new Dictionary<string, string>(extraViteEnv);

            await foreach (var evt in NodeProcessAccessor.RunFrontendAsync(
                                   projectRoot,
                                   backendBaseUrl,
                                   ct,
                                   loc,
                                   viteEnv
                               ).WithCancellation(ct))
            {
                switch (evt)
                {
                    // Setup failures end the loop; the npm-install code lets RecomputeNextStep
                    // offer the "npm install" command.
                    case FrontendToolsNotInstalledEvent e:
                        AddSetupProblem(ProblemTarget.Frontend, string.Format(loc.T(LocalStringKey.AppRun_NodeToolsNotInstalled), e.Details));
                        return;

                    case FrontendDependenciesInstallFailedEvent e:
                        AddSetupProblem(ProblemTarget.Frontend, string.Format(loc.T(LocalStringKey.AppRun_NpmInstallFailedTail), e.ErrorText), code: SetupCodeNpmInstall);
                        return;

                    case FrontendProcessStartedEvent e:
                        // Recorded under _lock because TurnOffAsync reads it for its liveness
                        // check.
                        lock (_lock)
                            _frontendProcessId = e.ProcessId;
                        break;

                    case FrontendBuildErrorEvent e:
                        AddFrontendBuildProblem(e);
                        break;

                    case FrontendBuildErrorBatchEvent e:
                        // Replaces every frontend build error, including ones added from
                        // TypeScript diagnostics; the Set helpers it calls take _lock again, which
                        // C# lock allows on the same thread.
                        lock (_lock)
                            ReplaceFrontendBuildProblems(e.Errors);
                        break;


                    case FrontendTypeScriptDiagnosticsEvent e:
                        // Once any diagnostics batch has arrived, a later FrontendStartedEvent
                        // sets the frontend Running instead of Starting.
                        _hasReceivedTypeScriptDiagnosticsSnapshot = true;
                        lock (_lock)
                            ReplaceFrontendTypeScriptProblems(e.Diagnostics);
                        break;

                    case FrontendStartedEvent e:
                        sawStarted = true;

                        // For desktop-electron projects, launch the Electron window once the
                        // frontend URL is known.
                        if (_isDesktopElectronProject && !string.IsNullOrWhiteSpace(e.Url))
                        {
                            try
                            {
                                // Checking _electronProcessId under the lock means a repeated
                                // FrontendStartedEvent in the same run does not open a second
                                // window; the field is reset at each run start.
                                lock (_lock)
                                {
                                    if (_electronProcessId is null)
                                    {
                                        var reactAppDir = Path.Combine(projectRoot, "react-app");
                                        var (process, job) = NodeProcessAccessor.StartElectronAsync(
                                            reactAppDir, e.Url, loc, ct);

                                        _electronProcessId = process.Id;
                                        _electronJob = job;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // An Electron launch failure is recorded as a frontend runtime
                                // problem, but the loop keeps consuming dev-server events.
                                AddRuntimeProblem(ProblemTarget.Frontend, string.Format(loc.T(LocalStringKey.AppRun_FrontendLoopCrashed), "Electron failed to start: " + ex.Message));
                            }
                        }

                        // For desktop-electron flavours we suppress the web Preview URL; the Electron
                        // window is the visual surface, not a browser tab.
                        _frontendUrl = _isDesktopElectronProject ? null : e.Url;

                        // With frontend build errors present the frontend stays in Error; only the
                        // next step and a snapshot are refreshed.
                        var hasBuildErrors = _problems.Any(p => p.Target == ProblemTarget.Frontend && p.Kind == ProblemKind.BuildError);
                        if (hasBuildErrors)
                        {
                            RecomputeNextStep();
                            EnqueueSnapshot();
                            break;
                        }

                        // Without a diagnostics snapshot the frontend stays Starting; an empty
                        // diagnostics batch later moves it to Running through
                        // ReplaceFrontendTypeScriptProblems.
                        if (_hasReceivedTypeScriptDiagnosticsSnapshot)
                            SetFrontendRunning(_frontendUrl, restartCount);
                        else
                            SetFrontendStarting(string.Format(loc.T(LocalStringKey.AppRun_StartingDevServer), backendBaseUrl), restartCount);
                        break;

                    case FrontendHotReloadingEvent e:
                        SetFrontendNote(string.Format(loc.T(LocalStringKey.AppRun_HotReload), e.Message));
                        break;

                    case FrontendRunningLogEvent e:
                        AppendFrontendLog(e.Message);
                        SetFrontendNote(e.Message);
                        break;

                    // Exiting before the ready event is always a frontend error; after it,
                    // cancellation gives Stopped, and any other exit gives Stopped followed by a
                    // runtime problem that sets Error.
                    case FrontendTerminatedEvent e:
                        if (!sawStarted)
                        {
                            // Never reached "ready" → terminal error
                            var reason = e.Reason ?? string.Format(loc.T(LocalStringKey.AppRun_ExitedWithCode), e.ExitCode);
                            AddRuntimeProblem(ProblemTarget.Frontend, reason);
                            SetFrontendError(reason);
                        }
                        else
                        {
                            if (ct.IsCancellationRequested)
                            {
                                SetFrontendStopped(loc.T(LocalStringKey.AppRun_TerminatedByCancellation));
                            }
                            else
                            {
                                var reason = e.Reason ?? string.Format(loc.T(LocalStringKey.AppRun_ExitedWithCode), e.ExitCode);
                                SetFrontendStopped(reason);
                                AddRuntimeProblem(ProblemTarget.Frontend, reason);
                            }
                        }
                        return;

                    case FrontendBuildClearedEvent e:
                        // Frontend build errors are cleared; keep the frontend in the Running state
                        // so callers don't need to wait for a new ready message.
                        SetFrontendRunning(_frontendUrl, restartCount);
                        // Every frontend problem kind is cleared here, including setup and runtime
                        // problems.
                        ClearProblemsFor(ProblemTarget.Frontend);
                        SetFrontendNote(e.Message);
                        break;

                    default:
                        // ignore unknown
                        break;
                }

                // Checked only after an event has been handled, so the warning appears with the
                // first event that arrives after 90 seconds without a ready URL.
                if (!sawStarted && !warnedNoReadyUrl && (DateTime.UtcNow - startTs) > TimeSpan.FromSeconds(90))
                {
                    // Warn once when the dev server has not reported a ready URL
                    AddSetupProblem(ProblemTarget.Frontend, loc.T(LocalStringKey.AppRun_FrontendReadyUrlNotReported));
                    warnedNoReadyUrl = true;
                    SetFrontendNote(loc.T(LocalStringKey.AppRun_StillWaitingForFrontendUrl));
                }

                // Tiny await to let the snapshot flush into the stream
                await Task.Delay(40, ct);
            }

            // Only report early-exit as error when we never reached "Running"
            if (!sawStarted)
            {
                // Reached when the event stream ended with no terminal event and no ready event.
                AddRuntimeProblem(ProblemTarget.Frontend, loc.T(LocalStringKey.AppRun_FrontendEndedWithoutStarting));
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation during the dev-server run ends as Stopped without a problem.
            SetFrontendStopped(loc.T(LocalStringKey.AppRun_Cancelled));
        }
        catch (Exception ex)
        {
            // Any other exception becomes a runtime problem, which also sets the frontend to
            // Error.
            AddRuntimeProblem(ProblemTarget.Frontend, string.Format(loc.T(LocalStringKey.AppRun_FrontendLoopCrashed), ex.Message));
        }
    }

    // ===== State updates =====================================================

    private sealed record SubsystemStatus(
        SubsystemState State,
        string? Url = null,
        int? Port = null,
        string? LastError = null,
        string? LastEvent = null,
        int RestartCount = 0
    );

    // ===== Child PIDs & Stopping =====
    private int? _backendProcessId;

    /// <summary>
    /// Both PIDs are set by the loops under _lock, cleared at run start and read by TurnOffAsync
    /// for its liveness check.
    /// </summary>
    private int? _frontendProcessId;

    /// <summary>
    /// Set once per run when Electron starts; TurnOffAsync kills the whole process tree under this
    /// ID.
    /// </summary>
    private int? _electronProcessId;


    // Electron job handle; disposed when a new run starts.
    private IDisposable? _electronJob;

    // ===== Helpers ================================================================

    private void SetBackendStarting(string msg, int restarts)
    {
        lock (_lock)
        {
            // Also refreshes Port and Url from the shared fields so the record stays in step with
            // the latest port and URL.
            _be = _be with { State = SubsystemState.Starting, LastEvent = msg, RestartCount = restarts, Port = _backendPort, Url = _backendUrl };
            EnqueueSnapshot();
        }
    }

    private void SetBackendRunning(string? url, int restarts)
    {
        // Moving to Running clears LastError from any earlier build or runtime error.
        var loc = CreateLocalizer();
        lock (_lock)
        {
            _be = _be with
            {
                State = SubsystemState.Running,
                Url = url,
                LastEvent = loc.T(LocalStringKey.AppRun_StatusRunning),
                RestartCount = restarts,
                Port = _backendPort,
                LastError = null
            };
            EnqueueSnapshot();
        }
    }

    /// <summary>
    /// Keeps LastError, so a reason recorded earlier stays visible after stopping.
    /// </summary>
    private void SetBackendStopped(string msg)
    {
        lock (_lock)
        {
            _be = _be with { State = SubsystemState.Stopped, LastEvent = msg };
            EnqueueSnapshot();
        }
    }

    private void SetBackendError(string error)
    {
        // The detailed message goes to LastError, while LastEvent shows a generic error text.
        var loc = CreateLocalizer();
        lock (_lock)
        {
            _be = _be with { State = SubsystemState.Error, LastError = error, LastEvent = loc.T(LocalStringKey.AppRun_StatusError) };
            EnqueueSnapshot();
        }
    }

    /// <summary>
    /// Changes only the event text, port and URL, never the state.
    /// </summary>
    private void SetBackendNote(string note)
    {
        lock (_lock)
        {
            _be = _be with { LastEvent = note, Port = _backendPort, Url = _backendUrl };
            EnqueueSnapshot();
        }
    }

    /// <summary>
    /// Frontend counterparts of the backend helpers; the frontend record never has its Port or Url
    /// refreshed from shared fields.
    /// </summary>
    private void SetFrontendStarting(string msg, int restarts)
    {
        lock (_lock)
        {
            _fe = _fe with { State = SubsystemState.Starting, LastEvent = msg, RestartCount = restarts };
            EnqueueSnapshot();
        }
    }

    private void SetFrontendRunning(string? url, int restarts)
    {
        var loc = CreateLocalizer();
        lock (_lock)
        {
            // Clears LastError, mirroring SetBackendRunning.
            _fe = _fe with { State = SubsystemState.Running, Url = url, LastEvent = loc.T(LocalStringKey.AppRun_StatusRunning), RestartCount = restarts, LastError = null };
            EnqueueSnapshot();
        }
    }

    private void SetFrontendStopped(string msg)
    {
        lock (_lock)
        {
            _fe = _fe with { State = SubsystemState.Stopped, LastEvent = msg };
            EnqueueSnapshot();
        }
    }

    private void SetFrontendError(string error)
    {
        var loc = CreateLocalizer();
        lock (_lock)
        {
            _fe = _fe with { State = SubsystemState.Error, LastError = error, LastEvent = loc.T(LocalStringKey.AppRun_StatusError) };
            EnqueueSnapshot();
        }
    }

    private void SetFrontendNote(string note)
    {
        lock (_lock)
        {
            // Changes only the event text; the frontend state stays as it was.
            _fe = _fe with { LastEvent = note };
            EnqueueSnapshot();
        }
    }

    private void EnqueueSnapshot(string? note = null)
    {
        // The whole DTO is built at enqueue time and its lists are copied, so each queued item
        // keeps the state as it was at this moment.
        var snap = ToAggregateDto(note);
        _updates.Enqueue(snap);
    }

    private void ClearProblemsFor(ProblemTarget target)
    {
        lock (_lock)
        {
            // Removes every listed kind for the target, then reselects the next step from what
            // remains.
            _problems.RemoveAll(p =>
                p.Target == target &&
                p.Kind is ProblemKind.BuildError or ProblemKind.RuntimeError or ProblemKind.SetupRequired or ProblemKind.Warning);
            RecomputeNextStep();
        }
    }

    private void AddProblem(ProblemDto p)
    {
        lock (_lock)
        {
            // Column is not part of the comparison, so the same message reported at two columns of
            // one line is stored only once.
            var exists = _problems.Any(x =>
                x.Kind == p.Kind &&
                x.Target == p.Target &&
                x.Message == p.Message &&
                x.File == p.File &&
                x.Line == p.Line &&
                x.Code == p.Code);
            if (!exists)
                _problems.Add(p);

            // Runs even when the problem was a duplicate, so the next step always reflects the
            // current list.
            RecomputeNextStep();
        }
    }
    private void AddBackendBuildProblem(BuildErrorEvent e)
    {
        var text = FormatDiag(e.FilePath, e.LineNumber, e.ColumnNumber, e.ErrorCode, e.Message);
        SetBackendError(text);
        AppendBackendLog("error" + (string.IsNullOrWhiteSpace(e.ErrorCode) ? "" : " " + e.ErrorCode) + ": " + text);
        AddProblem(new ProblemDto
        {
            Kind = ProblemKind.BuildError,
            Target = ProblemTarget.Backend,
            Message = e.Message,
            File = e.FilePath,
            Line = e.LineNumber,
            Column = e.ColumnNumber,
            Code = e.ErrorCode
        });
    }
    private void AddFrontendBuildProblem(FrontendBuildErrorEvent e)
    {
        // Unlike the backend version, frontend build errors are not written to the log tail.
        SetFrontendError(FormatDiag(e.FilePath, e.LineNumber, e.ColumnNumber, e.ErrorCode, e.Message));
        AddProblem(new ProblemDto
        {
            Kind = ProblemKind.BuildError,
            Target = ProblemTarget.Frontend,
            Message = e.Message,
            File = e.FilePath,
            Line = e.LineNumber,
            Column = e.ColumnNumber,
            Code = e.ErrorCode
        });
    }

    /// <summary>
    /// Callers hold _lock; old entries are removed by exact match, including Column, before the new
    /// batch is added.
    /// </summary>
    private void ReplaceFrontendTypeScriptProblems(IReadOnlyList<TypeScriptDiagnostic> diagnostics)
    {
        if (_lastFrontendTypeScriptProblems.Count > 0)
        {
            foreach (var old in _lastFrontendTypeScriptProblems)
            {
                _problems.RemoveAll(p =>
                    p.Target == ProblemTarget.Frontend &&
                    p.Kind == ProblemKind.BuildError &&
                    p.Message == old.Message &&
                    p.File == old.File &&
                    p.Line == old.Line &&
                    p.Column == old.Column &&
                    p.Code == old.Code);
            }
            _lastFrontendTypeScriptProblems.Clear();
        }

        // An empty batch moves the frontend to Running, with its current URL and restart count,
        // when no other frontend build error remains.
        if (diagnostics.Count == 0)
        {
            var hasFrontendBuildError = _problems.Any(p => p.Target == ProblemTarget.Frontend && p.Kind == ProblemKind.BuildError);
            if (!hasFrontendBuildError)
                SetFrontendRunning(_frontendUrl, _fe.RestartCount);

            RecomputeNextStep();
            EnqueueSnapshot();
            return;
        }

        var first = diagnostics[0];
        // Only the first diagnostic becomes LastError; all of them become problems.
        SetFrontendError(FormatDiag(first.FilePath, first.LineNumber, first.ColumnNumber, first.Code, first.Message));

        foreach (var d in diagnostics)
        {
            var problem = new ProblemDto
            {
                Kind = ProblemKind.BuildError,
                Target = ProblemTarget.Frontend,
                Message = d.Message,
                File = d.FilePath,
                Line = d.LineNumber,
                Column = d.ColumnNumber,
                Code = d.Code
            };
            AddProblem(problem);
            // Tracked even when AddProblem found a duplicate, so the next batch removes the
            // matching entry regardless of which batch added it.
            _lastFrontendTypeScriptProblems.Add(problem);
        }

        EnqueueSnapshot();
    }
    private void ReplaceFrontendBuildProblems(IReadOnlyList<FrontendBuildErrorEvent> errors)
    {
        // Removes every frontend BuildError, including TypeScript ones, but leaves
        // _lastFrontendTypeScriptProblems as it is.
        _problems.RemoveAll(p => p.Target == ProblemTarget.Frontend && p.Kind == ProblemKind.BuildError);
        if (errors.Count == 0)
        {
            RecomputeNextStep();
            EnqueueSnapshot();
            return;
        }

        var first = errors[0];
        // Only the first error becomes LastError; AddProblem dedupes the rest as they are added.
        SetFrontendError(FormatDiag(first.FilePath, first.LineNumber, first.ColumnNumber, first.ErrorCode, first.Message));

        foreach (var e in errors)
        {
            AddProblem(new ProblemDto
            {
                Kind = ProblemKind.BuildError,
                Target = ProblemTarget.Frontend,
                Message = e.Message,
                File = e.FilePath,
                Line = e.LineNumber,
                Column = e.ColumnNumber,
                Code = e.ErrorCode
            });
        }

        EnqueueSnapshot();
    }

    private void AddSetupProblem(ProblemTarget target, string msg, string? code = null)
    {
        // Sets the subsystem to Error before recording the problem, so both changes appear in
        // consecutive snapshots.
        if (target == ProblemTarget.Backend) SetBackendError(msg);
        else SetFrontendError(msg);
        AddProblem(new ProblemDto { Kind = ProblemKind.SetupRequired, Target = target, Message = msg, Code = code });
    }

    private void AddRuntimeProblem(ProblemTarget target, string msg)
    {
        // Same pattern as AddSetupProblem, with a RuntimeError kind and no code.
        if (target == ProblemTarget.Backend) SetBackendError(msg);
        else SetFrontendError(msg);
        AddProblem(new ProblemDto { Kind = ProblemKind.RuntimeError, Target = target, Message = msg });
    }

    /// <summary>
    /// Picks a single actionable “Next step” from current problems (if any).
    /// </summary>
    private void RecomputeNextStep()
    {
        // Priority is the first setup problem with a known code, then any build error, then any
        // runtime error or warning; only the first setup problem is examined, and a setup problem
        // without a known code falls through, so a lone "tools not installed" problem leaves
        // _nextStep null.
        var loc = CreateLocalizer();
        _nextStep = null;

        var setup = _problems.FirstOrDefault(p => p.Kind == ProblemKind.SetupRequired);
        if (setup is not null)
        {
            if (string.Equals(setup.Code, SetupCodeDevCert, StringComparison.OrdinalIgnoreCase))
            {
                _nextStep = new NextStepDto
                {
                    Label = loc.T(LocalStringKey.AppRun_NextStepTrustDevCertLabel),
                    Description = loc.T(LocalStringKey.AppRun_NextStepTrustDevCertDescription),
                    Action = "trust-cert"
                };
                return;
            }
            if (string.Equals(setup.Code, SetupCodeNpmInstall, StringComparison.OrdinalIgnoreCase))
            {
                _nextStep = new NextStepDto
                {
                    Label = loc.T(LocalStringKey.AppRun_NextStepInstallDependenciesLabel),
                    Description = loc.T(LocalStringKey.AppRun_NextStepInstallDependenciesDescription),
                    Action = "run-command",
                    Args = new Dictionary<string, string> { ["cmd"] = "npm install" }
                };
                return;
            }
        }

        var build = _problems.FirstOrDefault(p => p.Kind == ProblemKind.BuildError);
        if (build is not null)
        {
            _nextStep = new NextStepDto
            {
                Label = loc.T(LocalStringKey.AppRun_NextStepViewResolveErrorsLabel),
                Description = loc.T(LocalStringKey.AppRun_NextStepViewCurrentErrorsDescription),
                Action = "open-errors",
                Args = new Dictionary<string, string>()
            };
            return;
        }

        var runtime = _problems.FirstOrDefault(p => p.Kind == ProblemKind.RuntimeError || p.Kind == ProblemKind.Warning);
        if (runtime is not null)
        {
            _nextStep = new NextStepDto
            {
                Label = loc.T(LocalStringKey.AppRun_NextStepRetryLabel),
                Description = loc.T(LocalStringKey.AppRun_NextStepRetryDescription),
                Action = "retry"
            };
        }
    }

    private AppRunStatusDto ToAggregateDto(string? note = null)
    {
        var loc = CreateLocalizer();
        // The overall state is derived from the current flags, records and problem list rather
        // than stored.
        var overall = ComputeOverall(_isOn, _be, _fe, _problems);

        var checklist = new List<string>();
        // The backend line appears only while Running with a positive port; the frontend line
        // needs Running and a non-blank URL, which Electron projects never have.
        if (_be.State == SubsystemState.Running)
            if (_be.Port is > 0) checklist.Add(string.Format(loc.T(LocalStringKey.AppRun_ChecklistBackendRunning), _be.Port));
        if (_fe.State == SubsystemState.Running && !string.IsNullOrWhiteSpace(_frontendUrl))
            checklist.Add(string.Format(loc.T(LocalStringKey.AppRun_ChecklistFrontendRunning), _frontendUrl));

        if (_problems.Any(p => p.Kind == ProblemKind.BuildError && p.Target == ProblemTarget.Frontend))
            checklist.Add(loc.T(LocalStringKey.AppRun_ChecklistBuildErrorsFrontend));
        if (_problems.Any(p => p.Kind == ProblemKind.BuildError && p.Target == ProblemTarget.Backend))
            checklist.Add(loc.T(LocalStringKey.AppRun_ChecklistBuildErrorsBackend));

        // The lists are copied, so later changes to the shared lists do not alter a snapshot
        // already queued or returned.
        return new AppRunStatusDto
        {
            Overall = overall,
            IsOn = _isOn,
            TimestampUtc = DateTime.UtcNow,
            BackendUrl = _backendUrl,
            FrontendUrl = _frontendUrl,
            BackendPort = _be.Port ?? 0,
            Backend = new SubsystemSummaryDto
            {
                State = _be.State,
                RestartCount = _be.RestartCount,
                LastEvent = note ?? _be.LastEvent
            },
            Frontend = new SubsystemSummaryDto
            {
                State = _fe.State,
                RestartCount = _fe.RestartCount,
                LastEvent = note ?? _fe.LastEvent
            },
            Problems = _problems.ToList(),
            BackendLogTail = _backendLogTail.ToList(),
            FrontendLogTail = _frontendLogTail.ToList(),
            Checklist = checklist,
            NextStep = _nextStep
        };
    }

    /// <summary>
    /// Off: SwitchingOff while either subsystem is still Starting or Running, otherwise Off. On:
    /// any problem gives Error; both Running gives Healthy; exactly one Running gives Partial, for
    /// example backend Running and frontend Starting; neither gives Booting.
    /// </summary>
    private static AppOverallState ComputeOverall(
        bool isOn, SubsystemStatus be, SubsystemStatus fe, List<ProblemDto> problems)
    {
        // Off / teardown views
        if (!isOn)
        {
            bool beActive = be.State is SubsystemState.Starting or SubsystemState.Running;
            bool feActive = fe.State is SubsystemState.Starting or SubsystemState.Running;
            if (beActive || feActive)
                return AppOverallState.SwitchingOff;

            return AppOverallState.Off;
        }

        // Error-first on otherwise healthy transitions
        if (problems.Count > 0)
            return AppOverallState.Error;

        bool beRunning = be.State == SubsystemState.Running;
        bool feRunning = fe.State == SubsystemState.Running;

        if (beRunning && feRunning) return AppOverallState.Healthy;
        if (beRunning ^ feRunning) return AppOverallState.Partial;
        return AppOverallState.Booting;
    }
    private string ResolveBackendBaseUrl(int port)
    {
        string? observed;
        lock (_lock)
            observed = _backendUrl;

        return NormalizeBackendBaseUrl(observed, port);
    }

    private void AppendBackendLog(string message)
    {
        lock (_lock)
            PushLogLine(_backendLogTail, message);
    }

    private void AppendFrontendLog(string message)
    {
        lock (_lock)
            PushLogLine(_frontendLogTail, message);
    }

    private static void PushLogLine(List<string> buffer, string message)
    {
        // Blank lines are ignored; lines are added one at a time, so at most one old line is
        // dropped per call.
        if (string.IsNullOrWhiteSpace(message)) return;
        buffer.Add(message);
        if (buffer.Count > LogTailLimit)
        {
            var drop = buffer.Count - LogTailLimit;
            buffer.RemoveRange(0, drop);
        }
    }

    /// <summary>
    /// With no base-URL source (the run was turned off) it falls back at once; a completed source
    /// returns its value; otherwise it races the source against a 45-second delay linked to ct.
    /// </summary>
    private async Task<string> WaitForBackendBaseUrlAsync(int port, CancellationToken ct)
    {
        Task<string>? baseTask;
        lock (_lock)
            baseTask = _backendBaseUrlTcs?.Task;

        if (baseTask is null)
            return ResolveBackendBaseUrl(port);

        if (baseTask.IsCompleted)
        {
            var fromTask = await baseTask.ConfigureAwait(false);
            return fromTask ?? ResolveBackendBaseUrl(port);
        }

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var delayTask = Task.Delay(TimeSpan.FromSeconds(45), timeoutCts.Token);
        var completed = await Task.WhenAny(baseTask, delayTask).ConfigureAwait(false);
        if (completed == baseTask)
        {
            // Cancels the delay timer once the URL has arrived.
            timeoutCts.Cancel();
            var url = await baseTask.ConfigureAwait(false);
            return url ?? ResolveBackendBaseUrl(port);
        }

        // The delay also ends early when ct is cancelled; this call turns that case into
        // OperationCanceledException instead of a fallback URL.
        ct.ThrowIfCancellationRequested();
        return ResolveBackendBaseUrl(port);
    }

    private void TrySetPort(int value)
        {
            // After TurnOffAsync sets the source to null this does nothing, so a stopping backend
            // loop cannot publish a port.
            if (_backendPortTcs == null) return;
            // only set the first time; ignore duplicates or late updates
            if (!_backendPortTcs.Task.IsCompleted)
            {
                try { _backendPortTcs.SetResult(value); } catch { /* already set by racers */ }
            }
        }

        private void TrySetBackendBaseUrl(string? url, int port)
        {
            // Reads the field once into a local so the check and the SetResult call use the same
            // source even if TurnOffAsync clears the field in between.
            var tcs = _backendBaseUrlTcs;
            if (tcs is null || tcs.Task.IsCompleted) return;

            var normalized = NormalizeBackendBaseUrl(url, port);

            try
            {
                tcs.SetResult(normalized);
            }
            catch
            {
                // Another thread won the first completion race; the observed URL stays authoritative.
            }
        }

        private static string NormalizeBackendBaseUrl(string? url, int port)
        {
            var observed = string.IsNullOrWhiteSpace(url) ? string.Empty : url!.TrimEnd('/');
            if (!string.IsNullOrEmpty(observed))
                return observed;

            var p = port > 0 ? port : 0;
            return $"https://localhost:{p}";
        }

        /// <summary>
        /// Tries to extract a human-readable text from a description or similar property.
        /// </summary>
        private static string Safe(object ev)
    {
        // Property names are tried in this order and the first non-blank string wins, so an event
        // with both Details and Message yields Details; otherwise ToString or the type name is
        // used.
        var props = new[] { "Details", "Message", "ErrorText", "Reason", "Text", "Description" };
        var t = ev.GetType();
        foreach (var p in props)
        {
            var pi = t.GetProperty(p);
            if (pi != null && pi.PropertyType == typeof(string))
            {
                var v = (string?)pi.GetValue(ev);
                if (!string.IsNullOrWhiteSpace(v)) return v!;
            }
        }
        return ev.ToString() ?? t.Name;
    }

    private static string FormatDiag(string? file, int? line, int? col, string? code, string message)
    {
        // "src/App.tsx", 12, 3, "TS2304", "Cannot find name." gives "src/App.tsx(12,3): Cannot
        // find name. TS2304"; without a positive line the result is "src/App.tsx: Cannot find
        // name. TS2304", and without a file it is just the message and code.
        var location = (file ?? "").Trim();
        if (!string.IsNullOrEmpty(location) && line is > 0)
        {
            location += $"({line}";
            if (col is > 0) location += $",{col}";
            location += ")";
        }
        var codePart = string.IsNullOrWhiteSpace(code) ? "" : " " + code;
        return location + (string.IsNullOrWhiteSpace(location) ? "" : ": ") + message + codePart;
    }

    /// <summary>Shallow equality for status snapshots (for stream coalescing). Covers nested subsystem fields and list contents.</summary>
    private static bool DeepEqual(AppRunStatusDto? a, AppRunStatusDto? b)
    {
        // Ignores TimestampUtc, both LastEvent texts, problem Column and the next step's
        // Description and Args; lists must match element by element in order.
        if (ReferenceEquals(a, b)) return true;
        if (a is null || b is null) return false;

        var problemsEqual =
            a.Problems.Count == b.Problems.Count &&
            a.Problems.Zip(b.Problems).All(p =>
                p.First.Kind == p.Second.Kind &&
                p.First.Target == p.Second.Target &&
                p.First.Message == p.Second.Message &&
                p.First.File == p.Second.File &&
                p.First.Line == p.Second.Line &&
                p.First.Code == p.Second.Code);

        var checklistEqual = a.Checklist.SequenceEqual(b.Checklist);
        var beLogEqual = a.BackendLogTail.SequenceEqual(b.BackendLogTail);
        var feLogEqual = a.FrontendLogTail.SequenceEqual(b.FrontendLogTail);
        var nextStepEqual =
            (a.NextStep is null && b.NextStep is null) ||
            (a.NextStep is not null && b.NextStep is not null
             && a.NextStep.Label == b.NextStep.Label
             && a.NextStep.Action == b.NextStep.Action);

        return
            a.Overall == b.Overall &&
            a.IsOn == b.IsOn &&
            a.BackendUrl == b.BackendUrl &&
            a.FrontendUrl == b.FrontendUrl &&
            a.BackendPort == b.BackendPort &&
            a.Backend.State == b.Backend.State &&
            a.Frontend.State == b.Frontend.State &&
            a.Backend.RestartCount == b.Backend.RestartCount &&
            a.Frontend.RestartCount == b.Frontend.RestartCount &&
            beLogEqual &&
            feLogEqual &&
            problemsEqual &&
            checklistEqual &&
            nextStepEqual;
    }
    private static bool IsProcessAlive(int pid)
    {
        try
        {
            // GetProcessById throws when no process has that ID, which is reported as not alive.
            using var p = Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch
        {
            return false; // not found or already gone
        }
    }
}
