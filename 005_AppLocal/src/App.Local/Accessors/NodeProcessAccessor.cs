/*
 * Locates a Node.js install under the user profile's Tools/node folder and runs child processes
 * from it: npm install and other npm commands, a bundled frontend-runner script that hosts the
 * react-app dev server, a one-shot TypeScript check script, Electron, and mermaid-cli through npx.
 * ToolsNodeRoot picks the highest node-v* folder, and the GetTools* methods build executable paths
 * from it; the Prepare*Psi helpers wrap those paths (through cmd.exe on Windows), put the tool
 * folder first on PATH and set FORCE_COLOR. RunFrontendAsync and
 * EnsureDependenciesAndTypecheckAsync first run EnsureNodeToolsInstalled and NeedsInstall, install
 * packages when needed, then start their script and attach it to a job through ProcessUtilities.
 * RunFrontendAsync turns the dev server's output lines into a stream of typed events, reading JSON
 * lines from the runner script and grouping errors found in plain text into rebuild cycles.
 */
using System.Collections;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Domain.Logic.BuildRun;

namespace App.Local.Accessors
{
    /// <summary>
    /// Every member is static except InstallDependencies and TryRenderMermaidAsync, so instances
    /// carry no state; the data each run shares lives in locals and closures inside that method.
    /// </summary>
    public class NodeProcessAccessor
    {
        // ---------- Helpers ----------
        // Simple ANSI stripper for display/parsing
        private static readonly Regex AnsiRx = new(@"\x1B\[[0-9;]*[A-Za-z]", RegexOptions.Compiled);

