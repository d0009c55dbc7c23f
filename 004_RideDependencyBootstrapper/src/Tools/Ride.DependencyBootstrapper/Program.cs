/*
 * Prepares a developer machine by making sure a .NET 8 SDK, Node.js and Git are present under the
 * user's Tools folder or on PATH. Main first downloads every installer artifact for the current OS
 * into a cache folder, and only then walks the tool specs for that OS and checks or installs each
 * one. Each ToolSpec bundles the command used to read a version, a parser for its output, the
 * minimum version and an install action. Version checks, PATH probes and installers all run
 * through Run, which captures output and turns start failures and exceptions into exit code -1.
 * PATH changes are persisted to the Windows user environment or appended to a macOS shell profile.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Ride.DependencyBootstrapper;

internal static class Program
{
    /// <summary>
    /// Evaluated once at type initialization; every OS branch below tests these two flags, and code
    /// paths that match neither platform either do nothing or throw PlatformNotSupportedException.
    /// </summary>
    private static readonly bool IsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    private static readonly bool IsMac     = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
    /// <summary>
    /// Fixed to X64 rather than read from the runtime, so NodeRidSuffix yields "darwin-x64" on
    /// macOS.
    /// </summary>
    private static readonly Architecture ProcessArch = Architecture.X64;

    /// <summary>
    /// Every install target and the installer cache live under this folder in the user's home
    /// directory, e.g. C:\Users\name\Tools on Windows.
    /// </summary>
    private static readonly string ToolsRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Tools");

    /// <summary>
    /// Downloads are written here and the install methods read them back by the same file names, so
    /// the two must stay in step; the fatal error log is written here too.
    /// </summary>
    private static readonly string CacheDir = Path.Combine(ToolsRoot, ".cache", "installers");

    // -- Mac: timeout for Command Line Tools dialog ---------------------------
    private static readonly TimeSpan CommandLineToolsWaitTimeout = Timeout.InfiniteTimeSpan;



    // -- Artifacts -------------------------------------------------------------
    private static string NodeRidSuffix =>
        IsWindows
            ? "win-x64"
            : ProcessArch == Architecture.Arm64
                ? "darwin-arm64"
                : "darwin-x64";

    /// <summary>
    /// For example, on Windows this is node-v23.9.0-win-x64.zip, and on macOS
    /// node-v23.9.0-darwin-x64.tar.gz.
    /// </summary>
    private static string NodeArchiveFileName =>
        $"node-v23.9.0-{NodeRidSuffix}{(IsWindows ? ".zip" : ".tar.gz")}";

    private static string DotnetInstallerFileName =>
        IsWindows ? "dotnet-install.ps1" : "dotnet-install.sh";

    /// <summary>
    /// Name of the single top-level folder the Node archive is expected to unpack into; it is used
    /// to build the Node spec's OurFolder.
    /// </summary>
    private static string NodeExtractedFolder =>
        "node-v23.9.0-" + NodeRidSuffix;

    /// <summary>
    /// Selects the spec table for the current OS; any OS other than Windows gets the macOS table.
    /// </summary>
    private static ToolSpec[] Specs => IsWindows ? WindowsSpecs : MacSpecs;

    /// <summary>
    /// Specs are processed in array order, so the dotnet SDK is always handled first. ForceInstall
    /// makes it reinstall on every run whatever version is detected.
    /// </summary>
    private static readonly ToolSpec[] WindowsSpecs =
    [
        new(
            "dotnet SDK 8",
            Exe: "dotnet",
            Args: "--list-sdks",
            Required: new Version(8, 0),
            Parse: ParseDotnet,
            Install: InstallDotNet,
            OurFolder: () => Path.Combine(ToolsRoot, "dotnet"),
            ProbeName: "dotnet.exe",
            ForceInstall: true),
        new(
            "Node.js",
            Exe: "node",
            Args: "--version",
            Required: new Version(23, 9),
            Parse: ParseNode,
            Install: InstallNode,
            OurFolder: () => Path.Combine(ToolsRoot, "node", NodeExtractedFolder),
            ProbeName: "node.exe"),
        new(
            "Git",
            Exe: "git",
            Args: "--version",
            Required: new Version(2, 3),
            Parse: ParseGit,
            Install: InstallGit,
            OurFolder: () => Path.Combine(ToolsRoot, "git"),
            ProbeName: "git.exe"),
    ];

    /// <summary>
    /// Git has an empty OurFolder here because on macOS it comes from the system, Command Line
    /// Tools or Homebrew, so it is never reported as a local install.
    /// </summary>
    private static readonly ToolSpec[] MacSpecs =
    [
        new(
            "dotnet SDK 8",
            Exe: "dotnet",
            Args: "--list-sdks",
            Required: new Version(8, 0),
            Parse: ParseDotnet,
            Install: InstallDotNet,
            OurFolder: () => Path.Combine(ToolsRoot, "dotnet"),
            ProbeName: "dotnet",
            ForceInstall: true),
        new(
            "Node.js",
            Exe: "node",
            Args: "--version",
            Required: new Version(23, 9),
            Parse: ParseNode,
            Install: InstallNode,
            OurFolder: () => Path.Combine(ToolsRoot, "node", NodeExtractedFolder, "bin"),
            ProbeName: "node"),
        new(
            "Git",
            Exe: "git",
            Args: "--version",
            Required: new Version(2, 30),
            Parse: ParseGit,
            Install: InstallGit,
            OurFolder: static () => string.Empty,
            ProbeName: "git"),
    ];

    // ------------------------------------------------------------------------
    public static async Task Main()
    {
        // Any exception from downloading ends the run before any tool is checked; install failures
        // are caught per tool inside EnsureAllTools and do not reach this handler.
        try
        {
            Console.WriteLine("Checking your system...");
            // The cache folder must exist before DownloadArtifactAsync writes into it.
            Directory.CreateDirectory(CacheDir);

            // All artifacts are fetched before anything is installed, because the install actions
            // read their inputs from CacheDir.
            await DownloadInstallersAsync();
            EnsureAllTools();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[Ride.DependencyBootstrapper] fatal error: " + ex.Message);
            TryWriteFatalLog(ex);
            // A nonzero exit code is set only for errors that escape to this level.
            Environment.ExitCode = 1;
        }
    }
    
    // -- Per-OS installer URIs -------------------------------------------------
    private static IEnumerable<(string FileName, string Url)> ArtifactList()
    {
        if (IsWindows)
        {
            // Windows fetches all three artifacts from one storage bucket; the Git entry is cached
            // as git-portable.exe regardless of its remote name.
            yield return (DotnetInstallerFileName,
                "https://installers.example/storage/v1/object/public/installers/" + DotnetInstallerFileName);
            yield return (NodeArchiveFileName,
                "https://installers.example/storage/v1/object/public/installers/" + NodeArchiveFileName);
            yield return ("git-portable.exe",
                "https://installers.example/storage/v1/object/public/installers/PortableGit-2.50.1-64-bit.7z.exe");
        }
        else if (IsMac)
        {
            // On macOS only the dotnet script and the Node archive are downloaded; no Git artifact
            // is listed.
            yield return (DotnetInstallerFileName, $"https://dot.net/v1/{DotnetInstallerFileName}");
            yield return (NodeArchiveFileName, $"https://nodejs.org/dist/v23.9.0/{NodeArchiveFileName}");
            // on mac git comes from Apple Command Line Tools / brew / system
        }
    }

    /// <summary>
    /// Acts as a simple cache: a file that already exists with nonzero length is reused, so a
    /// previous download is never refreshed.
    /// </summary>
    private static async Task DownloadInstallersAsync()
    {
        using var http = CreateHttpClient();

        foreach ((string fileName, string url) in ArtifactList())
        {
            string destination = Path.Combine(CacheDir, fileName);
            if (File.Exists(destination) && new FileInfo(destination).Length > 0)
                continue;

            // Clears a zero-length leftover before downloading again.
            SafeDelete(destination);
            await DownloadArtifactAsync(http, fileName, url, destination);
        }
    }

    /// <summary>
    /// The 10-minute timeout covers each whole request, because DownloadArtifactAsync asks for the
    /// full content to be read before it returns.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
        };
        var http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromMinutes(10),
        };
        http.DefaultRequestHeaders.UserAgent.Clear();
        http.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("Ride.DependencyBootstrapper", "1.0"));
        return http;
    }

    /// <summary>
    /// The body is buffered fully in memory and written in one call, so the destination file is
    /// only created once the whole download has succeeded.
    /// </summary>
    private static async Task DownloadArtifactAsync(
        HttpClient http, string fileName, string url, string destination)
    {
        try
        {
            using HttpResponseMessage response = 
                await http.GetAsync(url, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
            // Non-success status codes throw here and go through the catch below, like network
            // errors.
            response.EnsureSuccessStatusCode();

            byte[] bytes;
            using (Stream src = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            {
                using var memStream = new MemoryStream();
                await src.CopyToAsync(memStream).ConfigureAwait(false);
                bytes = memStream.ToArray();
            }

            Console.WriteLine($"Downloaded {fileName}: {bytes.Length} bytes");
            await File.WriteAllBytesAsync(destination, bytes).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Removes any partly written file so the next run will not treat it as a cached
            // artifact, then wraps the error with the file, URL and destination in its message.
            SafeDelete(destination);
            throw new InvalidOperationException(
                $"Failed to download {fileName} from {url} and write it to {destination}: {e.Message}", e);
        }
    }

    /// <summary>
    /// Errors during deletion are swallowed, so callers cannot tell whether the file was removed.
    /// </summary>
    private static void SafeDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch { /* best effort */ }
    }

    // -- Main bootstrapping loop -----------------------------------------------
    private static void EnsureAllTools()
    {
        // For a non-forced spec, an install happens only when no version is detected or the
        // detected version is below Required.
        foreach (ToolSpec spec in Specs)
        {
            // Forced specs skip detection entirely and run Install, then read the version only to
            // report it.
            if (spec.ForceInstall)
            {
                Console.WriteLine($"[{spec.Name}] installing into {spec.OurFolder()} ...");
                try
                {
                    spec.Install();
                    // A null version here only changes the message; the install is still reported
                    // as completed.
                    Version? v = GetVersion(spec);
                    Console.WriteLine(v != null ? $"[{spec.Name}] ready (SDK {v})." : $"[{spec.Name}] install completed.");
                }
                catch (Exception e)
                {
                    Console.WriteLine("[" + spec.Name + "] install failed: " + e.Message);
                }
                continue;
            }

            // Detection may run different executables than the PATH probe below; see GetVersion
            // for the dotnet and node cases.
            Version? detected = GetVersion(spec);
            string? onPath = FirstInPath(spec.ProbeName) ?? string.Empty;
            // fromOurFolder only chooses between "local install" and "system PATH" in the OK
            // message and does not affect whether an install runs.
            bool fromOurFolder = !string.IsNullOrEmpty(spec.OurFolder())
                && ResidesUnder(onPath, spec.OurFolder()!);

            // Version comparison is component-wise; for example a detected Git 2.50.1 satisfies a
            // Required 2.3 because its minor part 50 is greater than 3.
            if (detected != null && detected >= spec.Required)
            {
                Console.WriteLine(
                    $"{spec.Name}: OK (v{detected}) via {(fromOurFolder ? "local install" : "system PATH")}.");
                continue;
            }

            Console.WriteLine($"{spec.Name}: installing/upgrading to >= {spec.Required} ...");
            try
            {
                spec.Install();
                Version? after = GetVersion(spec);
                Console.WriteLine(after != null
                    ? $"{spec.Name}: installation completed (now v{after})."
                    : $"{spec.Name}: installation finished.");
            }
            catch (Exception e)
            {
                // Install failures are printed and the loop moves on to the next spec.
                Console.WriteLine(spec.Name + ": installation failed: " + e.Message);
            }
        }
    }

    // -- Our installations -----------------------------------------------------
    private static string OurDotnetExe() =>
        Path.Combine(ToolsRoot, "dotnet", IsWindows ? "dotnet.exe" : "dotnet");

    /// <summary>
    /// Returns the executable inside the first subfolder of ToolsRoot/node, which matches the
    /// layout InstallNode produces by clearing the folder and extracting one archive; returns null
    /// if that file is absent.
    /// </summary>
    private static string? OurNodeExe()
    {
        string nodeRoot = Path.Combine(ToolsRoot, "node");
        if (!Directory.Exists(nodeRoot)) return null;

        string inner = Directory.EnumerateDirectories(nodeRoot).FirstOrDefault() ?? nodeRoot;
        string exe = IsWindows ? Path.Combine(inner, "node.exe") : Path.Combine(inner, "bin", "node");
        return File.Exists(exe) ? exe : null;
    }

    // -- DotNET Installation ----------------------------------------------------
    private static void InstallDotNet()
    {
        // The script must already be in CacheDir from DownloadInstallersAsync; this method does
        // not download it.
        string script = Path.Combine(CacheDir, DotnetInstallerFileName);
        string targetDir = Path.Combine(ToolsRoot, "dotnet");
        Directory.CreateDirectory(targetDir);

        if (IsWindows) // Windows Powershell
        {
            // Runs the installer script for SDK 8.0.418 into targetDir with -NoPath, and the PATH
            // change is made separately below.
            string args = "-NoProfile -NonInteractive -NoLogo -ExecutionPolicy Bypass "
                        + $"-File \"{script}\" -Version 8.0.418 -InstallDir \"{targetDir}\" -NoPath";
            (int code, _, string err) = Run("powershell.exe", args, timeoutMs: 600000);
            if (code != 0) throw new InvalidOperationException("dotnet-install.ps1 failed: " + err);

            // The user-level Path, DOTNET_ROOT and DOTNET_MULTILEVEL_LOOKUP settings affect
            // processes started later, not this running process.
            AddToUserPath(targetDir);
            Environment.SetEnvironmentVariable("DOTNET_ROOT", targetDir, EnvironmentVariableTarget.User);
            Environment.SetEnvironmentVariable("DOTNET_MULTILEVEL_LOOKUP", "0", EnvironmentVariableTarget.User);
            return;
        }

        if (IsMac) // Zsh / Bash
        {
            if (!File.Exists(script))
                throw new FileNotFoundException("dotnet install script not found", script);

            // The chmod result is ignored; the script is then run through /bin/bash either way.
            Run("/bin/chmod", $"+x \"{script}\"", 600000);

            string args = $"\"{script}\" --version 8.0.418 --install-dir \"{targetDir}\" --no-path";
            (int code, _, string err) = Run("/bin/bash", args, timeoutMs: 600000);
            if (code != 0) throw new InvalidOperationException("dotnet-install.sh failed: " + err);

            AddToUserPath(targetDir);
            // Without a target these set variables only for the current process and its children;
            // persistence comes from the profile line added by AddToUserPath.
            Environment.SetEnvironmentVariable("DOTNET_ROOT", targetDir);
            Environment.SetEnvironmentVariable("DOTNET_MULTILEVEL_LOOKUP", "0");
            return;
        }

        throw new PlatformNotSupportedException("Only Windows and macOS are supported.");
    }

    // -- Node Installation -----------------------------------------------------
    private static void InstallNode()
    {
        string archive = Path.Combine(CacheDir, NodeArchiveFileName);
        string targetDir = Path.Combine(ToolsRoot, "node");

        // Removes any earlier Node install first, so the extracted tree is the only subfolder
        // OurNodeExe and the lookup below will find.
        if (Directory.Exists(targetDir))
            Directory.Delete(targetDir, recursive: true);

        Directory.CreateDirectory(targetDir);

        if (IsWindows)
        {
            ZipFile.ExtractToDirectory(archive, targetDir);
        }
        else if (IsMac)
        {
            ExtractTarGz(archive, targetDir);
        }
        else
            throw new PlatformNotSupportedException("Only Windows and macOS are supported.");

        // node-vX.Y.Z-win-x64 within the archive directory.
        string inner = Directory.EnumerateDirectories(targetDir).FirstOrDefault() ?? targetDir;
        // Example: on Windows this adds ToolsRoot\node\node-v23.9.0-win-x64; on macOS it adds that
        // folder's bin subfolder.
        AddToUserPath(IsWindows ? inner : Path.Combine(inner, "bin"));
    }

    // -- Git installation -----------------------------------------------------
    private static void InstallGit()
    {
        // On an OS that is neither Windows nor macOS this returns without doing anything.
        if (IsWindows)
        {
            InstallGitWindows();
            return;
        }

        if (IsMac)
        {
            InstallGitMac();
            return;
        }
    }

    /// <summary>
    /// Deletes any previous Git folder, runs the cached self-extracting archive to unpack into it,
    /// and adds its cmd subfolder to the user Path.
    /// </summary>
    private static void InstallGitWindows()
    {
        string installer = Path.Combine(CacheDir, "git-portable.exe");
        string targetDir = Path.Combine(ToolsRoot, "git");

        if (Directory.Exists(targetDir))
            Directory.Delete(targetDir, recursive: true);
        Directory.CreateDirectory(targetDir);

        // -o target dir / -y: self-extracting archive (we do the extraction).
        // PATH setting is for cmd scripts.
        (int code, _, string err) =
            Run(installer, $" -o\"{targetDir}\" -y", timeoutMs: 600000);
        if (code != 0) throw new InvalidOperationException("PortableGit extraction failed: " + err);

        AddToUserPath(Path.Combine(targetDir, "cmd"));
    }

    private static void InstallGitMac()
    {
        // Tries three sources in order: Git already on PATH, then Apple Command Line Tools, then
        // Homebrew, and throws if none gives a working git.
        if (GitIsUsable(FirstInPath("git")))
        {
            Console.WriteLine("Git already available on PATH - skipping install.");
            return;
        }

        // This may block until the Command Line Tools installer finishes; see
        // WaitForCommandLineToolsCompletion.
        EnsureCommandLineTools();

        if (GitIsUsable(FirstInPath("git")))
        {
            Console.WriteLine("Git available via Apple Command Line Tools.");
            return;
        }

        // Homebrew is used only when a brew executable is found on PATH.
        string? brew = FirstInPath("brew");
        if (!string.IsNullOrEmpty(brew))
        {
            Console.WriteLine("Installing Git via Homebrew ...");
            (int code, _, string err) = Run(brew, "install git", timeoutMs: 600000);
            if (code != 0)
                throw new InvalidOperationException("brew install git failed: " + err);
            if (GitIsUsable(FirstInPath("git")))
            {
                Console.WriteLine("Git available via Homebrew.");
                return;
            }
            // A successful brew exit code is not enough; Git must also run from PATH afterwards.
            throw new InvalidOperationException("Homebrew reported success installing Git, but Git is still not usable.");
        }

        throw new InvalidOperationException(
            "Git is not installed and neither Command Line Tools nor Homebrew are available. "
          + "Install Git manually (e.g. `xcode-select --install` or Homebrew) and rerun this tool.");
    }

    private static void EnsureCommandLineTools()
    {
        if (CommandLineToolsPresent())
            return;

        Console.WriteLine("Apple Command Line Tools not found. Attempting to launch installer...");
        (int code, _, string err) = Run("xcode-select", "--install", timeoutMs: 600000);
        // A nonzero exit code from xcode-select --install stops the run here.
        if (code != 0)
            throw new InvalidOperationException("Unable to launch Command Line Tools installer: " + err);

        Console.WriteLine("Command Line Tools installation initiated.");
        Console.WriteLine("A macOS dialog may request your password and/or an icon may appear in your menu bar.");
        Console.WriteLine("Waiting for the installation to complete (leave this window open)...");

        // With the infinite timeout configured above, this wait ends only when the tools are
        // detected.
        WaitForCommandLineToolsCompletion(CommandLineToolsWaitTimeout);
    }

    /// <summary>
    /// Polls every 5 seconds and redraws a one-character spinner on the same console line using a
    /// carriage return.
    /// </summary>
    private static void WaitForCommandLineToolsCompletion(TimeSpan timeout)
    {
        char[] spinner = ['|', '/', '-', '\\'];
        Stopwatch sw = Stopwatch.StartNew();
        int spinIndex = 0;

        while (true)
        {
            if (CommandLineToolsPresent())
            {
                Console.WriteLine("\nApple Command Line Tools detected.");
                return;
            }

            // InfiniteTimeSpan turns this check off; with a finite timeout, the time is measured
            // from the first poll.
            if (timeout != Timeout.InfiniteTimeSpan && sw.Elapsed >= timeout)
            {
                Console.WriteLine();
                throw new InvalidOperationException(
                    "Timed out waiting for the Command Line Tools installation. Complete the installer and rerun this tool.");
            }

            Console.Write($"\rWaiting for Apple Command Line Tools to finish... {spinner[spinIndex++ % spinner.Length]}");
            // Each iteration also runs xcode-select and possibly git through
            // CommandLineToolsPresent, so one poll takes at least 5 seconds.
            Thread.Sleep(TimeSpan.FromSeconds(5));
        }
    }

    /// <summary>
    /// The tools count as present only if xcode-select -p succeeds, prints an existing folder, and
    /// that folder's usr/bin/git runs with exit code 0.
    /// </summary>
    private static bool CommandLineToolsPresent()
    {
        (int code, string stdout, _) = Run("xcode-select", "-p", timeoutMs: 600000);
        if (code != 0)
            return false;

        string developerDir = (stdout ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(developerDir) || !Directory.Exists(developerDir))
            return false;

        string cltGit = Path.Combine(developerDir, "usr", "bin", "git");
        if (!File.Exists(cltGit))
            return false;

        (int gitStatus, _, _) = Run(cltGit, "--version", timeoutMs: 10000);
        return gitStatus == 0;
    }

    /// <summary>
    /// Runs tar through /usr/bin/env so it is looked up on PATH, and turns a nonzero exit code into
    /// an exception that includes stderr.
    /// </summary>
    private static void ExtractTarGz(string archive, string targetDir)
    {
        (int code, _, string err) = Run(
            "/usr/bin/env", $"tar -xzf \"{archive}\" -C \"{targetDir}\"", timeoutMs: 600000);
        if (code != 0) throw new InvalidOperationException("tar extraction failed: " + err);
    }

    // -- Version detection ------------------------------------------------------
    private static Version? GetVersion(ToolSpec spec)
    {
        // Prefer only the local install for forced tool (DOTNET 8)
        // to honor MULTILEVEL_LOOKUP=0 and ignore any SDK 10 install.
        if (spec.Exe.Equals("dotnet", StringComparison.OrdinalIgnoreCase))
        {
            // For dotnet, the local install is tried first, and if it is missing or fails this
            // falls through to whatever dotnet is found on PATH at the end of the method.
            string ours = OurDotnetExe();
            if (File.Exists(ours))
            {
                (int code, string stdout, _) = Run(ours, spec.Args);
                if (code == 0) return spec.Parse(stdout);
            }
        }
        else if (spec.Exe.Equals("node", StringComparison.OrdinalIgnoreCase))
        {
            // Node is only ever detected from the local install, so a system Node on PATH never
            // satisfies the spec and Node gets installed locally.
            string? ourNode = OurNodeExe();
            if (!string.IsNullOrEmpty(ourNode) && File.Exists(ourNode))
            {
                (int code, string stdout, _) = Run(ourNode, spec.Args);
                if (code == 0) return spec.Parse(stdout);
            }
            // When the local node isn't present don't fall through to PATH
            return null;
        }

        (int exitCode, string output, _) = Run(spec.Exe, spec.Args);
        // Run returns -1 when the executable cannot be started, so a tool that is not installed
        // yields null.
        return exitCode == 0 ? spec.Parse(output) : null;
    }

    /// <summary>
    /// Reads dotnet --list-sdks output such as "8.0.418 [C:\Users\name\Tools\dotnet\sdk]" and
    /// returns the first SDK whose version starts with "8.", here 8.0.418; SDKs of other major
    /// versions are ignored.
    /// </summary>
    private static Version? ParseDotnet(string? text)
    {
        foreach (string line in (text ?? string.Empty).Split('\r', '\n'))
        {
            string trimmed = line.Trim();
            string firstToken = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
            if (!firstToken.StartsWith("8.", StringComparison.Ordinal)) continue;

            // Keeps only the first three numeric parts, so a preview suffix like "8.0.100-rc.1"
            // still parses as 8.0.100.
            Match m = Regex.Match(firstToken, @"^\d+\.\d+\.\d+");
            if (m.Success && Version.TryParse(m.Value, out Version? v))
                return v;
        }
        return null;
    }

    /// <summary>
    /// Takes the first vX.Y.Z in the output, e.g. "v23.9.0" becomes 23.9.0; returns null when
    /// nothing matches.
    /// </summary>
    private static Version? ParseNode(string? text)
    {
        string value = Regex.Match(text ?? string.Empty, @"v(\d+\.\d+\.\d+)").Groups[1].Value;
        return value.Length > 0 ? Version.Parse(value) : null;
    }

    /// <summary>
    /// Keeps three numeric parts and drops any platform suffix, e.g. "git version 2.50.1.windows.1"
    /// becomes 2.50.1.
    /// </summary>
    private static Version? ParseGit(string? text)
    {
        string value = Regex.Match(text ?? string.Empty, @"git version (\d+\.\d+\.\d+)").Groups[1].Value;
        return value.Length > 0 ? Version.Parse(value) : null;
    }

    // -- Misc error/probing ----------------------------------------------------
    private static void TryWriteFatalLog(Exception ex)
    {
        try
        {
            Directory.CreateDirectory(CacheDir);
            string logPath = Path.Combine(CacheDir, "bootstrapper-error.log");
            // Appends rather than overwrites, so errors from repeated runs build up with UTC ISO
            // 8601 timestamps and the full exception text.
            File.AppendAllText(logPath, $"[{DateTime.UtcNow:O}] {ex}\r\n\r\n");
            Console.Error.WriteLine("Details were written to " + logPath);
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Never throws: a failure to start, a timeout or an exception all come back as exit code -1
    /// with a message in the stderr slot.
    /// </summary>
    private static (int ExitCode, string Stdout, string Stderr) Run(
        string exe, string args, int timeoutMs = 600000)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using var proc = new Process();
            proc.StartInfo = psi;
            // Standard output and standard error are read asynchronously through events, so a
            // child that fills one pipe cannot block waiting on the other.
            proc.EnableRaisingEvents = true;

            var stdout = new StringBuilder();
            var stderr = new StringBuilder();
            using var outDone = new ManualResetEventSlim(false);
            using var errDone = new ManualResetEventSlim(false);

            proc.OutputDataReceived += (_, e) =>
            {
                // A null Data value marks end of stream, which signals that all output has been
                // received.
                if (e.Data == null) { outDone.Set(); return; }
                stdout.AppendLine(e.Data);
            };
            proc.ErrorDataReceived += (_, e) =>
            {
                if (e.Data == null) { errDone.Set(); return; }
                stderr.AppendLine(e.Data);
            };

            if (!proc.Start())
                return (-1, string.Empty, "Failed to start process");

            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            // On timeout the whole process tree is killed, and whatever stdout was collected so
            // far is returned with exit code -1.
            if (!proc.WaitForExit(timeoutMs))
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                return (-1, stdout.ToString(), $"Process timed out after {timeoutMs} ms");
            }

            // give async readers a grace period to drain
            outDone.Wait(millisecondsTimeout: 5000);
            errDone.Wait(millisecondsTimeout: 5000);

            // If a reader has not finished within its 5-second grace period, the returned text may
            // be missing its last lines.
            return (proc.ExitCode, stdout.ToString(), stderr.ToString());
        }
        catch (Exception e)
        {
            return (-1, string.Empty, e.Message);
        }
    }

    /// <summary>
    /// Uses where on Windows and which elsewhere, and returns only the first match, or null when
    /// the lookup fails.
    /// </summary>
    private static string? FirstInPath(string name)
    {
        (int code, string stdout, _) = Run(IsWindows ? "where" : "which", name);
        if (code != 0) return null;
        // Stripping carriage returns first handles the CRLF line endings that where prints on
        // Windows.
        return stdout.Replace("\r", string.Empty)
                     .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                     .FirstOrDefault();
    }

    /// <summary>
    /// A plain string prefix test on full paths with trailing separators removed, case-insensitive
    /// on Windows and case-sensitive elsewhere; returns false for an empty path or an empty folder.
    /// </summary>
    private static bool ResidesUnder(string candidate, string ourFolder)
    {
        if (string.IsNullOrEmpty(candidate) || string.IsNullOrEmpty(ourFolder)) return false;

        string fullCandidate = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar);
        string fullOurFolder = Path.GetFullPath(ourFolder).TrimEnd(Path.DirectorySeparatorChar);

        StringComparison cmp = IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return fullCandidate.StartsWith(fullOurFolder, cmp);
    }

    // -- PATH management (User PATH on Win; login profile on Mac) --------------
    private static void AddToUserPath(string dir)
    {
        // An empty directory is ignored.
        if (string.IsNullOrEmpty(dir)) return;

        if (IsWindows)
        {
            // Reads and writes only the user-scope Path, not the machine Path or this process's
            // PATH, so the change shows up in processes started later.
            string current = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.User) ?? string.Empty;
            List<string> parts = new(current.Split(';', StringSplitOptions.RemoveEmptyEntries));
            if (!parts.Contains(dir, StringComparer.OrdinalIgnoreCase))
            {
                // New entries are put at the front of the list so they take precedence over other
                // entries; a folder already listed, compared case-insensitively, is not added
                // again.
                parts.Insert(0, dir);
                Environment.SetEnvironmentVariable(
                    "Path", string.Join(';', parts), EnvironmentVariableTarget.User);
            }
            return;
        }

        if (IsMac)
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string shell = Environment.GetEnvironmentVariable("SHELL") ?? string.Empty;
            // Chooses the profile from $SHELL: .zprofile for zsh, .bash_profile for bash,
            // otherwise .profile.
            string profile = shell.Contains("zsh", StringComparison.OrdinalIgnoreCase) ? Path.Combine(home, ".zprofile")
                           : shell.Contains("bash", StringComparison.OrdinalIgnoreCase) ? Path.Combine(home, ".bash_profile")
                           : Path.Combine(home, ".profile");

            string exportLine = "export PATH=\"" + dir + ":$PATH\"";

            // An exact match on the export line makes repeated runs idempotent; a line that
            // differs only in spacing or quoting would still be appended.
            if (File.Exists(profile) &&
                File.ReadAllText(profile).Contains(exportLine, StringComparison.Ordinal))
                return;

            File.AppendAllText(profile,
                Environment.NewLine + "# Added by Ride Dependency Bootstrapper" + Environment.NewLine +
                exportLine + Environment.NewLine);
        }
    }

    /// <summary>
    /// Falls back to plain "git" when no path is given, and allows 30 seconds for git --version.
    /// </summary>
    private static bool GitIsUsable(string? gitExe)
        => Run(!string.IsNullOrEmpty(gitExe) ? gitExe : "git", "--version", 30000).ExitCode == 0;

    /// <summary>
    /// OurFolder is a delegate so it is computed when called, and ForceInstall defaults to false,
    /// so only specs that set it reinstall on every run.
    /// </summary>
    private sealed record ToolSpec(
        string Name, string Exe, string Args, Version Required,
        Func<string?, Version?> Parse, Action Install, Func<string?> OurFolder, string ProbeName, bool ForceInstall = false);
}
