using System.Runtime.CompilerServices;
using App.Local.Utilities;
using Contracts.Dto.Tasks;
using Contracts.Issues;
using App.Local.Utilities.Helpers;
using App.Local.Utilities.I18n;
using Contracts.Domain.Logic;
using Contracts.Dto;
using Contracts.Dto.Environments;

namespace App.Local.Managers;

/// <summary>The private helpers that the streamed environment jobs of the other LocalProjectManager parts call.</summary>
public partial class LocalProjectManager
{
    /// <summary>
    /// A step counts as failed whenever it is not completed, so a step still under way also reads
    /// as failed here.
    /// </summary>
    private static bool IsStepFailed(EnvironmentOperationStepDto step) => !step.IsCompleted;

    private static bool StepFailed(EnvironmentOperationStepDto step) => IsStepFailed(step);

    /// <summary>Writes a script beside the environment's desktop build that starts it.</summary>
    private async IAsyncEnumerable<EnvironmentOperationProgressDto> CreateDesktopStartupScriptAsync(Guid projectId, string environmentName)
    {
        var localizer = await _localizerFactory.CreateAsync();
        var output = await GetEnvironmentDeployOutputAsync(new GetEnvironmentDeployOutputRequestDto { ProjectId = projectId, EnvironmentName = environmentName });
        // Both paths are needed, because the script is written into the output folder and points
        // at the primary artifact. If either is missing, the step ends Failed and no file is
        // written.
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

        // On Windows, start is given an empty title first so that the quoted path is taken as the
        // program to run. Other systems get a sh script that calls open.
        var (name, text) = OperatingSystem.IsWindows()
            ? ("start.cmd", $"@start \"\" \"{output.LocalPrimaryArtifactPath}\"\r\n")
            : ("start.command", $"#!/bin/sh\nopen \"{output.LocalPrimaryArtifactPath}\"\n");
        var scriptPath = Path.Combine(output.LocalArtifactOutputPath, name);
        await File.WriteAllTextAsync(scriptPath, text);
        // The new file has no execute bit. OR-ing in UserExecute keeps the existing mode bits and
        // lets the owner run the script.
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
        DeployOnceAsync(request).Select(p => !p.Completed ? p.Steps.LastOrDefault()?.StepName ?? string.Empty : p.Success ? completedMessage : $"Skipped: {p.ErrorMessage}");

    /// <summary>The deploys that DeployEnvironmentAsync's runs started, each under its run's request, with what it reported.</summary>
    private static readonly ConditionalWeakTable<DeployEnvironmentLocalRequestDto, List<EnvironmentOperationProgressDto>> DeploysByRun = new();

    /// <summary>The run's one deploy (the newer DeployLocalEnvironmentAsync): the first step that deploys starts it, the steps after
    /// it are told what it reported.</summary>
    private async IAsyncEnumerable<EnvironmentOperationProgressDto> DeployOnceAsync(DeployEnvironmentLocalRequestDto request)
    {
        // Every caller after the first gets a replay of what the first caller recorded; the deploy
        // does not run again. A caller that stops early, such as DeployEnvironmentAsync breaking
        // on "Failed", leaves the list ending there, and later replays end there too.
        if (DeploysByRun.TryGetValue(request, out var reported))
        {
            foreach (var progress in reported)
                yield return progress;
            yield break;
        }
        reported = new List<EnvironmentOperationProgressDto>();
        // The entry is added before the first progress arrives, so later steps of the same run
        // find it even while this deploy is still streaming.
        DeploysByRun.Add(request, reported);
        await foreach (var progress in DeployLocalEnvironmentAsync(request))
        {
            reported.Add(progress);
            yield return progress;
        }
    }

    /// <summary>The database migrations of a deploy, which the run's deploy applies; when it fails, the issue
    /// "ApplySupabaseMigrationsFailedDuringDeploy" is recorded for the project ("Id").</summary>
    private async IAsyncEnumerable<EnvironmentOperationProgressDto> ApplySupabaseMigrationsAsync(DeployEnvironmentLocalRequestDto request)
    {
        // This does not apply migrations on its own; it relays the run's one deploy. If it is the
        // first DeployOnceAsync consumer for this request, it starts the whole deploy.
        await foreach (var progress in DeployOnceAsync(request))
        {
            // One issue is recorded for each Failed progress, including replayed ones.
            // DeployEnvironmentAsync and DeleteEnvironmentAsync find it by this code and by "Id"
            // equal to ProjectId.ToString().
            if (progress.Status == "Failed")
                IssueCentral.Record(new Issue { Code = "ApplySupabaseMigrationsFailedDuringDeploy", Message = progress.ErrorMessage, SupportingData = { ["Id"] = request.ProjectId.ToString() } });
            yield return progress;
        }
    }

    /// <summary>The react app's built static site (Vite's dist folder, which holds index.html), or null when it is not built.</summary>
    private static string? FindPrecompiledStaticAssetsPath(string reactRoot) =>
        File.Exists(Path.Combine(reactRoot, "dist", "index.html")) ? Path.Combine(reactRoot, "dist") : null;

    /// <summary>Checks the branch to deploy from out in the project's local repository at the remote's latest commit.</summary>
    private async Task PrepareLatestCommitForLocalDeployment(DeployEnvironmentLocalRequestDto request)
    {
        var project = await GetProjectByIdAsync(request.ProjectId);
        var user = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserInfoDto>("UserManager", "GetUserInfoAsync", new GetUserInfoRequestDto());
        // UserId!.Value throws when the context has no user id.
        var password = await _sourceControlEngine.GetUserGitPassword(_userContextService.UserId!.Value);
        // The last argument is built from the environment name; for example, environment "Prod"
        // gives "deploy-env-Prod".
        _localGitAccessor.OpenBranchResult(ProjectPathHelper.GetProjectRoot(project.Name), request.BranchToDeployFrom, user.GiteaUserName, password, $"deploy-env-{request.EnvironmentName}");
        // the cloud deploys a task's branch by the task: the branch's task, if it has one, is the one to deploy
        var taskByBranch = await _cloudServiceAccessor.InvokeCloudMethodAsync<GetTaskByBranchNameResponseDto>("TaskManager", "GetTaskByBranchName",
            new GetTaskByBranchNameRequestDto { ProjectId = request.ProjectId, BranchName = request.BranchToDeployFrom! });
        // The request's TaskId is kept when the cloud call returns null or the branch has no task.
        // Changing the request does not change its identity, so its DeploysByRun entry is still
        // found.
        request.TaskId = taskByBranch?.Task?.Id ?? request.TaskId;
    }

    private Task<ProjectProvisioningInfoDto> ProvisioningInfoAsync(Guid projectId) =>
        _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectProvisioningInfoDto>("ProjectManager", "GetProjectProvisioningInfoAsync", new ProjectIdDto { ProjectId = projectId });
}