        /// <summary>
        /// Matches http or https URLs up to the first whitespace, quote or angle bracket, so a URL
        /// wrapped in quotes or tags ends before the closing character.
        /// </summary>
        private static readonly Regex HttpUrlRx = new(@"https?:\/\/[^\s""'<>]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);


        /// <summary>
        /// Matched as case-insensitive substrings, so "VITE v5.0.0 ready in 300 ms" hits both "VITE
        /// v" and "ready in"; RunFrontendAsync only acts on them after an error has been seen in
        /// the current cycle.
        /// </summary>
        private static readonly string[] SuccessMarkers = new[]
        {
            "Found 0 errors",
            "No issues found",
            "VITE v",
            "ready in",
            "compiled successfully",
            "hmr update",
            "build completed",
        };

        /// <summary>
        /// Matches linter rows in "path:line:col  error|warning ..." form that start with a
        /// non-space character, e.g. "src/App.tsx:3:7  warning  Unexpected any"; indented lines
        /// such as stack frames do not match.
        /// </summary>
        private static readonly Regex EslintRowRx =
            new(@"^[^\s].*?:\d+:\d+\s+(error|warning)\b.*", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Needs the "[plugin: vite:checker]" tag plus, later on the same line, a TS code of 3 to 5
        /// digits (e.g. TS2322), "TypeScript error" or "problems found".
        /// </summary>
        private static readonly Regex ViteCheckerRx =
            new(@"\[plugin:\s*vite:checker\].*?(TS\d{3,5}|TypeScript error|problems found)",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Anchored at the line start after optional whitespace, so these words only open a new
        /// cycle when they begin the line; "hmr update" and "vite v" also appear in SuccessMarkers,
        /// so one line can both open a cycle and clear it.
        /// </summary>
        private static readonly Regex RecompileStartRx =
            new(@"^\s*(file change detected|compiling|building|bundle|bundling|hmr update|vite v\d|restarting dev server)",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Unanchored, so "hmr update" anywhere in a line counts as a hot reload once the frontend
        /// has started.
        /// </summary>
        private static readonly Regex HotReloadLineRx =
            new(@"hmr update", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Null and empty strings come back unchanged; other strings lose every CSI escape such as
        /// the colour codes that FORCE_COLOR=1 causes the child tools to emit.
        /// </summary>
        private static string StripAnsi(string s) =>
            string.IsNullOrEmpty(s) ? s : AnsiRx.Replace(s, "");

        private static ILocalizer ResolveLocalizer(ILocalizer? localizer)
        {
            // Callers may pass no localizer; one built from the default LanguagePreference stands
            // in so every LocalStringKey lookup still yields text.
            return localizer ?? new Localizer(default(LanguagePreference));
        }

        /// <summary>
        /// Outcome of RunProcessAndCaptureAsync: Started is false when the process could not be
        /// launched, and ExitCode is -1 when it had still not exited after the final wait.
        /// </summary>
        private sealed class ProcResult
        {
            public bool Started { get; init; }
            public bool Completed { get; init; }
            public int ExitCode { get; init; }
            /// <summary>
            /// Stdout and Stderr hold every captured line with a line terminator after each one;
            /// they are empty, not null, when nothing was read.
            /// </summary>
            public string Stdout { get; init; } = string.Empty;
            public string Stderr { get; init; } = string.Empty;
        }

        private static bool TryExtractFrontendUrl(string line, out string url)
        {
            url = string.Empty;
            if (string.IsNullOrWhiteSpace(line))
                return false;

            // Colour codes are stripped first because they can sit right against the URL and would
            // otherwise become part of the match.
            var clean = StripAnsi(line).Trim();
            if (clean.Length == 0)
                return false;

            var matches = HttpUrlRx.Matches(clean);
            foreach (Match m in matches)
            {
                // Trailing slashes and backslashes are dropped before parsing so that the same
                // server printed with and without a trailing slash yields one value.
                var candidate = m.Value.TrimEnd('/', '\\');
                // Matches that are not valid absolute URIs are skipped and the next one in the
                // line is tried.
                if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri))
                    continue;

                // Only treat local/dev-server style URLs as the frontend URL.
                if (!IsLikelyDevServerUrl(uri, clean))
                    continue;

                // Only the first accepted URL is returned; later URLs on the same line are
                // ignored.
                url = NormalizeFrontendUrl(uri);
                return true;
            }

            return false;
        }

        private static bool IsLikelyDevServerUrl(Uri uri, string contextLine)
        {
            // Uri.IsLoopback covers localhost, 127.x addresses and ::1.
            if (uri.IsLoopback)
                return true;

            if (string.Equals(uri.Host, "0.0.0.0", StringComparison.OrdinalIgnoreCase))
                return true;

            // Common dev server labels (language-agnostic hints)
            var ctx = contextLine ?? string.Empty;
            // The label checks are case-insensitive substring tests on the whole line, not just
            // the text around the URL.
            if (ctx.IndexOf("Local:", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (ctx.IndexOf("Network:", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            // Both words must appear, e.g. "dev server ready at ...", so a line that only says
            // "ready" is not enough.
            if (ctx.IndexOf("ready", StringComparison.OrdinalIgnoreCase) >= 0 && ctx.IndexOf("dev server",
                    StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            return false;
        }

        /// <summary>
        /// Accepts only a JSON object line whose "type" equals "vite-error" (any case) and whose
        /// "message" is a non-blank string; the trimmed message comes back through the out
        /// parameter.
        /// </summary>
        private static bool TryParseFrontendRunnerViteError(string jsonLine, out string message)
        {
            // Assigned before the try so the out parameter is set on every return path, including
            // the catch path.
            message = null;

            try
            {
                // Any line that is not valid JSON throws here and ends in the catch, which makes
                // plain log text a simple false result.
                using var doc = JsonDocument.Parse(jsonLine);
                var root = doc.RootElement;
                if (!root.TryGetProperty("type", out var typeEl))
                    return false;

                var type = typeEl.GetString();
                if (!string.Equals(type, "vite-error", StringComparison.OrdinalIgnoreCase))
                    return false;

                // A message that is missing or not a JSON string (number, object, null) rejects
                // the whole line.
                if (!root.TryGetProperty("message", out var msgEl) || msgEl.ValueKind != JsonValueKind.String)
                    return false;

                // The message is trimmed, so one made only of whitespace falls to the blank check
                // below and is rejected.
                message = (msgEl.GetString() ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(message))
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string NormalizeFrontendUrl(Uri uri)
        {
            // UI-facing normalization: treat wildcard host as loopback.
            var builder = new UriBuilder(uri);
            // Only the exact wildcard host is rewritten; other hosts, port, path and query pass
            // through UriBuilder unchanged.
            if (string.Equals(uri.Host, "0.0.0.0", StringComparison.OrdinalIgnoreCase))
            {
                builder.Host = "localhost";
            }

            // Preserve path/query/port; trim trailing slash for consistency.
            var s = builder.Uri.ToString();
            // Removes every trailing slash from the final text, including the root slash that
            // Uri.ToString adds.
            return s.TrimEnd('/');
        }

        /// <summary>
        /// Same pattern as TryParseFrontendRunnerViteError, but for the runner's "started" line,
        /// which carries the dev server address in "url"; the URL is trimmed but not normalized or
        /// validated.
        /// </summary>
        private static bool TryParseFrontendRunnerStarted(string jsonLine, out string url)
        {
            url = null;

            try
            {
                using var doc = JsonDocument.Parse(jsonLine);
                var root = doc.RootElement;

                if (!root.TryGetProperty("type", out var typeEl))
                    return false;

                var type = typeEl.GetString();
                if (!string.Equals(type, "started", StringComparison.OrdinalIgnoreCase))
                    return false;

                // A missing or non-string "url" rejects the line, so a started event without an
                // address is treated as ordinary output by the caller.
                if (!root.TryGetProperty("url", out var urlEl) || urlEl.ValueKind != JsonValueKind.String)
                    return false;

                url = (urlEl.GetString() ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(url))
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null unless the line is a JSON object with type "diagnostics" and a
        /// "diagnostics" array; an empty array gives an event with an empty list, which callers
        /// read as "no errors".
        /// </summary>
        private static FrontendTypeScriptDiagnosticsEvent? TryParseTsDiagnosticsEvent(string jsonLine)
        {
            try
            {
                using var doc = JsonDocument.Parse(jsonLine);
                var root = doc.RootElement;

                // GetString throws on a non-string "type"; the catch below turns that into null as
                // well.
                if (!root.TryGetProperty("type", out var typeEl))
                    return null;

                var type = typeEl.GetString();
                if (!string.Equals(type, "diagnostics", StringComparison.OrdinalIgnoreCase))
                    return null;

                // An array is required; a diagnostics field that is an object or null means the
                // line is not a diagnostics event.
                if (!root.TryGetProperty("diagnostics", out var diagsEl) || diagsEl.ValueKind != JsonValueKind.Array)
                    return null;

                var list = new List<TypeScriptDiagnostic>();
                foreach (var d in diagsEl.EnumerateArray())
                {
                    // Each optional field becomes null when it is absent or has the wrong JSON
                    // kind, so a partial entry still produces a diagnostic.
                    string? file =
                        d.TryGetProperty("filePath", out var fileEl) && fileEl.ValueKind == JsonValueKind.String
                            ? fileEl.GetString()
                            : null;

                    // GetInt32 throws for numbers that are fractional or outside Int32; because
                    // the catch wraps the whole method, one such entry drops the entire event.
                    int? line = d.TryGetProperty("line", out var lineEl) && lineEl.ValueKind == JsonValueKind.Number
                        ? lineEl.GetInt32()
                        : null;

                    int? column = d.TryGetProperty("column", out var colEl) && colEl.ValueKind == JsonValueKind.Number
                        ? colEl.GetInt32()
                        : null;

                    string? code = d.TryGetProperty("code", out var codeEl) && codeEl.ValueKind == JsonValueKind.String
                        ? codeEl.GetString()
                        : null;

                    string? category =
                        d.TryGetProperty("category", out var catEl) && catEl.ValueKind == JsonValueKind.String
                            ? catEl.GetString()
                            : null;

                    var message = d.TryGetProperty("message", out var msgEl) &&
                                  msgEl.ValueKind == JsonValueKind.String
                        ? (msgEl.GetString() ?? string.Empty)
                        : string.Empty;

                    // Entries without message text are skipped, so an array whose entries all lack
                    // messages produces an empty list and counts as a clean result.
                    if (string.IsNullOrWhiteSpace(message))
                        continue;

                    list.Add(new TypeScriptDiagnostic
                    {
                        FilePath = file,
                        LineNumber = line,
                        ColumnNumber = column,
                        Code = code,
                        Category = category,
                        Message = message.Trim()
                    });
                }

                // The event is created even when filtering emptied the list; the count, not null,
                // then tells callers there are no errors.
                return new FrontendTypeScriptDiagnosticsEvent(list);
            }
            catch
            {
                return null;
            }
        }

        private static string FormatTypeScriptDiagnostic(TypeScriptDiagnostic d, string reactAppDir)
        {
            var file = d.FilePath;
            if (!string.IsNullOrWhiteSpace(file))
            {
                try
                {
                    // Makes the path relative to the react-app folder for shorter output; a file
                    // outside that folder comes back with ".." segments, and if the call throws
                    // the absolute path is kept.
                    file = Path.GetRelativePath(reactAppDir, file);
                }
                catch
                {
                    // keep original
                }
            }

            // Location is "line:col" when both are known, just "line" when only the line is known,
            // and null otherwise; a column without a line is dropped.
            var loc = d.LineNumber.HasValue && d.ColumnNumber.HasValue
                ? $"{d.LineNumber}:{d.ColumnNumber}"
                : d.LineNumber.HasValue
                    ? $"{d.LineNumber}"
                    : null;

            // A blank code is treated as absent so the output never gets a stray " : " fragment.
            var code = string.IsNullOrWhiteSpace(d.Code) ? null : d.Code.Trim();
            var message = (d.Message ?? string.Empty).Trim();
            // The fallback text makes sure the summary is never empty even when the diagnostic had
            // no message.
            if (string.IsNullOrWhiteSpace(message))
                message = "TypeScript error";

            // The branches run from the most to the least complete combination of file, location
            // and code; a location without a file is never printed.
            if (!string.IsNullOrWhiteSpace(file) && !string.IsNullOrWhiteSpace(loc) && !string.IsNullOrWhiteSpace(code))
                return $"{file}:{loc} {code}: {message}";
            if (!string.IsNullOrWhiteSpace(file) && !string.IsNullOrWhiteSpace(loc))
                return $"{file}:{loc}: {message}";
            if (!string.IsNullOrWhiteSpace(file) && !string.IsNullOrWhiteSpace(code))
                return $"{file} {code}: {message}";
            if (!string.IsNullOrWhiteSpace(file))
                return $"{file}: {message}";
            if (!string.IsNullOrWhiteSpace(code))
                return $"{code}: {message}";
            return message;
        }

        /// <summary>
        /// Runs the bundled tsc-once-json.cjs script once in the react-app folder and returns the
        /// first diagnostics payload it prints, together with all cleaned output; started is true
        /// only when such a payload was seen before the process exited.
        /// </summary>
        private static async Task<(
            bool started,
            IReadOnlyList<TypeScriptDiagnostic>? diagnostics,
            string stdout,
            string stderr,
            string? error)>
            RunTypeScriptDiagnosticsOnceAsync(
                string reactAppDir,
                CancellationToken cancellationToken,
                ILocalizer? localizer = null)
        {
            // Each list is written only by its own stream's callback; both are read after the
            // process has exited.
            var stdoutLines = new List<string>();
            var stderrLines = new List<string>();

            var localizerInstance = ResolveLocalizer(localizer);
            // The script is looked up next to the application binaries, not inside the project.
            var scriptPath = Path.Combine(AppContext.BaseDirectory, "Scripts", "tsc-once-json.cjs");
            if (!File.Exists(scriptPath))
                return (false, null, string.Empty, string.Empty, "TypeScript diagnostics script not found: " + scriptPath);

            // GetToolsNodeExe throws DirectoryNotFoundException when no Tools/node folder exists;
            // EnsureDependenciesAndTypecheckAsync checks the tools before calling, so that path is
            // not reached from there.
            var nodeExe = GetToolsNodeExe(localizer);
            if (string.IsNullOrWhiteSpace(nodeExe))
                return (false, null, string.Empty, string.Empty, string.Format(localizerInstance.T(LocalStringKey.Node_NodeExecutableNotFound), nodeExe));
            if (!File.Exists(nodeExe))
                return (false, null, string.Empty, string.Empty,
                        string.Format(localizerInstance.T(LocalStringKey.Node_NodeExecutableNotFound), nodeExe));

            // The script is started directly with node on every platform, with no cmd.exe wrapper,
            // with the react-app folder as its working directory so that it finds the project's
            // tsconfig and node_modules.
            var psi = new ProcessStartInfo
            {
                FileName = nodeExe,
                Arguments = $"\"{scriptPath}\"",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = false,
                CreateNoWindow = true,
                WorkingDirectory = reactAppDir,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            // Ensure npm/vite can be found if needed.
            var npmDir = Path.GetDirectoryName(GetToolsNpmCmd(localizer)) ?? string.Empty;
            // The npm folder goes first on PATH so that tools the script looks up by name resolve
            // to the bundled Node install before any system-wide one.
            var existingPath = Environment.GetEnvironmentVariable("PATH");
            psi.Environment["PATH"] = string.IsNullOrEmpty(existingPath)
                ? npmDir
                : $"{npmDir}{Path.PathSeparator}{existingPath}";

            // RunContinuationsAsynchronously keeps awaiting code from running inline on the
            // output-reader thread that calls TrySetResult.
            var diagTcs =
                new TaskCompletionSource<IReadOnlyList<TypeScriptDiagnostic>>(TaskCreationOptions
                    .RunContinuationsAsynchronously);

            // Handles one line from either stream: blank lines are dropped, others are stored
            // without colour codes and trimmed, and every line is also tried as a diagnostics
            // event, so a payload on stderr is accepted too.
            void OnLine(string? line, bool isError)
            {
                if (line == null)
                    return;

                var clean = StripAnsi(line).Trim();
                if (clean.Length == 0)
                    return;

                if (isError)
                    stderrLines.Add(clean);
                else
                    stdoutLines.Add(clean);

                // Every stored line is parsed, including plain text; parse failures just give
                // null.
                var evt = TryParseTsDiagnosticsEvent(clean);
                if (evt is not null)
                {
                    // TrySetResult ignores every call after the first, so if the script prints
                    // several payloads only the first one is returned.
                    diagTcs.TrySetResult(evt.Diagnostics);
                }
            }

            // EnableRaisingEvents is set so that WaitForExitAsync can learn of the exit through
            // the Exited event.
            using var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };

            proc.OutputDataReceived += (s, e) => OnLine(e.Data, false);
            proc.ErrorDataReceived += (s, e) => OnLine(e.Data, true);

            // Process.Start throws rather than returning false when the executable cannot be
            // launched, so that failure leaves this method as an exception.
            if (!proc.Start())
                return (false, null, string.Empty, string.Empty,
                        "Failed to start TypeScript diagnostics process.");

            // The job is created right after Start and before any waiting, so the cleanup in
            // finally can release it whether the wait ends normally or through cancellation.
            var job = ProcessUtilities.AttachJobIfSupported(proc);

            try
            {
                // Reading starts after the handlers are attached and the job is set up; lines are
                // delivered from this point on.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                // Wait for process to exit.
                await proc.WaitForExitAsync(cancellationToken);

                // The result is decided only after exit: a payload printed at any point counts,
                // and a process that exits with a non-zero code still succeeds here if it printed
                // one.
                if (diagTcs.Task.IsCompleted)
                {
                    var diags = await diagTcs.Task;
                    var out1 = string.Join("\n", stdoutLines);
                    var err1 = string.Join("\n", stderrLines);
                    return (true, diags, out1, err1, null);
                }

                // No payload usually means the script failed before reporting; the raw output goes
                // back so the caller can show it.
                var stdout = string.Join("\n", stdoutLines);
                var stderr = string.Join("\n", stderrLines);
                return (false, null, stdout, stderr,
                        "TypeScript diagnostics process exited without producing diagnostics.");
            }
            finally
            {
                // best-effort cleanup
                try
                {
                    // Stops the async readers so no callback writes to the lists after this method
                    // has returned them.
                    proc.CancelOutputRead();
                }
                catch
                {
                }

                try
                {
                    proc.CancelErrorRead();
                }
                catch
                {
                }

                try
                {
                    // Releasing the job is what the ProcessUtilities job wrapper relies on for
                    // stray child processes; errors are ignored so cleanup cannot hide the real
                    // result.
                    job?.Dispose();
                }
                catch
                {
                }
            }
        }

        // ---------- React runner ----------
        public static async IAsyncEnumerable<RunFrontendOutputEvent> RunFrontendAsync(
            string projectRootPath,
            string backendBaseUrl,
            [EnumeratorCancellation] CancellationToken cancellationToken,
            ILocalizer? localizer = null,
            IDictionary<string, string> extraViteEnv = null
        )
        {
            // This is an async iterator, so nothing below, including the argument check, runs
            // until the caller starts enumerating.
            var localizerInstance = ResolveLocalizer(localizer);
            
            // A blank backend URL throws ArgumentException from the first MoveNextAsync rather
            // than producing an event.
            if (string.IsNullOrWhiteSpace(backendBaseUrl))
                throw new ArgumentException(localizerInstance.T(LocalStringKey.Node_BackendBaseUrlRequired), nameof(backendBaseUrl));

            // Missing Node tools produce a single FrontendToolsNotInstalledEvent and end the
            // stream with no start or terminated events.
            var toolsCheck = EnsureNodeToolsInstalled(localizer);
            if (toolsCheck != null)
            {
                yield return toolsCheck;
                yield break;
            }

            // The frontend is always expected in the "react-app" subfolder of the project root.
            var reactAppDir = Path.Combine(projectRootPath, "react-app");

            // Trailing slashes are removed so the frontend can append paths like "/api" without a
            // double slash.
            var baseUrl = backendBaseUrl.TrimEnd('/');
            var envVars = new Dictionary<string, string>
            {
                ["VITE_API_URL"] = baseUrl
            };

            // propagate any VITE_* from current environment
            foreach (DictionaryEntry kv in Environment.GetEnvironmentVariables())
            {
                // The prefix test ignores case, but the dictionary compares keys case-sensitively,
                // so "vite_x" and "VITE_X" stay separate entries.
                var key = kv.Key as string;
                if (key != null && key.StartsWith("VITE_", StringComparison.OrdinalIgnoreCase))
                {
                    var value = kv.Value as string;
                    if (value != null)
                        envVars[key] = value;
                }
            }
            
            // Keys in extraViteEnv are not limited to the VITE_ prefix; any name passed here
            // reaches the runner's environment.
            if (extraViteEnv is not null)
            {
                foreach (var kv in extraViteEnv)
                {
                    envVars[kv.Key] = kv.Value;
                }
            }

            // Pre-check: install deps if needed
            if (NeedsInstall(reactAppDir, out var installReason, localizer))
            {
                // Cancellation during install throws OperationCanceledException out of the
                // iterator, because RunNpmInstallAsync rethrows it.
                var (okInstall, stdOut, stdErr) = await RunNpmInstallAsync(reactAppDir, cancellationToken);

                if (!okInstall)
                {
                    // The localized template receives the install reason, stdout and stderr, in
                    // that order.
                    var detail =
                        string.Format(
                            localizerInstance.T(LocalStringKey.Node_NpmInstallFailedDetailed),
                            installReason,
                            stdOut,
                            stdErr);

                    yield return new FrontendDependenciesInstallFailedEvent(detail.Trim());
                    yield break;
                }
            }
            
            // A missing runner script is treated as an installation fault and thrown, unlike
            // missing Node tools, which are reported as an event.
            var runnerPath = Path.Combine(AppContext.BaseDirectory, "Scripts", "frontend-runner.cjs");
            if (!File.Exists(runnerPath))
                throw new FileNotFoundException($"frontend-runner script not found at {runnerPath}");

            // PrepareNodeScriptPsi adds the PATH and FORCE_COLOR settings on top of envVars; the
            // colour codes are stripped again on every line below.
            var psi = PrepareNodeScriptPsi(runnerPath, reactAppDir, envVars, localizer);

            // The process object stays alive for the whole enumeration; the finally block below
            // decides whether the process tree must be killed first.
            using var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
            IDisposable? job = null;

            // Shared by both stream callbacks and the polling loop, so every access goes through
            // lock(outputLines).
            var outputLines = new List<string>();
            var frontendStarted = false;
            var frontendUrl = (string?)null;

            // True once an error has been seen since the last success marker; only then does a
            // success marker produce the cleared events.
            var seenErrorInCurrentCycle = false;
            // Set once a success marker has cleared errors, so repeated success lines in the same
            // cycle do not clear again; reset whenever a new cycle starts.
            var seenSuccessSinceStart = false;

            // Collects the errors found in plain text during the current cycle; they are sent
            // together as one batch event when the next cycle starts or the run ends.
            var cycleErrors = new List<FrontendBuildErrorEvent>();
            // Events produced inside the finally block wait here, because C# does not allow yield
            // return in a finally; they are sent after it.
            var events = new List<RunFrontendOutputEvent>();
            // Stays -1 if the process is still running when the finally block finishes.
            var exitCode = -1;
            string? cancellationReason = null;

            // Text-detected errors carry no file or position; every caller in this method passes
            // null for all four.
            void AddError(string message, string? file, int? line, int? column, string? code)
            {
                cycleErrors.Add(new FrontendBuildErrorEvent(message, file, line, column, code));
            }

            // Returns the current cycle's errors as an array copy and empties the list, so the
            // event keeps its contents when the next cycle adds new errors.
            FrontendBuildErrorBatchEvent FlushCycle()
            {
                var snapshot = cycleErrors.ToArray();
                cycleErrors.Clear();
                return new FrontendBuildErrorBatchEvent(snapshot);
            }

            // Stdout and stderr go into one list, so their relative order is only as good as the
            // order in which the callbacks run.
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data != null)
                {
                    lock (outputLines)
                    {
                        outputLines.Add(e.Data);
                    }
                }
            };

            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data != null)
                {
                    lock (outputLines)
                    {
                        outputLines.Add(e.Data);
                    }
                }
            };

            // The Start result is not checked; if Start throws, the exception leaves the iterator
            // before the try, so the finally cleanup does not run for this process.
            process.Start();
            // A job is attached before the first event so that the process tree is tied to it
            // before the caller can act on the process id.
            job = App.Local.Utilities.ProcessUtilities.AttachJobIfSupported(process);

            // The process id is sent before reading begins; output written in the meantime is
            // buffered by the redirected pipes and not lost.
            yield return new FrontendProcessStartedEvent(process.Id);

            // Line events start arriving only after these calls, on threads separate from this
            // loop.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            try
            {
                // Polls until the process exits or cancellation is requested; lines that arrive
                // after the final pass are picked up in the finally block.
                while (!process.HasExited && !cancellationToken.IsCancellationRequested)
                {
                    List<string> pending;
                    // The batch is swapped out under the lock so lines can be processed and
                    // yielded without holding the lock while the consumer runs.
                    lock (outputLines)
                    {
                        pending = new List<string>(outputLines);
                        outputLines.Clear();
                    }

                    // Each line passes through a fixed order: runner JSON, cycle start, hot
                    // reload, startup failures, per-line errors, success marker, and finally a
                    // plain log event; a continue skips the later stages and the log event.
                    foreach (var rawLine in pending)
                    {
                        // Only blank-or-not is tested on the stripped text; the line itself is not
                        // trimmed, so log events keep their indentation.
                        var cleanLine = StripAnsi(rawLine);
                        if (string.IsNullOrWhiteSpace(cleanLine))
                            continue;

                        // Handle JSON startup / diagnostics payloads emitted by frontend-runner.cjs
                        if (cleanLine.StartsWith("{", StringComparison.OrdinalIgnoreCase))
                        {
                            // The address from the runner is sent as it stands, without
                            // NormalizeFrontendUrl; frontendStarted then switches off the startup
                            // checks and turns on hot-reload events.
                            if (TryParseFrontendRunnerStarted(cleanLine, out var startUrl))
                            {
                                frontendUrl = startUrl;
                                yield return new FrontendStartedEvent(frontendUrl);
                                frontendStarted = true;
                                continue;
                            }

                            // The runner's own error reports are sent at once as single error
                            // events, not collected into the cycle batch.
                            if (TryParseFrontendRunnerViteError(cleanLine, out var viteMsg) &&
                                !string.IsNullOrWhiteSpace(viteMsg))
                            {
                                yield return new FrontendBuildErrorEvent(viteMsg);
                                seenErrorInCurrentCycle = true;
                                continue;
                            }

                            // A diagnostics payload replaces the error flag by its count, so an
                            // empty list after earlier errors lets the next success marker skip
                            // the cleared events.
                            var diagEvt = TryParseTsDiagnosticsEvent(cleanLine);
                            if (diagEvt is not null)
                            {
                                yield return diagEvt;
                                // For example a payload with two diagnostics sets the flag to
                                // true, and a later one with none sets it back to false.
                                seenErrorInCurrentCycle = diagEvt.Diagnostics.Count != 0;
                                continue;
                            }
                        }

                        // Start a new cycle / clear old cycle errors
                        if (RecompileStartRx.IsMatch(cleanLine))
                        {
                            // The previous cycle's errors are sent as a batch before the new cycle
                            // starts; an empty cycle sends nothing.
                            if (cycleErrors.Count > 0)
                                yield return FlushCycle();
                            // The error flag is left set, so errors from the previous cycle still
                            // allow the next success marker to send the cleared events.
                            seenSuccessSinceStart = false;
                        }

                        // Hot reload detection
                        if (frontendStarted && HotReloadLineRx.IsMatch(cleanLine))
                        {
                            // The line is still handled by the later stages too, so it can also
                            // appear as a success marker and as a log line.
                            yield return new FrontendHotReloadingEvent(cleanLine.Trim());
                        }

                        if (!frontendStarted)
                        {
                            // Fast detections
                            if (cleanLine.IndexOf("Missing script: dev", StringComparison.OrdinalIgnoreCase) >= 0
                                || cleanLine.IndexOf("ERR! Missing script: \"dev\"",
                                    StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // Both wordings npm may use for the missing dev script are checked
                                // before the server has started.
                                yield return new FrontendBuildErrorEvent(
                                    "package.json is missing a \"dev\" script.");
                                seenErrorInCurrentCycle = true;
                                continue;
                            }

                            // Shell and Node messages for a program or module that cannot be found
                            // are reported with the full line included.
                            if (cleanLine.IndexOf("command not found", StringComparison.OrdinalIgnoreCase) >= 0
                                || cleanLine.IndexOf("is not recognized as an internal or external command",
                                    StringComparison.OrdinalIgnoreCase) >= 0
                                || cleanLine.IndexOf("Cannot find module", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                yield return new FrontendBuildErrorEvent(
                                    $"Startup command failed: {cleanLine}");
                                seenErrorInCurrentCycle = true;
                                continue;
                            }

                            // Any other npm error line before startup is passed on unchanged as an
                            // error event and not logged a second time.
                            if (cleanLine.StartsWith("npm ERR!", StringComparison.OrdinalIgnoreCase))
                            {
                                yield return new FrontendBuildErrorEvent(cleanLine);
                                seenErrorInCurrentCycle = true;
                                continue;
                            }
                        }

                        // Direct per-line error detection
                        if (ViteCheckerRx.IsMatch(cleanLine))
                        {
                            // Error lines stay in the batch and are not logged one by one; for
                            // example "src/App.tsx:3:7  error  'x' is unused" goes only into
                            // cycleErrors.
                            seenErrorInCurrentCycle = true;
                            AddError(cleanLine.Trim(), null, null, null, null);
                            continue;
                        }

                        // Warning rows match too and are counted as cycle errors the same way.
                        if (EslintRowRx.IsMatch(cleanLine))
                        {
                            seenErrorInCurrentCycle = true;
                            AddError(cleanLine.Trim(), null, null, null, null);
                            continue;
                        }

                        // Final success after errors in this cycle: problems resolved
                        if (seenErrorInCurrentCycle && !seenSuccessSinceStart &&
                            SuccessMarkers.Any(s => cleanLine.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            // Worked case: an ESLint row sets the flag; then "hmr update
                            // /src/App.tsx" sends the batch of one as a new cycle starts, is
                            // reported as a hot reload, and, since the flag is still set, also
                            // clears here.
                            cycleErrors.Clear();
                            // An empty batch comes before the cleared event, so consumers that
                            // only track batches also see the errors go away.
                            yield return new FrontendBuildErrorBatchEvent(Array.Empty<FrontendBuildErrorEvent>());
                            yield return new FrontendBuildClearedEvent("Build fixed");

                            seenErrorInCurrentCycle = false;
                            seenSuccessSinceStart = true;
                        }

                        // Lines not consumed by an earlier stage are passed on unchanged,
                        // including lines that opened a cycle or cleared errors.
                        yield return new FrontendRunningLogEvent(cleanLine);
                    }

                    // The 40 ms pause limits how often the loop polls; the token is passed so that
                    // cancellation ends the wait at once.
                    await Task.Delay(40, cancellationToken);
                }
            }
            finally
            {
                // This pause only runs when the loop ended because of cancellation while the
                // process is still alive.
                if (!process.HasExited && cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(500, cancellationToken);
                    }
                    catch
                    {
                        // ignore
                    }
                }
                
                try
                {
                    // Readers are stopped before the process is killed so no more callbacks add
                    // lines while the remaining ones are collected below.
                    process.CancelOutputRead();
                }
                catch
                {
                    // ignore
                }

                try
                {
                    process.CancelErrorRead();
                }
                catch
                {
                    // ignore
                }

                try
                {
                    // The finally block also runs when the consumer stops enumerating early, so
                    // stopping the stream releases the job and kills the process tree below.
                    job?.Dispose();
                }
                catch
                {
                    // ignore
                }

                // Whatever the way out, a process still running here has its whole tree killed so
                // the dev server does not outlive the stream.
                if (!process.HasExited)
                {
                    // The whole tree is killed, since the runner script may have started child
                    // processes of its own.
                    App.Local.Utilities.ProcessUtilities.KillProcessTree(process);
                    try
                    {
                        // Waits at most 1.5 s; a process that outlasts this is reported through
                        // the cancellationReason values below.
                        process.WaitForExit(1500);
                    }
                    catch
                    {
                        // ignore
                    }
                }

                List<string> remainingLines;
                // Lines read but not yet processed are taken out under the lock for the final log
                // events.
                lock (outputLines)
                {
                    remainingLines = new List<string>(outputLines);
                    outputLines.Clear();
                }

                // Flush any grouped build errors
                if (cycleErrors.Count > 0)
                {
                    // The open cycle's errors come before the leftover log lines in the final
                    // output.
                    events.Add(FlushCycle());
                }

                // Leftover lines become plain log events only; they are not checked for errors,
                // JSON payloads or success markers.
                foreach (var line in remainingLines)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        // Blank lines are skipped but the text is neither trimmed nor checked
                        // again after stripping.
                        events.Add(new FrontendRunningLogEvent(StripAnsi(line)));
                    }
                }

                // ---------- Process final state ----------
                exitCode = process.HasExited ? process.ExitCode : -1;
                // Null means a normal exit; otherwise the text tells whether cancellation failed
                // to stop the process or the loop ended with the process still running.
                cancellationReason = process.HasExited
                    ? null
                    : cancellationToken.IsCancellationRequested
                        ? "Terminated by cancellation (resisted kill)"
                        : "Process still running";
            }

            // ---------- Yield ALL accumulated events ----------
            foreach (var evt in events)
            {
                // These events are only sent when the finally block was left without an exception.
                yield return evt;
            }

            // Always the last event of a normal run, carrying -1 as the exit code when the process
            // could not be stopped.
            yield return new FrontendTerminatedEvent(exitCode, cancellationReason);
        }


        /// <summary>
        /// Runs the checks in this order: Node tools, react-app folder, npm install if NeedsInstall
        /// asks for it, then one TypeScript run; Success is true only when that run reports zero
        /// diagnostics.
        /// </summary>
        public static async Task<FrontendTypecheckResult> EnsureDependenciesAndTypecheckAsync(
            string projectRootPath,
            CancellationToken cancellationToken = default,
            ILocalizer? localizer = null)
        {
            var localizerInstance = ResolveLocalizer(localizer);
            
            // The details of the tools event become the error message, so this method returns
            // instead of throwing.
            var toolsCheck = EnsureNodeToolsInstalled(localizer);
            if (toolsCheck != null)
            {
                return new FrontendTypecheckResult
                {
                    Success = false,
                    ErrorMessage = toolsCheck.Details
                };
            }

            // Path.Combine never returns blank here, so in practice the existence test is what
            // decides the next check.
            var reactAppDir = Path.Combine(projectRootPath, "react-app");

            if (string.IsNullOrWhiteSpace(reactAppDir) || !Directory.Exists(reactAppDir))
                return new FrontendTypecheckResult
                {
                    Success = false,
                    ErrorMessage = string.Format(
                        localizerInstance.T(LocalStringKey.Node_FrontendDirectoryNotFound),
                        reactAppDir)
                };

            // First: ensure dependencies are installed
            if (NeedsInstall(reactAppDir, out var whyInstall, localizer))
            {
                // Cancellation during install throws OperationCanceledException out of this method
                // instead of returning a result.
                var (okInstall, stdOut, stdErr) = await RunNpmInstallAsync(reactAppDir, cancellationToken);

                // Only the install reason goes into the message; npm's own output is returned in
                // Stdout and Stderr.
                if (!okInstall)
                {
                    return new FrontendTypecheckResult
                    {
                        Success = false,
                        ErrorMessage =
                            string.Format(localizerInstance.T(LocalStringKey.Node_NpmInstallFailedReason), whyInstall),
                        Stdout = stdOut,
                        Stderr = stdErr
                    };
                }
            }

            // Then: run TypeScript "tsc" diagnostics and get JSON errors.
            var (ok, diagnostics, stdoutRaw, stderrRaw, errMessage) =
                await RunTypeScriptDiagnosticsOnceAsync(reactAppDir, cancellationToken, localizer);

            // Covers the script missing, Node missing, launch failure, and a run that ended
            // without a diagnostics payload.
            if (!ok || diagnostics == null)
            {
                return new FrontendTypecheckResult
                {
                    Success = false,
                    ErrorMessage = string.IsNullOrWhiteSpace(errMessage)
                        ? localizerInstance.T(LocalStringKey.Node_TypecheckFailedSeeOutput)
                        : errMessage,
                    Stdout = StripAnsi(stdoutRaw),
                    Stderr = StripAnsi(stderrRaw)
                };
            }

            // An empty list, also one whose entries were all dropped for having no message, counts
            // as a clean typecheck.
            if (diagnostics.Count == 0)
            {
                return new FrontendTypecheckResult
                {
                    Success = true,
                    Stdout = StripAnsi(stdoutRaw),
                    Stderr = StripAnsi(stderrRaw)
                };
            }

            // Only the first diagnostic is formatted for the message; the rest can only be seen in
            // the raw output.
            var first = diagnostics.FirstOrDefault();
            var human = first is null
                ? localizerInstance.T(LocalStringKey.Node_TypecheckFailedSeeOutput)
                : FormatTypeScriptDiagnostic(first, reactAppDir);

            // The raw output is returned without colour codes, lines joined with "\n".
            return new FrontendTypecheckResult
            {
                Success = false,
                ErrorMessage = human,
                Stdout = StripAnsi(stdoutRaw),
                Stderr = StripAnsi(stderrRaw)
            };
        }

        /// <summary>
        /// Prepare a ProcessStartInfo to run npm-like commands.
        /// On non-Windows this runs the npm executable directly; on Windows it invokes npm.cmd through cmd.exe.
        /// </summary>
        protected static ProcessStartInfo PrepareNpmPsi(string arguments, string workingDirectory,
            IDictionary<string, string>? extraEnv = null)
        {
            // Called without a localizer, so a missing Tools/node folder produces text from the
            // default localizer in the DirectoryNotFoundException it throws.
            var npmCmd = GetToolsNpmCmd();
            // On Windows npm.cmd sits in the version folder itself; on other platforms this is the
            // folder where npm was found, or bin when neither candidate exists.
            var npmDir = Path.GetDirectoryName(npmCmd) ?? "";

            // Output is read as UTF-8 to match what Node writes, whatever the console code page
            // is.
            var psi = new ProcessStartInfo
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = false,
                CreateNoWindow = true,
                WorkingDirectory = workingDirectory,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            // cross-platform invocation
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices
                    .OSPlatform.Windows))
            {
                // npm.cmd is a batch file, so on Windows it runs through cmd.exe; /d skips AutoRun
                // commands and /s makes cmd strip only the outer quotes.
                psi.FileName = "cmd.exe";
                // For "C:\Users\a b\Tools\node\node-v20\npm.cmd" and "install" the command becomes
                // /d /s /c ""C:\Users\a b\...\npm.cmd" install", which keeps the spaced path
                // quoted after cmd removes the outer pair.
                psi.Arguments = $"/d /s /c \"\"{npmCmd}\" {arguments}\"";
            }
            else
            {
                // Arguments go through unchanged, so callers must quote any values that contain
                // spaces themselves.
                psi.FileName = npmCmd;
                psi.Arguments = arguments;
            }

            // Ensure PATH includes npm dir so other tools can be found
            var existingPath = Environment.GetEnvironmentVariable("PATH");
            // The npm folder goes first so npm's node lookup and any package scripts find the
            // bundled Node before a system install.
            psi.Environment["PATH"] = string.IsNullOrEmpty(existingPath)
                ? npmDir
                : $"{npmDir}{Path.PathSeparator}{existingPath}";

            // Entries in extraEnv can replace PATH, but FORCE_COLOR is always set afterwards and
            // cannot be overridden.
            if (extraEnv != null)
            {
                foreach (var kv in extraEnv)
                    psi.Environment[kv.Key] = kv.Value;
            }
            // Forces colour output even though stdout is a pipe; readers strip the codes with
            // StripAnsi.
            psi.Environment["FORCE_COLOR"] = "1";
            return psi;
        }

        /// <summary>
        /// Builds the start info for running one .cjs script with the bundled node, in the same
        /// shape as PrepareNpmPsi and with the same PATH and FORCE_COLOR rules.
        /// </summary>
        protected static ProcessStartInfo PrepareNodeScriptPsi(
            string scriptPath,
            string workingDirectory,
            IDictionary<string, string>? extraEnv = null,
            ILocalizer? localizer = null)
        {
            // Both lookups go through ToolsNodeRoot, so a missing Tools/node folder throws
            // DirectoryNotFoundException from here.
            var nodeExe = GetToolsNodeExe(localizer);
            // The folder on PATH is taken from the npm path, not from node's, which differ on Unix
            // when node is at the root and npm in bin.
            var nodeDir = Path.GetDirectoryName(GetToolsNpmCmd(localizer)) ?? string.Empty;

            var psi = new ProcessStartInfo
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = false,
                CreateNoWindow = true,
                WorkingDirectory = workingDirectory,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            if (System.Runtime.InteropServices.RuntimeInformation
                .IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                psi.FileName = "cmd.exe";
                // Both the node path and the script path are quoted inside the outer pair that /s
                // strips, so spaces in either survive.
                psi.Arguments = $"/d /s /c \"\"{nodeExe}\" \"{scriptPath}\"\"";
            }
            else
            {
                // Off Windows node is started directly, with the script path quoted as the only
                // argument.
                psi.FileName = nodeExe;
                psi.Arguments = $"\"{scriptPath}\"";
            }

            // ensure PATH includes node dir
            var existingPath = Environment.GetEnvironmentVariable("PATH");
            // Running through cmd.exe on Windows means the runner's process id is that of cmd.exe,
            // which is why RunFrontendAsync kills the whole tree.
            psi.Environment["PATH"] = string.IsNullOrEmpty(existingPath)
                ? nodeDir
                : $"{nodeDir}{Path.PathSeparator}{existingPath}";

            if (extraEnv != null)
            {
                foreach (var kv in extraEnv)
                    psi.Environment[kv.Key] = kv.Value;
            }
            // Set last, after extraEnv, exactly as in PrepareNpmPsi.
            psi.Environment["FORCE_COLOR"] = "1";
            return psi;
        }

        /// <summary>
        /// Builds start info for npx in the same way as PrepareNpmPsi, with npx expected in the
        /// same folder as npm.
        /// </summary>
        protected static ProcessStartInfo PrepareNpxPsi(string arguments, string workingDirectory,
            IDictionary<string, string>? extraEnv = null)
        {
            // Called without a localizer, so lookup failures throw with text from the default
            // localizer.
            var npmDir = Path.GetDirectoryName(GetToolsNpmCmd()) ?? "";
            // The npx path is built next to npm, not through GetToolsNpxCmd, so on Unix it is
            // whichever folder held npm.
            var npxPath = Path.Combine(npmDir,
                System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform
                    .Windows)
                    ? "npx.cmd"
                    : "npx");

            var psi = new ProcessStartInfo
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = false,
                CreateNoWindow = true,
                WorkingDirectory = workingDirectory,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices
                    .OSPlatform.Windows))
            {
                psi.FileName = "cmd.exe";
                // Same cmd.exe quoting as PrepareNpmPsi: the quoted npx path plus the raw
                // arguments, inside one outer pair of quotes.
                psi.Arguments = $"/d /s /c \"\"{npxPath}\" {arguments}\"";
            }
            else
            {
                psi.FileName = npxPath;
                psi.Arguments = arguments;
            }

            var existingPath = Environment.GetEnvironmentVariable("PATH");
            // PATH gets the npm folder first, matching the folder npx was taken from.
            psi.Environment["PATH"] = string.IsNullOrEmpty(existingPath)
                ? npmDir
                : $"{npmDir}{Path.PathSeparator}{existingPath}";

            if (extraEnv != null)
            {
                foreach (var kv in extraEnv)
                    psi.Environment[kv.Key] = kv.Value;
            }
            psi.Environment["FORCE_COLOR"] = "1";
            return psi;
        }

        /// <summary>
        /// Run a prepared ProcessStartInfo and capture stdout/stderr. Returns a ProcResult.
        /// </summary>
        private static async Task<ProcResult> RunProcessAndCaptureAsync(ProcessStartInfo psi,
            CancellationToken cancellationToken)
        {
            // Any start info works; redirection is forced below so the capture handlers always
            // receive data.
            using var p = new Process { StartInfo = psi };

            var stdout = new StringBuilder();
            var stderr = new StringBuilder();

            // Ensure we still capture output even if the prepared start info varies
            p.StartInfo.RedirectStandardOutput = true;
            // Setting these on the caller's object changes it for the caller as well, since
            // StartInfo is the same instance.
            p.StartInfo.RedirectStandardError = true;

            try
            {
                // Both a false return and an exception from Start give Started = false with no
                // output, so callers cannot tell the two apart.
                if (!p.Start())
                {
                    return new ProcResult { Started = false, Completed = false };
                }
            }
            catch
            {
                // Returned as Started=false
                return new ProcResult { Started = false, Completed = false };
            }

            // The handlers are attached after Start but before reading begins, so no line is
            // missed.
            p.OutputDataReceived += (_, e) =>
            {
                if (e.Data != null)
                    stdout.AppendLine(e.Data);
            };
            p.ErrorDataReceived += (_, e) =>
            {
                if (e.Data != null)
                    stderr.AppendLine(e.Data);
            };

            // Reading both streams asynchronously keeps either pipe from filling up and blocking
            // the child.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();

            try
            {
                // Polls every 50 ms instead of awaiting exit, so a cancellation request is noticed
                // within one interval.
                while (!p.HasExited)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        try
                        {
                            // Kill(true) stops the whole process tree, including children npm
                            // started.
                            p.Kill(true);
                        }
                        catch
                        {
                            // ignore
                        }

                        break;
                    }

                    // The token is passed too, so cancellation during the pause throws and is
                    // handled by the catch below.
                    await Task.Delay(50, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                try
                {
                    // The process may exit on its own between the cancel and this check; the
                    // HasExited test avoids killing a finished process.
                    if (!p.HasExited) p.Kill(true);
                }
                catch
                {
                    // ignore
                }
            }
            catch
            {
                // unexpected; swallow so we return something meaningful
            }

            try
            {
                // Gives the killed or exited process up to 2 s so ExitCode is readable; output
                // still arriving in that time is captured too.
                p.WaitForExit(2000);
            }
            catch
            {
                // ignore
            }

            // Completed is true on every path past Start, including cancellation, so only ExitCode
            // (-1 while still running) tells how the run ended.
            return new ProcResult
            {
                Started = true,
                Completed = true,
                ExitCode = p.HasExited ? p.ExitCode : -1,
                Stdout = stdout.ToString(),
                Stderr = stderr.ToString()
            };
        }

        /// <summary>
        /// Starts Electron from the project's local node_modules/.bin with the given start URL and
        /// returns at once with the running process and its job; the caller owns both, and
        /// cancelling the token kills the tree and releases the job.
        /// </summary>
        public static (Process process, IDisposable job) StartElectronAsync(
            string reactAppDir,
            string electronStartUrl,
            ILocalizer localizer,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(reactAppDir))
                throw new ArgumentException("reactAppDir is required", nameof(reactAppDir));
            if (string.IsNullOrWhiteSpace(electronStartUrl))
                throw new ArgumentException("electronStartUrl is required", nameof(electronStartUrl));

            // ToolsNodeRoot runs here too, so this throws DirectoryNotFoundException when no
            // Tools/node folder exists.
            var nodeDir = Path.GetDirectoryName(GetToolsNpmCmd(localizer)) ?? string.Empty;
            // Uses the Electron that npm installed into the project, not one from the Tools
            // folder.
            var electronExe = Path.Combine(
                reactAppDir,
                "node_modules",
                ".bin",
                System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform
                        .Windows)
                    ? "electron.cmd"
                    : "electron");

            // Only the launcher file is checked; a present launcher with a broken package only
            // fails after Start.
            if (!File.Exists(electronExe))
                throw new FileNotFoundException($"Electron executable not found at {electronExe}. Run npm install in react-app.");

            ProcessStartInfo psi;
            // As with the npm helpers, the .cmd launcher runs through cmd.exe on Windows; "."
            // makes Electron load the app from the working directory.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/d /s /c \"\"{electronExe}\" .\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = false,
                    CreateNoWindow = true,
                    WorkingDirectory = reactAppDir,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };
            }
            else
            {
                psi = new ProcessStartInfo
                {
                    FileName = electronExe,
                    Arguments = ".",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = false,
                    CreateNoWindow = true,
                    WorkingDirectory = reactAppDir,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };
            }

            // Puts the Node folder first on PATH so the Electron launcher finds the bundled node.
            var existingPath = Environment.GetEnvironmentVariable("PATH");
            psi.Environment["PATH"] = string.IsNullOrEmpty(existingPath)
                ? nodeDir
                : $"{nodeDir}{Path.PathSeparator}{existingPath}";
            // The app reads the page to load from this variable.
            psi.Environment["ELECTRON_START_URL"] = electronStartUrl;
            psi.Environment["FORCE_COLOR"] = "1";

            var process = new Process
            {
                StartInfo = psi,
                EnableRaisingEvents = true
            };

            // A failure to start throws here and leaves the method before the job or cancellation
            // callback are set up.
            process.Start();

            // The job may be null where the platform does not support one; every use below allows
            // for that.
            var job = ProcessUtilities.AttachJobIfSupported(process);

            // The callback runs once when the token is cancelled, or at once during Register if it
            // is already cancelled.
            cancellationToken.Register(() =>
            {
                try
                {
                    ProcessUtilities.KillProcessTree(process);
                }
                catch
                {
                    // ignore
                }

                try
                {
                    job?.Dispose();
                }
                catch
                {
                    // ignore
                }
            });

            try
            {
                // Reading starts without handlers, so output is consumed and thrown away, which
                // keeps full pipes from stalling Electron.
                process.BeginOutputReadLine();
            }
            catch
            {
                // ignore if stream already consumed
            }

            try
            {
                process.BeginErrorReadLine();
            }
            catch
            {
                // ignore
            }

            // The caller must dispose the Process; this method disposes neither it nor the job
            // except through the cancellation callback.
            return (process, job);
        }

