/*
 * Streams the progress of deploying a project environment as a sequence of snapshots. It first
 * asks the cloud service to start the deployment. For desktop Electron projects it then checks out
 * the branch the server returned and builds a packaged desktop artifact with npm. Each step is
 * added to one shared progress object, and a snapshot is yielded after each change. A failed step
 * ends the stream with a failure snapshot; otherwise a completion snapshot ends it.
 */
using System.Net.Http.Json;
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities.I18n;
using Contracts.Dto;
using Contracts.Dto.Environments;
using Contracts.Dto.LocalGit;
using Contracts.Dto.Projects;
using Contracts.Dto.Tasks;
using Microsoft.Extensions.Configuration;
using App.Local.Utilities;
using App.Local.Utilities.Helpers;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;

namespace App.Local.Managers;

public partial class LocalProjectManager : IManagerService
{
    public async IAsyncEnumerable<EnvironmentOperationProgressDto> DeployLocalEnvironmentAsync(DeployEnvironmentLocalRequestDto request)
    {
        var localizer = await _localizerFactory.CreateAsync();
        var progress = new EnvironmentOperationProgressDto { Steps = [] };
        var project = await GetProjectByIdAsync(request.ProjectId);
        var branchName = default(string);
        progress.EnvironmentName = request.EnvironmentName;
        // Only projects whose flavor is marked desktop Electron get the local build step; a null
        // Flavor counts as false.
        var isDesktopElectron = project.Flavor?.IsDesktopElectron == true;

        var serverStepStatus = new
            EnvironmentOperationStepDto
            {
                StepName = localizer.T(LocalStringKey.Project_StepStartingDeployment),
                IsCompleted = false
            };
        progress.Steps.Add(serverStepStatus);
        // The first snapshot shows the starting step as not completed, before any network call is
        // made.
        yield return progress.Clone();

        try
        {
            var response = await _cloudServiceAccessor.InvokeCloudMethodAsync<StartDeployEnvironmentResponseDto>(
                "ProjectManager", "StartDeployEnvironmentAsync",
                new DeployEnvironmentServerRequestDto
                {
                    ProjectId = request.ProjectId,
                    EnvironmentName = request.EnvironmentName,
                    TaskId = request.TaskId
                });
            // A null response and a response with Success false both count as failure; the
            // server's message is preferred over the localized default.
            if (response is not { Success: true })
                serverStepStatus.ErrorMessage = response?.Message ?? localizer.T(LocalStringKey.Project_FailedToStartDeployment);
            else
            {
                serverStepStatus.IsCompleted = true;
                // The branch name is kept for the local checkout in the desktop step.
                branchName = response.BranchName;
            }
        }
        catch (Exception exception)
        {
            // Errors are recorded on the step instead of propagated, because C# does not allow a
            // yield return inside a try block that has a catch clause.
            serverStepStatus.ErrorMessage = exception.Message;
        }
           
        yield return progress.Clone();
        // The failure snapshot follows the plain one and the stream ends here, so the desktop
        // build never runs after a failed start.
        if (StepFailed(serverStepStatus))
        {
            yield return progress.SetStepFailure(serverStepStatus.ErrorMessage ?? localizer.T(LocalStringKey.Project_FailedToStartDeployment));
            yield break;
        }

        EnvironmentOperationStepDto? localStepStatus = null;
        if (isDesktopElectron)
        {
            localStepStatus = new EnvironmentOperationStepDto
            {
                StepName = localizer.T(LocalStringKey.Project_StepBuildingDesktopArtifact),
                IsCompleted = false
            };
            progress.Steps.Add(localStepStatus);
            yield return progress.Clone();

            try
            {
                // A successful start that returned an empty or blank branch name still fails this
                // step.
                if (string.IsNullOrWhiteSpace(branchName))
                    throw new Exception(localizer.T(LocalStringKey.Project_FailedToStartDeployment));

                // Environment names match ignoring case, so a request for "Staging" finds an
                // environment named "staging".
                var environment = project.Environments.FirstOrDefault(x =>
                    string.Equals(x.Name, request.EnvironmentName, StringComparison.OrdinalIgnoreCase));
                if (environment is null)
                    throw new Exception(string.Format(localizer.T(LocalStringKey.Project_EnvironmentNotFound), request.EnvironmentName));

                var user = await _cloudServiceAccessor
                    .InvokeCloudMethodAsync<UserInfoDto>("UserManager", "GetUserInfoAsync", new GetUserInfoRequestDto());
                var projectRoot = ProjectPathHelper.GetProjectRoot(project.Name);
                var password = await _sourceControlEngine.GetUserGitPassword(_userContextService.UserId!.Value);
                // The remote name is built per environment, for example "deploy-env-Staging".
                var remoteName = $"deploy-env-{request.EnvironmentName}";
                var switchResult = _localGitAccessor.OpenBranchResult(projectRoot, branchName, user.GiteaUserName, password, remoteName);
                if (!switchResult.Success)
                    throw new Exception(switchResult.UserMessage);

                var reactAppPath = Path.Combine(projectRoot, "react-app");
                // npm install runs only when the accessor reports it is needed; the out value is
                // discarded.
                if (NodeProcessAccessor.NeedsInstall(reactAppPath, out _, localizer))
                {
                    var installResult = await NodeProcessAccessor.RunNpmInstallAsync(reactAppPath, CancellationToken.None);
                    if (!installResult.Success)
                        throw new Exception(installResult.Stderr);
                }

                var safeEnvironmentName = NameNormalizer.ToSafeName(request.EnvironmentName, 40);
                var outputArg = $"--config.directories.output=release/{safeEnvironmentName}";
                // Windows uses the dist:portable script and macOS uses dist:mac. Any other OS
                // throws, and the catch below turns this into a step failure.
                var packageScript = OperatingSystem.IsWindows()
                    ? "dist:portable"
                    : OperatingSystem.IsMacOS()
                        ? "dist:mac"
                        : throw new Exception("Desktop artifact builds are only supported on Windows and macOS.");

                // For an environment named "qa" on macOS, this runs "run dist:mac --
                // --config.directories.output=release/" followed by the normalized name.
                var buildResult = await NodeProcessAccessor.RunNpmCommandAsync(
                    reactAppPath,
                    $"run {packageScript} -- {outputArg}",
                    CancellationToken.None,
                    localizer: localizer);
                if (!buildResult.Success)
                    throw new Exception(string.Join("\n", new[] { buildResult.Stdout, buildResult.Stderr }.Where(x => !string.IsNullOrWhiteSpace(x))));

                localStepStatus.IsCompleted = true;
            }
            catch (Exception exception)
            {
                localStepStatus.ErrorMessage = exception.Message;
            }

            yield return progress.Clone();
            if (StepFailed(localStepStatus))
            {
                yield return progress.SetStepFailure(localStepStatus.ErrorMessage ?? localizer.T(LocalStringKey.Project_FailedToBuildDesktopArtifact));
                yield break;
            }
        }

        // Reached only when the start succeeded and either the project is not desktop Electron or
        // its build succeeded.
        yield return progress.SetCompletion();
    }
}
