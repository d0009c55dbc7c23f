using System.Security.Cryptography;
using App.Local.Utilities.I18n;
using Contracts.Dto.Environments;

namespace App.Local.Managers;

/// <summary>The private helpers that the streamed environment jobs of the other LocalProjectManager parts call.</summary>
public partial class LocalProjectManager
{
    private static bool IsStepFailed(EnvironmentOperationStepDto step) => !step.IsCompleted;

    private static bool StepFailed(EnvironmentOperationStepDto step) => IsStepFailed(step);

    /// <summary>A database password for a new Supabase project: 32 random letters and digits.</summary>
    private static string NewDatabasePassword() =>
        RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 32);

    /// <summary>Writes a script beside the environment's desktop build that starts it.</summary>
    private async IAsyncEnumerable<EnvironmentOperationProgressDto> CreateDesktopStartupScriptAsync(Guid projectId, string environmentName)
    {
        var localizer = await _localizerFactory.CreateAsync();
        var output = await GetEnvironmentDeployOutputAsync(new GetEnvironmentDeployOutputRequestDto { ProjectId = projectId, EnvironmentName = environmentName });
        if (output.LocalArtifactOutputPath == null || output.LocalPrimaryArtifactPath == null)
        {
            yield return new EnvironmentOperationProgressDto
            {
                StepName = localizer.T(LocalStringKey.Stream_StepDesktopStartupScript),
                Status = "Failed",
                Description = localizer.T(LocalStringKey.Project_DesktopAppSkippedNotFoundReason)
            };
            yield break;
        }

        var (name, text) = OperatingSystem.IsWindows()
            ? ("start.cmd", $"@start \"\" \"{output.LocalPrimaryArtifactPath}\"\r\n")
            : ("start.command", $"#!/bin/sh\nopen \"{output.LocalPrimaryArtifactPath}\"\n");
        var scriptPath = Path.Combine(output.LocalArtifactOutputPath, name);
        await File.WriteAllTextAsync(scriptPath, text);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(scriptPath, File.GetUnixFileMode(scriptPath) | UnixFileMode.UserExecute);

        yield return new EnvironmentOperationProgressDto
        {
            StepName = localizer.T(LocalStringKey.Stream_StepDesktopStartupScript),
            Status = "Succeeded",
            Description = scriptPath
        };
    }
}