        /// <summary>
        /// Returns an event describing the first missing piece, in the order Node folder, node
        /// executable, npm launcher, or null when all are present.
        /// </summary>
        internal static FrontendToolsNotInstalledEvent EnsureNodeToolsInstalled(ILocalizer? localizer = null)
        {
            var localizerInstance = ResolveLocalizer(localizer);
            string nodePath;
            try
            {
                // Only DirectoryNotFoundException, which ToolsNodeRoot throws, is turned into an
                // event; other exceptions pass through to the caller.
                nodePath = GetToolsNodeExe(localizer);
            }
            catch (DirectoryNotFoundException ex)
            {
                return new FrontendToolsNotInstalledEvent(ex.Message);
            }
            // On Unix GetToolsNodeExe returns the bin path even when neither candidate exists, so
            // this test reports that path as missing.
            if (!File.Exists(nodePath))
            {
                return new FrontendToolsNotInstalledEvent(
                    string.Format(localizerInstance.T(LocalStringKey.Node_NodeExecutableNotFound), nodePath));
            }

            // ToolsNodeRoot runs again here; it found a folder a moment ago, so the second lookup
            // normally returns the same one.
            var npmCmd = GetToolsNpmCmd(localizer);
            if (!File.Exists(npmCmd))
            {
                return new FrontendToolsNotInstalledEvent(
                    string.Format(localizerInstance.T(LocalStringKey.Node_NpmExecutableNotFound), npmCmd));
            }

            // Null signals success; callers test it with != null before using the event.
            return null!;
        }

