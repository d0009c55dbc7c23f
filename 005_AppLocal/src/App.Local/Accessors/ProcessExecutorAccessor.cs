/*
 * Starts one process with both output streams captured line by line, waits for it, and kills its
 * whole tree when the wait is cancelled.
 */
using System.Diagnostics;

namespace App.Local.Accessors;

/// <summary>Runs a command from the PATH to its end and returns its exit code and output lines.</summary>
public class ProcessExecutorAccessor
{
    public async Task<(int ExitCode, List<string> OutputLines, List<string> ErrorLines)> RunProcessAsync(
        string command, string arguments, string workingDirectory, CancellationToken cancellationToken = default)
    {
        // On Windows the command runs through cmd.exe, so names that cmd resolves on the PATH run
        // as well. /d skips AutoRun commands, and /s with the outer quotes makes cmd strip only
        // those quotes, keeping the command line as written. Elsewhere the command is started
        // directly.
        var psi = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("cmd.exe", $"/d /s /c \"{command} {arguments}\"")
            : new ProcessStartInfo(command, arguments);
        psi.WorkingDirectory = workingDirectory;
        // Redirecting the streams below requires UseShellExecute to be false.
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.CreateNoWindow = true;

        var output = new List<string>();
        var errors = new List<string>();
        using var process = new Process { StartInfo = psi };
        // The handlers run on other threads, so each list is locked. A null Data signals the end
        // of a stream and is skipped.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (errors) errors.Add(e.Data); };
        process.Start();
        // Reading starts right after Start, so neither pipe fills up and stalls the child process.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Kills the entire tree, which includes the command running under the cmd.exe wrapper,
            // then rethrows the cancellation.
            process.Kill(entireProcessTree: true);
            throw;
        }

        // Copies both lists under their locks, so a late handler cannot change what is returned. A
        // nonzero exit code is returned to the caller, not thrown.
        lock (output) lock (errors)
            return (process.ExitCode, output.ToList(), errors.ToList());
    }
}
