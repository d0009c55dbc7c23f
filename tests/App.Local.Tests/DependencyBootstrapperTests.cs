/*
 * Runs the built bootstrapper DLL under dotnet as a child process, with HOME pointed at a fresh
 * temp directory. It then checks the exit code, the tool report on standard output, and that an
 * installers cache folder was created under that home.
 */
using System.Diagnostics;

namespace App.Local.Tests;

public class DependencyBootstrapperTests
{
    [Fact]
    public void Main_ChecksEachToolAndSaysWhatItFound()
    {
        var home = Directory.CreateTempSubdirectory("ride-home-").FullName;
        var dll = Path.Combine(AppContext.BaseDirectory, "Ride.DependencyBootstrapper.dll");
        var psi = new ProcessStartInfo("dotnet", $"\"{dll}\"") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["HOME"] = home;

        using var process = Process.Start(psi)!;
        // Standard output is read to the end before WaitForExit, so the child cannot stall writing
        // into a full pipe while the test waits on it.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        Assert.Equal(0, process.ExitCode);
        Assert.StartsWith("Checking your system...", output);
        Assert.Contains("[dotnet SDK 8]", output);
        Assert.Contains("Node.js:", output);
        Assert.Contains("Git: OK", output);
        Assert.True(Directory.Exists(Path.Combine(home, "Tools", ".cache", "installers")));
    }
}