        /// <summary>
        /// Synchronous, best-effort npm install helper.
        /// </summary>
        protected static (bool Success, string Stdout, string Stderr) RunNpmInstall(string reactAppDirectory)
        {
            // No tools check is made, so a missing Tools/node folder throws
            // DirectoryNotFoundException from here.
            var psi = PrepareNpmPsi("install", reactAppDirectory);
            using var p = new Process { StartInfo = psi };
            p.Start();
            // Stderr is read in the background while stdout is read here, because reading both one
            // after the other could block once the other pipe fills.
            var stderrTask = p.StandardError.ReadToEndAsync();
            var stdout = p.StandardOutput.ReadToEnd();
            var stderr = stderrTask.GetAwaiter().GetResult();
            // Blocks with no timeout and no cancellation until npm exits.
            p.WaitForExit();
            // Success is judged from the exit code alone; npm warnings on stderr do not change it.
            return (p.ExitCode == 0, stdout, stderr);
        }

        /// <summary>
        /// Run `npm install` in the given react-app directory.
        /// Returns (Success, Stdout, Stderr).
        /// This variant stops the external process if cancellationToken is signalled.
        /// </summary>
        internal static async Task<(bool Success, string Stdout, string Stderr)> RunNpmInstallAsync(
            string reactAppDirectory, CancellationToken cancellationToken)
        {
            // The start info already redirects both streams; the two lines below keep that true
            // whatever the helper does.
            var psi = PrepareNpmPsi("install", reactAppDirectory);
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;

            using var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };

