using System.Security.Cryptography;
using App.Local.Utilities.Helpers;
using App.Local.Utilities.I18n;
using Contracts.Domain.Logic;
using Contracts.Dto;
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

    /// <summary>A step message that says a build was skipped or did not run (see DeployStepMessagesAsync).</summary>
    private static bool IsSkipMessage(string message) => message.StartsWith("Skipped", StringComparison.OrdinalIgnoreCase);

    /// <summary>The newer DeployLocalEnvironmentAsync's progress as the older jobs' step messages: the step under way,
    /// "Skipped: ..." with the error when it fails, and completedMessage when it succeeds.</summary>
    private IAsyncEnumerable<string> DeployStepMessagesAsync(DeployEnvironmentLocalRequestDto request, string completedMessage) =>
        DeployLocalEnvironmentAsync(request).Select(p => !p.Completed ? p.Steps.LastOrDefault()?.StepName ?? string.Empty : p.Success ? completedMessage : $"Skipped: {p.ErrorMessage}");

    /// <summary>The react app's built static site (Vite's dist folder, which holds index.html), or null when it is not built.</summary>
    private static string? FindPrecompiledStaticAssetsPath(string reactRoot) =>
        File.Exists(Path.Combine(reactRoot, "dist", "index.html")) ? Path.Combine(reactRoot, "dist") : null;

    /// <summary>Checks the branch to deploy from out in the project's local repository at the remote's latest commit.</summary>
    private async Task PrepareLatestCommitForLocalDeployment(DeployEnvironmentLocalRequestDto request)
    {
        var project = await GetProjectByIdAsync(request.ProjectId);
        var user = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserInfoDto>("UserManager", "GetUserInfoAsync", new GetUserInfoRequestDto());
        var password = await _sourceControlEngine.GetUserGitPassword(_userContextService.UserId!.Value);
        _localGitAccessor.OpenBranchResult(ProjectPathHelper.GetProjectRoot(project.Name), request.BranchToDeployFrom, user.GiteaUserName, password, $"deploy-env-{request.EnvironmentName}");
    }

    private Task<ProjectProvisioningInfoDto> ProvisioningInfoAsync(Guid projectId) =>
        _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectProvisioningInfoDto>("ProjectManager", "GetProjectProvisioningInfoAsync", new ProjectIdDto { ProjectId = projectId });

    /// <summary>Deletes the environment's Supabase project (SupabaseEngine.DeleteProjectAsync) and clears it from the environment's record.</summary>
    private async Task<(List<EnvironmentOperationProgressDto> EnvironmentOperationProgressDtos, bool Success, string? Result)> DeleteSupabaseProjectAsync(ProjectFullDto project, ProjectEnvironmentDto env)
    {
        var stepName = (await _localizerFactory.CreateAsync()).T(LocalStringKey.Cleanup_DeleteSupabaseProjectStep);
        try
        {
            await _supabaseEngine.DeleteProjectAsync(new DeleteSupabaseProjectArgs { UserId = _userContextService.UserId!.Value, ProjectRef = env.SupabaseProjectRef });
            env.SupabaseProjectRef = env.SupabaseProjectName = env.SupabaseHost = env.SupabasePort = string.Empty;
            await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("ProjectManager", "UpdateProjectInfo", project);
            return ([new() { StepName = stepName, Status = "Succeeded" }], true, null);
        }
        catch (Exception ex)
        {
            return ([new() { StepName = stepName, Status = "Failed", Description = ex.Message }], false, ex.Message);
        }
    }

    /// <summary>Deletes the environment's app server (stepKey Cleanup_DeleteAzureWebAppStep) or static site (Cleanup_DeleteAzureStaticWebAppStep)
    /// through AzureResourceEngine and clears it from the environment's record.</summary>
    private async IAsyncEnumerable<EnvironmentOperationProgressDto> DeleteEnvironmentResourceAsync(ProjectFullDto project, ProjectEnvironmentDto env, LocalStringKey stepKey)
    {
        var localizer = await _localizerFactory.CreateAsync();
        string? error = null;
        try
        {
            var provInfo = await ProvisioningInfoAsync(project.Id);
            if (stepKey == LocalStringKey.Cleanup_DeleteAzureWebAppStep)
            {
                await _azureResourceEngine.DeleteLinuxWebAppAsync(provInfo.AzureSubscriptionId, project.AzureResourceGroupName, env.AzureAppServiceName, provInfo.AzureTenantId);
                env.AzureAppServiceName = env.AzureAppServiceUrl = string.Empty;
            }
            else
            {
                await _azureResourceEngine.DeleteStaticWebAppAsync(provInfo.AzureSubscriptionId, project.AzureResourceGroupName, env.AzureStaticWebAppName, provInfo.AzureTenantId);
                env.AzureStaticWebAppName = env.AzureStaticWebAppUrl = env.AzureStaticWebAppSku = string.Empty;
            }
            await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("ProjectManager", "UpdateProjectInfo", project);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        yield return new EnvironmentOperationProgressDto { StepName = localizer.T(stepKey), Status = error == null ? "Succeeded" : "Failed", Description = error };
    }
}
