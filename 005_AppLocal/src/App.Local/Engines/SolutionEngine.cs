/*
 * Prepares, starts and checks local development builds for a .NET backend under Services/App.Api
 * and a React front end under react-app. For running the backend, the code reads the target
 * framework from the project file and falls back to the nearest global.json. It then scans `dotnet
 * --list-sdks` for a matching SDK and points DOTNET_ROOT at it. It also picks a free loopback
 * port, writes it into launchSettings.json and into the front end's .env, and watches a started
 * process's output for ready or error lines. Builds run restore then build, or tsc or npm, and
 * turn the tool output into BuildError lists for the caller.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using App.Local.Accessors;
using App.Local.Utilities;
using App.Local.Utilities.Helpers;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic.BuildRun;
using Contracts.Dto;
using LibGit2Sharp;
using Microsoft.AspNetCore.Mvc.Infrastructure;

namespace App.Local.Engines;

/// <summary>
/// Holds no per-call state beyond the injected executor, so one instance can serve several
/// projects, since every method takes its paths as arguments.
/// </summary>
public class SolutionEngine
{
    /// <summary>
    /// MSBuild env vars that dotnet run sets itself. Removing inherited ones prevents
    /// cross-version conflicts when multiple .NET versions are installed.
    /// </summary>
    private static readonly string[] MsbuildEnvVars =
    [
        "MSBUILD_EXE_PATH",
        "MSBuildSDKsPath",
        "MSBuildExtensionsPath",
        "VisualStudioVersion"
    ];

    /// <summary>
    /// Used only by the React and npm methods; it hands back the exit code, standard output and
    /// standard error as separate collections, unlike the private RunProcessAsync below, which
    /// merges both streams into one list.
    /// </summary>
    private readonly ProcessExecutorAccessor _executor;

    public SolutionEngine(ProcessExecutorAccessor executor)
    {
        _executor = executor;
    }

    /// <summary>
    /// Edits only the start info's own environment block, which starts as a copy of the current
    /// process environment, so the host process keeps its variables. Keys that are absent are
    /// skipped.
    /// </summary>
    private void RemoveMsbuildEnv(ProcessStartInfo psi)
    {
        foreach (var key in MsbuildEnvVars)
            if (psi.EnvironmentVariables.ContainsKey(key))
                psi.EnvironmentVariables.Remove(key);
    }

    /// <summary>
    /// Builds the start info but does not start it. The SDK version comes from the csproj first,
    /// then from global.json, for example TargetFramework net8.0 gives "8.0". When neither yields a
    /// version, no SDK lookup happens and plain `dotnet` from PATH is used with its defaults.
    /// </summary>
    public ProcessStartInfo GetBackendRunProcessStartInfo(string projectRootPath, Action<LogEntryDto> onLog)
    {
        var workingDir = Path.GetFullPath(projectRootPath);
        // The backend project location is fixed relative to the root:
        // <root>/Services/App.Api/App.Api.csproj.
        var projectPath = Path.Combine(workingDir, "Services", "App.Api", "App.Api.csproj");

        var targetFramework = GetBackendTargetFrameworkFromCsproj(projectPath);
        string? requiredMajorMinor = null;
        if (!string.IsNullOrEmpty(targetFramework))
            requiredMajorMinor = ExtractDotNetMajorMinorVersion(targetFramework);

        // Reached when the csproj is missing, has no framework element, or its framework does not
        // match the expected "net…" pattern.
        if (string.IsNullOrEmpty(requiredMajorMinor))
            requiredMajorMinor = GetBackendExpectedSdkVersion(workingDir);

        var startInfo = new ProcessStartInfo
        {
            FileName = "dotnet",
            Arguments = $"run --project \"{projectPath}\"",
            WorkingDirectory = workingDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // Done before DOTNET_ROOT is set below, so only the inherited MSBuild settings are
        // stripped and the added ones survive.
        RemoveMsbuildEnv(startInfo);

        if (!string.IsNullOrEmpty(requiredMajorMinor))
        {
            // The first installed SDK whose version starts with the required major.minor decides
            // the root; later, possibly newer, matches are not considered.
            var found = DetectInstalledDotnetSdk(requiredMajorMinor, out var foundDotnetRoot, out var matchingSdkVersion);
            // A missing SDK is only reported through onLog; the start info is still returned and
            // the caller decides whether to start it.
            if (!found)
                onLog(new LogEntryDto
                {
                    Timestamp = DateTime.UtcNow,
                    Severity = "Error",
                    Message =
                        $"Required .NET SDK {requiredMajorMinor}.x not found in any installed sdk directory. Please install the correct version."
                });
            else
            {
                // DOTNET_ROOT is the folder above the listed sdk directory, and LatestPatch lets
                // the runtime roll forward only to a newer patch of the same major.minor.
                startInfo.EnvironmentVariables["DOTNET_ROOT"] = foundDotnetRoot;
                startInfo.EnvironmentVariables["DOTNET_ROLL_FORWARD"] = "LatestPatch";
                onLog(new LogEntryDto
                {
                    Timestamp = DateTime.UtcNow, Severity = "Info",
                    Message = $"Using .NET SDK {matchingSdkVersion} from '{foundDotnetRoot}'."
                });
            }
        }

        return startInfo;
    }

    /// <summary>
    /// Returns true with both outputs filled for the first match, otherwise false with both left
    /// empty. Any exception, including `dotnet` not being on PATH, is swallowed and reported as not
    /// found.
    /// </summary>
    private bool DetectInstalledDotnetSdk(string majorMinor, out string dotnetRoot, out string matchingSdkVersion)
    {
        dotnetRoot = string.Empty;
        matchingSdkVersion = string.Empty;

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "dotnet",
                Arguments = "--list-sdks",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            var proc = new Process { StartInfo = psi };
            proc.Start();

            string? line;
            // Expects lines shaped like "8.0.100 [/usr/share/dotnet/sdk]". Only exactly three
            // numeric parts followed by a space match, so a version with a suffix after the third
            // number is skipped.
            var regex = new Regex(@"^(?<ver>\d+\.\d+\.\d+) \[(?<path>[^\]]+)\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

            while ((line = proc.StandardOutput.ReadLine()) != null)
            {
                var m = regex.Match(line);
                if (!m.Success) continue;

                var ver = m.Groups["ver"].Value;
                // The trailing dot keeps "8.1" from matching "8.10.1", while "8.0" still matches
                // "8.0.404".
                if (!ver.StartsWith(majorMinor + ".")) continue;

                var basePath = m.Groups["path"].Value;
                // Trimming the final separator makes GetDirectoryName step above the sdk folder,
                // so "/usr/share/dotnet/sdk/" gives "/usr/share/dotnet"; if there is no parent the
                // listed path itself is kept.
                var parent = Path.GetDirectoryName(basePath.TrimEnd(Path.DirectorySeparatorChar));
                dotnetRoot = parent ?? basePath;
                matchingSdkVersion = ver;

                // Returns without reading the rest of the listing; the wait is capped at one
                // second either way.
                proc.WaitForExit(1000);
                return true;
            }

            proc.WaitForExit(1000);
        }
        catch
        {
            // ignore detection errors and fallback to no install check.
        }

        return false;
    }

    /// <summary>
    /// Returns null only when the file is missing or no framework element is found; malformed XML
    /// makes XDocument.Load throw, and that exception is not caught here. For "net8.0;net9.0" in
    /// TargetFrameworks the result is "net8.0".
    /// </summary>
    public string? GetBackendTargetFrameworkFromCsproj(string csprojPath)
    {
        if (!File.Exists(csprojPath)) return null;

        var xml = XDocument.Load(csprojPath);
        // Using the root's own namespace lets the same lookup work for project files with the
        // MSBuild XML namespace and for SDK-style files that have none.
        var ns = xml.Root?.Name.Namespace ?? XNamespace.None;

        var targetFramework = xml.Descendants(ns + "TargetFramework")
            .Select(e => e.Value.Trim())
            .FirstOrDefault();
        // An empty or whitespace TargetFramework element counts as absent and falls through to
        // TargetFrameworks.
        if (!string.IsNullOrEmpty(targetFramework)) return targetFramework;

        // Entries of every TargetFrameworks element are flattened in document order, and only the
        // first entry is used.
        var multipleValues = xml.Descendants(ns + "TargetFrameworks")
            .SelectMany(e => e.Value.Split(';').Select(f => f.Trim()));

        return multipleValues.FirstOrDefault();
    }

    /// <summary>
    /// Returns "major.minor" when the version has two or more parts and the bare number when it has
    /// one. Examples: "net8.0" gives "8.0", "netcoreapp3.1" gives "3.1", "net8.0-windows" gives
    /// "8.0", and "net48" gives "48". Input without the "net" prefix gives null.
    /// </summary>
    public static string? ExtractDotNetMajorMinorVersion(string tfm)
    {
        if (string.IsNullOrWhiteSpace(tfm)) return null;

        var match = new Regex(@"^(net(?:coreapp|standard)?)(?<version>\d+(?:\.\d+)*)(?:[\w\-.]*)?",
            RegexOptions.IgnoreCase).Match(tfm);
        if (match.Success)
        {
            var version = match.Groups["version"].Value;
            var parts = version.Split('.');
            if (parts.Length >= 2)
                return parts[0] + "." + parts[1];
            if (parts.Length == 1)
                return parts[0];
        }

        return null;
    }


    /// <summary>
    /// Walks from workingDir up to the filesystem root and uses the first global.json that has a
    /// non-empty sdk.version. A file that fails to read or parse, or lacks that property, is
    /// skipped and the search moves to the parent. For "8.0.404" the result is "8.0".
    /// </summary>
    public string? GetBackendExpectedSdkVersion(string workingDir)
    {
        var dir = new DirectoryInfo(workingDir);
        while (dir != null)
        {
            var globalJson = Path.Combine(dir.FullName, "global.json");
            if (File.Exists(globalJson))
            {
                try
                {
                    var json = File.ReadAllText(globalJson);
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("sdk", out var sdk) &&
                        sdk.TryGetProperty("version", out var verProp))
                    {
                        var ver = verProp.GetString();
                        if (!string.IsNullOrEmpty(ver))
                        {
                            var parts = ver.Split('.');
                            if (parts.Length >= 2) return parts[0] + "." + parts[1];
                            if (parts.Length == 1) return parts[0];
                        }
                    }
                }
                catch
                {
                }
            }

            dir = dir.Parent;
        }

        return null;
    }

    /// <summary>
    /// Tries to find a free TCP port, starting from startPort and incrementing until one is available.
    /// </summary>
    public int FindFreePort(int startPort = 5123, int maxPort = 65535)
    {
        // Probes ports one by one in ascending order and returns the first that can be bound on
        // loopback. With the defaults, the scan starts at 5123; if every port up to maxPort is
        // taken, it throws.
        for (var port = startPort; port <= maxPort; port++)
            if (IsPortAvailable(port))
                return port;

        throw new Exception($"No free ports found between {startPort} and {maxPort}");
    }

    private bool IsPortAvailable(int port)
    {
        try
        {
            var listener = new TcpListener(System.Net.IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// Patches backend launchSettings.json with new values.
    /// </summary>
    public void PatchBackendLaunchSettings(string projectRoot, int backendPort)
    {
        // Throws rather than creating the file, so the backend project must already have
        // Properties/launchSettings.json.
        var filePath = Path.Combine(projectRoot, "Services", "App.Api", "Properties", "launchSettings.json");

        if (!File.Exists(filePath))
            throw new FileNotFoundException("launchSettings.json not found", filePath);

        var json = File.ReadAllText(filePath);

        // Parse with JsonNode (allows trailing commas)
        var root = JsonNode.Parse(json, null,
            new JsonDocumentOptions
            {
                AllowTrailingCommas = true
            });
        // Parse returns null for a document that is the JSON literal null.
        if (root == null) throw new Exception("Unable to parse launchSettings.json");

        // An absent profiles section is created empty so the https profile below always has a
        // parent.
        if (root["profiles"] == null)
            root["profiles"] = new JsonObject();

        var profiles = root["profiles"]!;

        if (profiles["https"] == null)
            profiles["https"] = new JsonObject
            {
                ["commandName"] = "Project",
                ["dotnetRunMessages"] = true,
                ["launchBrowser"] = true,
                ["launchUrl"] = "swagger",
                ["applicationUrl"] = $"https://localhost:{backendPort}",
                ["environmentVariables"] = new JsonObject
                {
                    ["ASPNETCORE_ENVIRONMENT"] = "Development"
                }
            };
        else
            profiles["https"]!["applicationUrl"] = $"https://localhost:{backendPort}";

        // The whole document is rewritten indented, so trailing commas accepted on read are not
        // written back.
        var updatedJson = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(filePath, updatedJson);
    }

    /// <summary>
    /// Reads the backend launchSettings.json and returns the port for the https profile (default),
    /// or null if the file or port cannot be found.
    /// </summary>
    public int? GetBackendPortFromLaunchSettings(string projectRoot, string profileName = "https")
    {
        // Returns null when the file, the profiles section, the profile or its applicationUrl is
        // missing or blank. Invalid JSON or a malformed URL makes the parse or the Uri constructor
        // throw instead.
        var filePath = Path.Combine(projectRoot, "Services", "App.Api", "Properties", "launchSettings.json");

        if (!File.Exists(filePath))
            return null;

        var json = File.ReadAllText(filePath);
        var root = JsonNode.Parse(json, null,
            new JsonDocumentOptions { AllowTrailingCommas = true });

        if (root == null || root["profiles"] == null)
            return null;

        var profile = root["profiles"]?[profileName];
        if (profile == null)
            return null;

        var applicationUrl = profile["applicationUrl"]?.ToString();
        if (string.IsNullOrWhiteSpace(applicationUrl))
            return null;

        // It may contain multiple URLs separated by ';'. Use first one.
        var firstUrl = applicationUrl.Split(';').FirstOrDefault();
        if (string.IsNullOrWhiteSpace(firstUrl)) return null;

        var uri = new Uri(firstUrl);
        return uri.Port;
    }

    /// <summary>
    /// Reads .env and updates VITE_API_URL while preserving existing variables.
    /// </summary>
    public void PatchFrontendEnvPreserveVars(string projectRoot, int backendPort)
    {
        // The API address written for Vite always uses https on localhost, to match the profile
        // patched above.
        var filePath = Path.Combine(projectRoot, "react-app", ".env");
        var apiUrl = $"https://localhost:{backendPort}";
        var key = "VITE_API_URL";

        var lines = new List<string>();

        if (File.Exists(filePath))
            lines.AddRange(File.ReadAllLines(filePath));

        var found = false;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // Matching ignores leading whitespace and letter case, and only the first matching
            // line is replaced; any later duplicate of the key is left untouched. The rewritten
            // line loses its leading whitespace.
            if (line.TrimStart().StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                lines[i] = $"{key}={apiUrl}";
                found = true;
                break;
            }
        }

        // Appended at the end when absent. A missing .env is created, but the react-app folder
        // itself must exist or the write throws.
        if (!found)
            lines.Add($"{key}={apiUrl}");

        File.WriteAllLines(filePath, lines);
    }

    /// <summary>
    /// Both streams go into one list in the order their events fire, so stdout and stderr lines can
    /// interleave. Empty lines are dropped from the list and from logging, stdout is logged as Info
    /// and stderr as Error. MSBuild variables are stripped as for the backend run.
    /// </summary>
    private async Task<(int ExitCode, List<string> OutputLines)> RunProcessAsync(string command, string args,
        string workingDir, Action<LogEntryDto> onLog)
    {
        var psi = new ProcessStartInfo(command, args)
        {
            WorkingDirectory = workingDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        RemoveMsbuildEnv(psi);

        var lines = new List<string>();
        using var proc = new Process { StartInfo = psi };

        proc.OutputDataReceived += (s, e) =>
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                lines.Add(e.Data);
                onLog(new LogEntryDto { Timestamp = DateTime.UtcNow, Severity = "Info", Message = e.Data });
            }
        };

        proc.ErrorDataReceived += (s, e) =>
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                lines.Add(e.Data);
                onLog(new LogEntryDto { Timestamp = DateTime.UtcNow, Severity = "Error", Message = e.Data });
            }
        };

        proc.Start();
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        await proc.WaitForExitAsync();

        return (proc.ExitCode, lines);
    }

    /// <summary>
    /// Runs in workingDir, so a global.json on that path affects which SDK answers. The raw output
    /// is discarded through a no-op log and only a summary is logged. A non-zero exit gives a
    /// warning and null, and a zero exit with no output gives "(unknown)".
    /// </summary>
    public async Task<string?> GetAndLogDotNetVersionAsync(string workingDir, Action<LogEntryDto> onLog)
    {
        // 'dotnet --version' prints the currently active SDK version
        var (exitCode, outputLines) =
            await RunProcessAsync("dotnet", "--version", workingDir, _ => { /* suppress raw logging */ });

        if (exitCode != 0)
        {
            onLog(new LogEntryDto { Timestamp = DateTime.UtcNow, Severity = "Warning", Message = "Unable to detect .NET SDK version." });
            return null;
        }

        var version = outputLines.FirstOrDefault()?.Trim() ?? "(unknown)";

        // Log ONLY the SDK version (no raw CLI noise)
        onLog(new LogEntryDto { Timestamp = DateTime.UtcNow, Severity = "Info", Message = $"Using .NET SDK version: {version}" });

        return version;
    }

    /// <summary>
    /// Returns a ProcessStartInfo for running the React development server using npm run dev.
    /// </summary>
    public ProcessStartInfo GetFrontendRunProcessStartInfo(string frontEndRootPath)
    {
        // On Windows npm is started through `cmd.exe /c`, because npm there is a command script
        // rather than an executable, and starting without the shell does not find it by bare name.
        var isWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        return new ProcessStartInfo
        {
            FileName = isWindows ? "cmd.exe" : "npm",
            Arguments = isWindows ? "/c npm run dev" : "run dev",
            WorkingDirectory = frontEndRootPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
    }

    /// <summary>
    /// Waits until either:
    /// - the process prints a "ready" line (returns true)
    /// - the process prints an error line (returns false)
    /// - no readiness happens within timeout (returns false)
    /// </summary>
    public async Task<bool> MonitorProcessForReadyAsync(Process process,
        Func<string, bool> readyDetector,
        Func<string, bool> errorDetector,
        int timeoutMs = 10000)
    {
        // Only the first TrySetResult counts, so once a line decides the outcome, later lines are
        // ignored.
        var tcs = new TaskCompletionSource<bool>();

        try
        {
            void Handler(object? s, DataReceivedEventArgs e)
            {
                if (e.Data == null) return;

                // The error check runs first, so a line matching both detectors counts as a
                // failure.
                if (errorDetector(e.Data))
                {
                    tcs.TrySetResult(false);
                    return;
                }

                if (readyDetector(e.Data))
                    tcs.TrySetResult(true);
            }

            // The handlers see data only once the caller has called BeginOutputReadLine and
            // BeginErrorReadLine on the process. Lines printed before this subscription are
            // missed.
            process.OutputDataReceived += Handler;
            process.ErrorDataReceived += Handler;

            // On timeout the method returns false but leaves the process running; stopping it is
            // the caller's job.
            var delayTask = Task.Delay(timeoutMs);
            var completed = await Task.WhenAny(tcs.Task, delayTask);

            // Unsubscribe once we are done.
            process.OutputDataReceived -= Handler;
            process.ErrorDataReceived -= Handler;

            if (completed != tcs.Task)
                return false;

            // Reading Result cannot block here, because WhenAny has just shown the task is
            // complete.
            return tcs.Task.Result;
        } catch (Exception ex)
        {
            // Any exception, from a detector for example, is written to the console and turns into
            // false.
            Console.WriteLine(ex);
        }

        return false;
    }

    /// <summary>
    /// Restore and build run in sequence in the backend project folder, and each streams its lines
    /// to onLog as they arrive. A failed restore ends the call before the build. Only
    /// error-severity entries are returned, and warnings are parsed but dropped.
    /// </summary>
    public async Task<BuildResult> BuildDotNetApp(BuildRunRequestDto request, Action<LogEntryDto>? onLog = null)
    {
        // Allow callers to omit callback (tests, direct invocation)
        onLog ??= entry => Console.WriteLine($"[{entry.Timestamp:O}] {entry.Severity}: {entry.Message}");
        
        string projectRoot;
        try
        {
            // Only a LibGit2SharpException falls back to the current directory; other exceptions
            // from the root lookup propagate.
            projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
        }
        catch (LibGit2Sharp.LibGit2SharpException ex)
        {
            onLog(new LogEntryDto
            {
                Timestamp = DateTime.UtcNow,
                Severity = "Warning",
                Message = $"Git root detection failed: {ex.Message}. Falling back to current directory."
            });
            projectRoot = Directory.GetCurrentDirectory();
        }

        var projectPath = Path.Combine(projectRoot, "Services", "App.Api");

        // A missing project folder is raised as an exception rather than returned as a failed
        // BuildResult.
        if (!Directory.Exists(projectPath))
            throw new DirectoryNotFoundException($"Build path not found: {projectPath}");

        // The detected version is only logged; a failure here gives a warning and the build
        // continues.
        await GetAndLogDotNetVersionAsync(projectPath, onLog);

        var restoreResult = await RunProcessAsync("dotnet", "restore --verbosity quiet", projectPath, onLog);
        onLog(new LogEntryDto
        {
            Timestamp = DateTime.UtcNow,
            Severity = restoreResult.ExitCode == 0 ? "Info" : "Error",
            Message = $"restore exited with code {restoreResult.ExitCode}"
        });

        // The returned errors come from restore output only, so the list can be empty while
        // Succeeded is still false when no line matches the pattern.
        if (restoreResult.ExitCode != 0)
        {
            // The full restore output is logged a second time as one multi-line entry, after each
            // line was already logged during the run.
            onLog(new LogEntryDto
            {
                Timestamp = DateTime.UtcNow,
                Severity = "Error",
                Message = "Restore output:\n" + string.Join("\n", restoreResult.OutputLines)
            });

            var restoreErrors = ParseDotNetBuildErrors(restoreResult.OutputLines).Where(i => i.Severity == ErrorSeverity.Error).ToList();
            return new BuildResult
            {
                Succeeded = false,
                Errors = restoreErrors
            };
        }

        var buildResult = await RunProcessAsync("dotnet", "build --verbosity quiet", projectPath, onLog);
        onLog(new LogEntryDto
        {
            Timestamp = DateTime.UtcNow,
            Severity = buildResult.ExitCode == 0 ? "Info" : "Error",
            Message = $"build exited with code {buildResult.ExitCode}"
        });


        var output = ParseDotNetBuildErrors(buildResult.OutputLines);
        var errors = output.Where(i => i.Severity == ErrorSeverity.Error).ToList();

        // Each parsed error is logged again in "file(line,col): message (code)" form, on top of
        // the raw line already logged by RunProcessAsync.
        foreach (var error in errors)
        {
            onLog(new LogEntryDto
            {
                Timestamp = DateTime.UtcNow,
                Severity = "Error",
                Message = $"{error.FilePath}({error.Line},{error.Column}): {error.Message} ({error.ErrorCode})"
            });
        }

        // Both signals must agree: exit code 0 with an error line in the output still counts as
        // failed.
        var buildSucceeded = buildResult.ExitCode == 0 && !errors.Any();

        return new BuildResult
        {
            Succeeded = buildSucceeded,
            Errors = errors
        };
    }

    /// <summary>
    /// Passing null selects the overload above, which then swaps in its console logger.
    /// </summary>
    public async Task<BuildResult> BuildDotNetApp(BuildRunRequestDto request)
    {
        return await BuildDotNetApp(request, null);
    }

    /// <summary>
    /// Unlike the .NET build there is no fallback when the project root lookup throws. The compiler
    /// runs in react-app and both streams are parsed together.
    /// </summary>
    public async Task<BuildResult> BuildReactApp(BuildRunRequestDto request)
    {
        var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
        var reactPath = Path.Combine(projectRoot, "react-app");

        var (exitCode, outputLines, errorLines) = await _executor.RunProcessAsync("npx", "tsc", reactPath); 
        
        var combined = outputLines.Concat(errorLines).ToList();
        var errors = ParseReactBuildErrors(combined);

        // Parsed warnings stay in Errors, but only error-severity entries and the exit code decide
        // success.
        var buildSucceeded = exitCode == 0 && !errors.Any(e => e.Severity == ErrorSeverity.Error);

        return new BuildResult
        {
            Succeeded = buildSucceeded,
            Errors = errors
        };
    }


    public async Task<List<BuildError>> CheckTypeScriptErrors(string workingDirectory)
    {
        var (exitCode, outputLines, errorLines) =
            await _executor.RunProcessAsync("npm", "run check-ts", workingDirectory);

        var combined = outputLines.Concat(errorLines).ToList();

        var errors = new List<BuildError>();

        // Typical tsc error pattern:
        // path/to/file.ts(10,15): error TS6133: 'x' is declared but its value is never read.
        var tsRegex =
            new Regex(
                @"^(?<filePath>.*)\((?<line>\d+),(?<col>\d+)\):\s+error\s+TS(?<code>\d+):\s+(?<message>.*)",
                RegexOptions.IgnoreCase);

        // Stdout lines are checked before stderr lines, so the list keeps that order rather than
        // the order they were printed.
        foreach (var line in combined)
        {
            var match = tsRegex.Match(line);
            if (!match.Success) continue;

            errors.Add(new BuildError
            {
                FilePath = match.Groups["filePath"].Value,
                Line = int.Parse(match.Groups["line"].Value),
                Column = int.Parse(match.Groups["col"].Value),
                ErrorCode = "TS" + match.Groups["code"].Value,
                Message = match.Groups["message"].Value,
                Severity = ErrorSeverity.Error
            });
        }

        return errors;
    }

    /// <summary>
    /// Success depends only on the exit code. The returned list holds all npm errors first, then
    /// all warnings, rather than their printed order.
    /// </summary>
    public async Task<BuildResult> InstallReactDependencies(string workingDirectory)
    {
        var reactPath = Path.Combine(workingDirectory, "react-app");
        var (exitCode, outputLines, errorLines) = await _executor.RunProcessAsync("npm", "install", reactPath);

        var combined = outputLines.Concat(errorLines).ToList();

        // Parse npm warnings/errors for UI presentation.
        // Typical npm error lines begin with "npm ERR!" and warnings with "npm WARN".
        var npmErrRegex = new Regex(@"npm ERR!\s+(?<error>.*)", RegexOptions.IgnoreCase);
        // Neither pattern is anchored, so the prefix may appear anywhere in the line; the text
        // after it becomes the message.
        var npmWarnRegex = new Regex(@"npm WARN\s+(?<warn>.*)", RegexOptions.IgnoreCase);

        var npmErrors = new List<BuildError>();
        var npmWarnings = new List<BuildError>();

        foreach (var line in combined)
        {
            var errMatch = npmErrRegex.Match(line);
            // A line that matches the error pattern is never checked for the warning pattern.
            if (errMatch.Success)
            {
                npmErrors.Add(new BuildError
                {
                    FilePath = null,
                    Line = 0,
                    Column = 0,
                    ErrorCode = "npm ERR",
                    Message = errMatch.Groups["error"].Value,
                    Severity = ErrorSeverity.Error
                });
                continue;
            }

            var warnMatch = npmWarnRegex.Match(line);
            if (warnMatch.Success)
            {
                npmWarnings.Add(new BuildError
                {
                    FilePath = null,
                    Line = 0,
                    Column = 0,
                    ErrorCode = "npm WARN",
                    Message = warnMatch.Groups["warn"].Value,
                    Severity = ErrorSeverity.Warning
                });
            }
        }

        return new BuildResult
        {
            Succeeded = exitCode == 0,
            Errors = npmErrors.Concat(npmWarnings).ToList()
        };
    }

    /// <summary>
    /// The file part cannot contain "(" and each separator must be exactly one space. The severity
    /// word is mapped by case-insensitive name onto ErrorSeverity, so "error" becomes Error; a word
    /// with no matching member makes Enum.Parse throw.
    /// </summary>
    private List<BuildError> ParseReactBuildErrors(IEnumerable<string> lines)
    {
        // Example: src/App.tsx(10,15): error TS1005: ';' expected.
        var errors = new List<BuildError>();
        var regex = new Regex(
            @"^(?<file>[^(\r\n]+)\((?<line>\d+),(?<col>\d+)\): (?<severity>\w+) TS(?<code>\d+): (?<msg>.*)");

        foreach (var line in lines)
        {
            var match = regex.Match(line);
            if (!match.Success) continue;

            errors.Add(new BuildError
            {
                FilePath = match.Groups["file"].Value,
                Line = int.Parse(match.Groups["line"].Value),
                Column = int.Parse(match.Groups["col"].Value),
                Severity = Enum.Parse<ErrorSeverity>(match.Groups["severity"].Value, true),
                ErrorCode = "TS" + match.Groups["code"].Value,
                Message = match.Groups["msg"].Value
            });
        }

        return errors;
    }
    
    private List<BuildError> ParseDotNetBuildErrors(IEnumerable<string> lines)
    {
        // Example: Program.cs(10,15): error CS1002: ; expected
        var errors = new List<BuildError>();
        var regex = new Regex(
            @"^(?<file>[^(\r\n]+)\((?<line>\d+),(?<col>\d+)\): (?<severity>error|warning) (?<code>\S+): (?<msg>.*)", RegexOptions.IgnoreCase);

        foreach (var line in lines)
        {
            var match = regex.Match(line);
            if (!match.Success) continue;

            errors.Add(new BuildError
            {
                FilePath = match.Groups["file"].Value,
                Line = int.Parse(match.Groups["line"].Value),
                Column = int.Parse(match.Groups["col"].Value),
                Severity = (match.Groups["severity"].Value.ToLower() == "error") ? ErrorSeverity.Error : ErrorSeverity.Warning,
                ErrorCode = match.Groups["code"].Value,
                Message = match.Groups["msg"].Value
            });
        }

        return errors;
    }
}