            // Each builder is written only by its own stream's callback.
            var stdOut = new StringBuilder();
            var stdErr = new StringBuilder();

            proc.OutputDataReceived += (_, e) =>
            {
                if (e.Data != null)
                    stdOut.AppendLine(e.Data);
            };
            proc.ErrorDataReceived += (_, e) =>
            {
                if (e.Data != null)
                    stdErr.AppendLine(e.Data);
            };

            try
            {
                // Start errors become a failed result with the exception message as stderr, not an
                // exception.
                proc.Start();
            }
            catch (Exception ex)
            {
                // Only launch errors are caught here; a missing Node folder throws earlier from
                // PrepareNpmPsi.
                return (false, string.Empty, ex.Message);
            }

            // The job wraps npm and the children it starts, and is released in the finally block
            // below on every path.
            var job = App.Local.Utilities.ProcessUtilities.AttachJobIfSupported(proc);

            try
            {
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                try
                {
                    // Waits without a timeout; only the token can end a hung install.
                    await proc.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Canceled - ensure child process is stopped promptly
                    try
                    {
                        // A graceful close is tried first, then the whole tree is killed; each
                        // step ignores its own errors.
                        if (!proc.HasExited)
                        {
                            try
                            {
                                // The processes run without a window, so this step usually finds
                                // nothing to close and the tree kill does the stopping.
                                proc.CloseMainWindow();
                            }
                            catch
                            {
                                /* ignore */
                            }

                            try
                            {
                                // Kills npm together with the child processes it started, such as
                                // package install scripts.
                                App.Local.Utilities.ProcessUtilities.KillProcessTree(proc);
                            }
                            catch
                            {
                                /* ignore */
                            }
                        }
                    }
                    catch
                    {
                        /* ignore */
                    }

                    // rethrow to indicate canceled
                    throw;
                }

                // Success comes from the exit code; both outputs are returned whole for the
                // caller's error message.
                return (proc.ExitCode == 0, stdOut.ToString(), stdErr.ToString());
            }
            finally
            {
                // Runs after the rethrow on cancellation too, so the job is always released.
                job?.Dispose();
            }
        }

        /// <summary>
        /// Runs any npm command after checking the tools and the folder; failures come back as
        /// (false, "", message) rather than as exceptions.
        /// </summary>
        internal static async Task<(bool Success, string Stdout, string Stderr)> RunNpmCommandAsync(
            string workingDirectory,
            string arguments,
            CancellationToken cancellationToken,
            IDictionary<string, string>? extraEnv = null,
            ILocalizer? localizer = null)
        {
            var localizerInstance = ResolveLocalizer(localizer);
            
            // Problems with the tools are reported in the third element, where callers expect
            // stderr.
            var toolsCheck = EnsureNodeToolsInstalled(localizer);
            if (toolsCheck != null)
                return (false, string.Empty, toolsCheck.Details);

            // The folder is checked here because RunProcessAndCaptureAsync would only fail later,
            // when Start cannot use a missing working directory.
            if (string.IsNullOrWhiteSpace(workingDirectory) || !Directory.Exists(workingDirectory))
                return (false, string.Empty,
                    string.Format(
                        localizerInstance.T(LocalStringKey.Node_FrontendDirectoryNotFound),
                        workingDirectory));

            // The localizer is not passed on, so any lookup failure inside PrepareNpmPsi uses
            // default-language text.
            var psi = PrepareNpmPsi(arguments, workingDirectory, extraEnv);

            // Cancellation does not throw here; RunProcessAndCaptureAsync kills the process and
            // returns what was captured.
            var result = await RunProcessAndCaptureAsync(psi, cancellationToken);

            // A cancelled or unfinished run reports ExitCode -1 and therefore false.
            return (result.ExitCode == 0, result.Stdout, result.Stderr);
        }

        /// <summary>
        /// Instance-friendly wrapper for NPM install used by callers that expect an instance method.
        /// Delegates to the synchronous protected RunNpmInstall.
        /// </summary>
        public (bool Success, string Stdout, string Stderr) InstallDependencies(string reactAppDirectory)
        {
            // Blocks the calling thread until npm exits; no tools or folder checks happen first.
            return RunNpmInstall(reactAppDirectory);
        }

        /// <summary>
        /// Return the versioned node directory: Tools/node/node-v??? (highest available version)
        /// </summary>
        /// <exception cref="DirectoryNotFoundException"></exception>
        protected static string ToolsNodeRoot(ILocalizer? localizer = null)
        {
            // Searches only ~/Tools/node; two different errors tell apart a missing parent folder
            // from a folder with no node-v* entries.
            var localizerInstance = ResolveLocalizer(localizer);
            
            // UserProfile is the home folder on every platform, so the search path is ~/Tools/node
            // on Unix and %USERPROFILE%\Tools\node on Windows.
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var parentDir = Path.Combine(userProfile, "Tools", "node");

            if (!Directory.Exists(parentDir))
                throw new DirectoryNotFoundException(
                    string.Format(localizerInstance.T(LocalStringKey.Node_NodeParentDirectoryNotFound), parentDir));

            // Only direct subfolders named node-v* count; the match is against folder names, not
            // their contents.
            var candidates = Directory.GetDirectories(parentDir, "node-v*", SearchOption.TopDirectoryOnly);
            if (candidates.Length == 0)
                throw new DirectoryNotFoundException(
                    string.Format(localizerInstance.T(LocalStringKey.Node_NoVersionedNodeDirectoryFound), parentDir));

            // Pick the highest version (robust: parse numeric version from folder name)
            var ordered = candidates
                .Select(p => new { Path = p, Version = TryParseNodeDirVersion(p) })
                .OrderByDescending(x => x.Version)
                .ThenByDescending(x => x.Path)
                .ToList();

            // Ordering by parsed version puts node-v20.10.0 before node-v18.17.1 and node-v9.0.0
            // despite text order; folders with no readable version rank as 0.0 and are compared by
            // path descending.
            return ordered.First().Path;
        }

        /// <summary>
        /// Return absolute path to node executable for current OS (prefer explicit node path on OS where bin may be absent)
        /// </summary>
        protected static string GetToolsNodeExe(ILocalizer? localizer = null)
        {
            // Throws DirectoryNotFoundException through ToolsNodeRoot when no version folder
            // exists.
            var nodeRoot = ToolsNodeRoot(localizer);
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices
                    .OSPlatform.Windows))
                return Path.Combine(nodeRoot, "node.exe");

            // Prefer Tools/node/node-vxxx/node (common tarball layout). If not found, prefer bin/node as fallback.
            var candidates = new[]
            {
                Path.Combine(nodeRoot, "node"),
                Path.Combine(nodeRoot, "bin", "node")
            };

            // The bin path is returned even when neither file exists, so callers still check
            // File.Exists and can report a concrete path.
            return candidates.FirstOrDefault(File.Exists) ?? candidates.Last();
        }

        /// <summary>
        /// Return absolute path to npm command (npm.cmd on Windows, npm in bin on Unix if present).
        /// </summary>
        protected static string GetToolsNpmCmd(ILocalizer? localizer = null)
        {
            // The Windows zip layout puts npm.cmd next to node.exe in the version folder.
            var nodeRoot = ToolsNodeRoot(localizer);
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices
                    .OSPlatform.Windows))
                return Path.Combine(nodeRoot, "npm.cmd");

            // The root is tried first, then bin, which is where Unix tarballs place npm.
            var candidates = new[]
            {
                Path.Combine(nodeRoot, "npm"),
                Path.Combine(nodeRoot, "bin", "npm")
            };

            // As with node, the bin path comes back unchecked when neither candidate exists.
            return candidates.FirstOrDefault(File.Exists) ?? candidates.Last();
        }


        /// <summary>
        /// Optional helper: npx path (useful for mermaid-cli via npx)
        /// </summary>
        protected static string GetToolsNpxCmd(ILocalizer? localizer = null)
        {
            // Only TryRenderMermaidAsync uses this lookup; PrepareNpxPsi builds its npx path from
            // the npm folder instead.
            var nodeRoot = ToolsNodeRoot(localizer);
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices
                    .OSPlatform.Windows))
                return Path.Combine(nodeRoot, "npx.cmd");

            var candidates = new[]
            {
                Path.Combine(nodeRoot, "npx"),
                Path.Combine(nodeRoot, "bin", "npx")
            };

            // Falls back to the bin path when neither candidate exists, leaving the existence
            // check to the caller.
            return candidates.FirstOrDefault(File.Exists) ?? candidates.Last();
        }

        /// <summary>
        /// Extract numeric version from node-v-prefixed dir name.
        /// </summary>
        private static Version TryParseNodeDirVersion(string dirPath)
        {
            // Any folder name without the node-v prefix gives version 0.0, so such folders sort
            // after every parsed one.
            var name = Path.GetFileName(dirPath) ?? string.Empty;

            // Typical: node-v20.10.0-win-x64
            var idx = name.IndexOf("node-v", StringComparison.OrdinalIgnoreCase);
            // The prefix can sit anywhere in the name; its first occurrence is used.
            if (idx < 0)
                return new Version(0, 0);

            // Six is the length of "node-v", so the text after the prefix starts here.
            var after = idx + 6; // after "node-v"
            // For "node-v20.10.0-win-x64" the first dash after the prefix ends the version, giving
            // "20.10.0".
            var endIdx = name.IndexOf('-', after);
            // With no dash after the prefix, as in "node-v18.17.1", the rest of the name is the
            // version text.
            var verText = endIdx > 0
                ? name.Substring(after, endIdx - after)
                : name.Substring(after);

            // Version.TryParse needs two to four numeric parts, so text like "20" or "20.x" falls
            // back to 0.0.
            return Version.TryParse(verText, out var v) ? v : new Version(0, 0);
        }

        // Heuristic: does the frontend need a fresh npm install?
        public static bool NeedsInstall(string reactAppDir, out string reason, ILocalizer? localizer = null)
        {
            // Checks run from cheapest to costliest, and the first failing check sets the reason
            // and returns true; reason is set on every path, including the up-to-date case.
            var localizerInstance = ResolveLocalizer(localizer);
            reason = string.Empty;

            // A missing folder also returns true, so callers that then run npm install get a
            // failure from npm, not from here.
            if (string.IsNullOrWhiteSpace(reactAppDir) || !Directory.Exists(reactAppDir))
            {
                reason = string.Format(
                    localizerInstance.T(LocalStringKey.Node_FrontendDirectoryNotFound),
                    reactAppDir);
                return true;
            }

            // Only package-lock.json is used as the lock file; a project with another package
            // manager's lock file is judged by its absence.
            var nmDir = Path.Combine(reactAppDir, "node_modules");
            var pkgJson = Path.Combine(reactAppDir, "package.json");
            var lockFile = Path.Combine(reactAppDir, "package-lock.json");

            // node_modules missing means no install was ever done in this folder.
            if (!Directory.Exists(nmDir))
            {
                reason = localizerInstance.T(LocalStringKey.Node_NodeModulesMissing);
                return true;
            }

            // If node_modules is empty -> definitely need install
            if (!Directory.EnumerateFileSystemEntries(nmDir).Any())
            {
                reason = localizerInstance.T(LocalStringKey.Node_NodeModulesEmpty);
                return true;
            }

            // Unreadable timestamps become DateTime.MinValue: an unreadable node_modules time
            // makes any readable file look newer, and an unreadable file time never looks newer.
            DateTime TryGetLastWriteUtc(string path, bool isDirectory)
            {
                try
                {
                    return isDirectory ? Directory.GetLastWriteTimeUtc(path) : File.GetLastWriteTimeUtc(path);
                }
                catch
                {
                    return DateTime.MinValue;
                }
            }

            // The time of the node_modules folder itself is compared, not that of any package
            // inside it.
            var nmTimeUtc = TryGetLastWriteUtc(nmDir, true);

            // If package.json / package-lock.json is newer than node_modules -> reinstall
            if (File.Exists(lockFile))
            {
                // Example: a lock file written at 10:05 UTC with node_modules at 10:00 UTC returns
                // true with the lock-newer reason.
                var lockTimeUtc = TryGetLastWriteUtc(lockFile, false);
                // Equal times do not count as newer, so a lock file written in the same tick as
                // node_modules passes.
                if (lockTimeUtc > nmTimeUtc)
                {
                    reason = localizerInstance.T(LocalStringKey.Node_PackageLockNewerThanNodeModules);
                    return true;
                }
            }
            else
            {
                // A missing lock file always asks for an install; npm install then writes one, so
                // the next check can pass.
                reason = localizerInstance.T(LocalStringKey.Node_PackageLockNotFound);
                return true;
            }

            // package.json is only checked after the lock file passes, so when both are newer the
            // lock file reason is reported.
            if (File.Exists(pkgJson))
            {
                var pkgTimeUtc = TryGetLastWriteUtc(pkgJson, false);
                if (pkgTimeUtc > nmTimeUtc)
                {
                    reason = localizerInstance.T(LocalStringKey.Node_PackageJsonNewerThanNodeModules);
                    return true;
                }
            }
            else
            {
                reason = localizerInstance.T(LocalStringKey.Node_PackageJsonNotFound);
                return true;
            }

            // The up-to-date reason is set even though callers only act on the true case.
            reason = localizerInstance.T(LocalStringKey.Node_DependenciesUpToDate);
            return false;
        }


        /// <summary>
        /// Returns (success, errorMessage). On failure errorMessage contains stderr/stdout (useful for logs).
        /// Renders the source with @mermaid-js/mermaid-cli via npx into a temporary SVG file.
        /// </summary>
        public async Task<(bool Success, string? Error)> TryRenderMermaidAsync(string mermaidSource,
            CancellationToken ct = default)
        {
            // Returns (false, message) instead of throwing for every missing tool; the
            // "NPX_NOT_FOUND: " prefix marks all three such cases.
            string nodeExe;
            try
            {
                nodeExe = GetToolsNodeExe();
            }
            catch (Exception ex)
            {
                // Any exception from the lookup counts as a missing tool, not only
                // DirectoryNotFoundException.
                return (false, "NPX_NOT_FOUND: " + ex.Message);
            }

            // Node must exist even though npx is what runs, since the npx launcher needs node to
            // work.
            if (!File.Exists(nodeExe))
                return (false, "NPX_NOT_FOUND: Node not found at " + nodeExe);

            // Uses the default localizer; a lookup failure here would throw, because only the node
            // lookup above is inside a try.
            var npxCmd = GetToolsNpxCmd();
            if (!File.Exists(npxCmd))
                return (false, "NPX_NOT_FOUND: npx not found at " + npxCmd);

            // A fixed folder under the system temp path is reused by every call and created if
            // missing.
            var workDir = Path.Combine(Path.GetTempPath(), "ride-mermaid-local");
            Directory.CreateDirectory(workDir);

            // Fresh GUIDs in "N" form (32 hex digits) keep parallel renders from overwriting each
            // other's input or output.
            var inputPath = Path.Combine(workDir, Guid.NewGuid().ToString("N") + ".mmd");
            var outputPath = Path.Combine(workDir, Guid.NewGuid().ToString("N") + ".svg");

            try
            {
                // The diagram text is written as UTF-8; the token can cancel this write, which
                // throws before any process is started.
                await File.WriteAllTextAsync(inputPath, mermaidSource, Encoding.UTF8, ct);

                // npx is started directly even on Windows, without the cmd.exe wrapper the
                // Prepare*Psi helpers use; -y skips npx's install prompt and -b none asks for a
                // transparent background.
                var psi = new ProcessStartInfo
                {
                    FileName = npxCmd,
                    Arguments = $"-y @mermaid-js/mermaid-cli@10.9.1 -i \"{inputPath}\" -o \"{outputPath}\" -b none -f svg",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // No working directory or PATH change is made, so npx runs in this process's
                // current folder with the inherited environment.
                using var proc = new Process { StartInfo = psi };

                var stdout = new StringBuilder();
                var stderr = new StringBuilder();

                proc.OutputDataReceived += (_, e) =>
                {
                    if (e.Data != null)
                        stdout.AppendLine(e.Data);
                };
                proc.ErrorDataReceived += (_, e) =>
                {
                    if (e.Data != null)
                        stderr.AppendLine(e.Data);
                };

                try
                {
                    // Launch failures return a message that includes the npx path so it can be
                    // seen in logs.
                    if (!proc.Start())
                        return (false, $"Failed to start '{npxCmd}'.");
                }
                catch (Exception ex)
                {
                    return (false, $"Failed to launch {npxCmd}: {ex.Message}");
                }

                // Reading both streams keeps verbose mermaid-cli output from filling a pipe and
                // stalling the render.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                // The token only stops Task.Run from starting; once the blocking wait has begun,
                // only the 120000 ms (120 s) limit ends it.
                var exited = await Task.Run(() => proc.WaitForExit(120000), ct);
                // On timeout the tree is killed and the render fails with a fixed message,
                // whatever output was captured.
                if (!exited)
                {
                    try
                    {
                        proc.Kill(true);
                    }
                    catch
                    {
                        // ignore
                    }

                    // The temporary files are still removed by the finally block on this path.
                    return (false, "mermaid-cli timed out after 120s");
                }

                // Stderr is preferred for the error text, then stdout, then a fixed message, so
                // the result never has a blank error.
                if (proc.ExitCode != 0)
                {
                    var error = stderr.ToString().Trim();
                    if (string.IsNullOrWhiteSpace(error))
                        error = stdout.ToString().Trim();
                    if (string.IsNullOrWhiteSpace(error))
                        error = "Unknown error running mermaid-cli.";

                    return (false, error);
                }

                // A zero exit code alone is not enough; the SVG file must exist too.
                if (!File.Exists(outputPath))
                    return (false, "mermaid-cli did not produce an output SVG file.");

                // The result is only a flag: the SVG is deleted in the finally block together with
                // the input, so its content is not returned.
                return (true, null);
            }
            finally
            {
                // Each delete has its own try, so a locked input file does not stop the output
                // file from being removed.
                try
                {
                    if (File.Exists(inputPath))
                        File.Delete(inputPath);
                }
                catch
                {
                    // ignore
                }

                try
                {
                    // Runs on every path, including success, after the existence check above.
                    if (File.Exists(outputPath))
                        File.Delete(outputPath);
                }
                catch
                {
                    // ignore
                }
            }
        }
    }
}
