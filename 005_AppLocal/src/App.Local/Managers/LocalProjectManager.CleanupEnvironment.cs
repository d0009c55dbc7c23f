/*
 * Streams progress while one named environment of a project is torn down. First it runs preflight
 * checks on the project's provisioning info, the stored Supabase token, Azure sign-in and
 * subscription permissions. Next it relays the cleanup engine's per-resource progress, deletes the
 * environment record once none of its resource names remain, and tries to remove the Azure
 * resource group. A single mutable progress object is updated throughout, and each intermediate
 * yield hands out a deep clone. Each checked failure ends the stream with a Failed item followed
 * by yield break; success ends with a completed final step and Complete().
 */
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Interfaces;
using Contracts.Dto;
using Contracts.Dto.Environments;
using System.Linq;
using System.Threading.Channels;

namespace App.Local.Managers
{
    public partial class LocalProjectManager : IManagerService
    {
        public async IAsyncEnumerable<EnvironmentOperationProgressDto> CleanupEnvironmentByNameAsync(ProjectEnvironmentCleanupRequestDto request)

        {
            var localizer = await _localizerFactory.CreateAsync();
            // Requires a signed-in user; the id is reused below as the key for local secret
            // storage.
            var userId = _userContextService.UserId!.Value;
            // Null when no token is stored; a null or blank token is rejected at the check below,
            // even if validation reports it valid.
            var supabasePat = SecureLocalStorage.GetSupabaseToken(userId.ToString())?.Pat;
            var envprogress = new EnvironmentOperationProgressDto
            {
                Steps = new List<EnvironmentOperationStepDto>()
            };
            var provisioningInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectProvisioningInfoDto>(
                "ProjectManager",
                "GetProjectProvisioningInfoAsync",
                new ProjectIdDto { ProjectId = request.ProjectId });

            var prereqStep = new EnvironmentOperationStepDto
            {
                StepName = localizer.T(LocalStringKey.Project_StepPreflightChecks),
                IsCompleted = false
            };

            envprogress.EnvironmentName = request.EnvironmentName;
            envprogress.Steps.Add(prereqStep);
            // The first item shows the preflight step as pending. Cloning matters because
            // envprogress keeps changing after this yield.
            yield return envprogress.DeepClone();

            if (provisioningInfo is null)
            {
                prereqStep.ErrorMessage = localizer.T(LocalStringKey.Common_ProjectProvisioningInfoNotFound);
                // Emits the step with its error before the terminal Failed item, so consumers can
                // show which step failed.
                yield return envprogress.DeepClone();
                yield return envprogress.Failed(prereqStep.ErrorMessage);
                yield break;
            }

            if (string.IsNullOrWhiteSpace(provisioningInfo.SupabaseOrganizationId)
                || string.IsNullOrWhiteSpace(provisioningInfo.AzureSubscriptionId))
            {
                prereqStep.ErrorMessage = localizer.T(LocalStringKey.Project_WorkspaceMissingSupabaseOrAzureConnections);
                yield return envprogress.DeepClone();
                yield return envprogress.Failed(prereqStep.ErrorMessage);
                yield break;
            }

            // Validation races a 20-second delay. WhenAny returns whichever task finished first,
            // and a reference comparison with the delay task tells a timeout apart. On timeout the
            // validation task is not awaited again.
            var supabasePatValidationTask = _supabaseEngine.IsPatValidAsync(supabasePat);
            var supabasePatTimeoutTask = Task.Delay(TimeSpan.FromSeconds(20));
            var supabasePatValidationWaitResult = await Task.WhenAny(supabasePatValidationTask, supabasePatTimeoutTask);
            var supabasePatValidationCompleted = !ReferenceEquals(supabasePatValidationWaitResult, supabasePatTimeoutTask);

            bool supabasePatValid = false;
            if (!supabasePatValidationCompleted)
            {
                envprogress.ErrorMessage = localizer.T(LocalStringKey.Project_SupabasePatValidationTimedOut);
            }
            else
            {
                // The task has already finished here, so this await only unwraps its result or
                // rethrows its exception.
                supabasePatValid = await supabasePatValidationTask;
            }

            if (string.IsNullOrWhiteSpace(supabasePat) || !supabasePatValid)
            {
                envprogress.SupabaseTokenExpired = true;
                // A timeout message set earlier is kept; otherwise the generic expired-or-invalid
                // message is used.
                envprogress.ErrorMessage = string.IsNullOrWhiteSpace(envprogress.ErrorMessage)
                    ? localizer.T(LocalStringKey.Project_SupabasePatExpiredOrInvalid)
                    : envprogress.ErrorMessage;
                yield return envprogress.DeepClone();
                yield return envprogress.Failed(envprogress.ErrorMessage);
                yield break;
            }

            // Uses the same 20-second race as the Supabase check. Success means the accessor
            // returned an empty or blank error string.
            var azureAccessTokenTask = _azureSdkAccessor.GenerateAccessTokenForTenant(
                _userContextService.UserId!.Value,
                provisioningInfo.AzureTenantId
            );

            var azureAuthTimeoutTask = Task.Delay(TimeSpan.FromSeconds(20));
            var azureAuthWaitResult = await Task.WhenAny(azureAccessTokenTask, azureAuthTimeoutTask);
            var azureAuthCompleted = !ReferenceEquals(azureAuthWaitResult, azureAuthTimeoutTask);

            string accessToken = string.Empty;
            string azureAuthError = string.Empty;

            if (!azureAuthCompleted)
            {
                azureAuthError = localizer.T(LocalStringKey.Project_AzureAuthTimedOut);
            }
            else
            {
                (accessToken, azureAuthError) = await azureAccessTokenTask;
            }

            // Any non-blank error, whether from a timeout or from the accessor, flags
            // AzureReauthRequired and stops before any permission check.
            if (!string.IsNullOrWhiteSpace(azureAuthError))
            {
                envprogress.AzureReauthRequired = true;
                prereqStep.ErrorMessage = azureAuthError;
                yield return envprogress.DeepClone();
                yield return envprogress.Failed(prereqStep.ErrorMessage ?? localizer.T(LocalStringKey.Project_AzureAuthRequired));
                yield break;
            }

            var (hasPermissions, permissionPreflightMessage) = await _azureSdkAccessor.CheckSubscriptionCrudPermissions(
                provisioningInfo.AzureSubscriptionId,
                accessToken
            );

            // The outcome is decided only by whether a message came back. Example: an empty
            // message passes even if the flag is false.
            if (!string.IsNullOrWhiteSpace(permissionPreflightMessage))
            {
                prereqStep.ErrorMessage = string.Format(localizer.T(LocalStringKey.Project_AzureInsufficientPermissionsForSubscription), provisioningInfo.AzureSubscriptionId, permissionPreflightMessage);
                yield return envprogress.DeepClone();
                yield return envprogress.Failed(prereqStep.ErrorMessage);
                yield break;
            }

            // Preflight succeeded, so the step is marked done and emitted before cleanup starts.
            prereqStep.IsCompleted = true;
            yield return envprogress.DeepClone();

            // Locals in an async iterator live in its state for the whole stream, so these
            // references are cleared for the long cleanup that follows.
            prereqStep = null;
            supabasePatValidationTask = null;
            supabasePatTimeoutTask = null;
            azureAccessTokenTask = null;
            azureAuthTimeoutTask = null;

            ProjectFullDto? targetProject = null;
            string? projectLoadError = null;

            try
            {
                targetProject = await GetProjectByIdAsync(request.ProjectId);
            }
            catch (Exception ex)
            {
                // A load exception becomes a localized failure message rather than ending the
                // stream with an exception.
                projectLoadError = string.Format(localizer.T(LocalStringKey.Project_ProjectNotFoundWithError), ex.Message);
            }

            if (!string.IsNullOrWhiteSpace(projectLoadError))
            {
                // No cloned snapshot is emitted first; the stream ends straight away with Failed.
                yield return envprogress.Failed(projectLoadError);
                yield break;
            }

            if (targetProject is null)
            {
                yield return envprogress.Failed(localizer.T(LocalStringKey.Common_ProjectNotFound));
                yield break;
            }

            // Uses an exact, case-sensitive name match; if names repeat, the first match is taken.
            var targetEnvironment = targetProject.Environments.FirstOrDefault(e => e.Name == request.EnvironmentName);
            if (targetEnvironment is null)
            {
                yield return envprogress.Failed(string.Format(localizer.T(LocalStringKey.Project_EnvironmentNotFoundInProjectNamed), request.EnvironmentName, targetProject.Name));
                yield break;
            }

            var hasCleanupFailures = false;
            string? cleanupError = null;

            await foreach (var progress in _environmentCleanupEngine.CleanupCloudResourcesForEnvironmentAsync(
                targetProject,
                provisioningInfo,
                targetEnvironment,
                _userContextService.UserId!.Value))
            {
                // A step counts as failed only when it is incomplete and carries a message.
                // cleanupError then takes the message of the last step that has one in this
                // snapshot. Later failing snapshots overwrite earlier ones.
                if (progress.Steps.Any(s => !s.IsCompleted && !string.IsNullOrWhiteSpace(s.ErrorMessage)))
                {
                    hasCleanupFailures = true;
                    cleanupError = progress.Steps.LastOrDefault(s => !string.IsNullOrWhiteSpace(s.ErrorMessage))?.ErrorMessage ?? cleanupError;
                }

                // The engine's steps replace the preflight step entirely. They are copied so
                // envprogress shares no step instances with the engine's progress objects.
                envprogress.Steps = progress.Steps
                    .Select(s => new EnvironmentOperationStepDto
                    {
                        StepName = s.StepName,
                        IsCompleted = s.IsCompleted,
                        ErrorMessage = s.ErrorMessage
                    })
                    .ToList();

                envprogress.SupabaseTokenExpired = progress.SupabaseTokenExpired;
                envprogress.AzureReauthRequired = progress.AzureReauthRequired;

                yield return envprogress.DeepClone();
            }

            // The environment record is deleted only when it names no Supabase project and no
            // Azure plan, app service or static web app. Otherwise it stays in the project.
            if (string.IsNullOrWhiteSpace(targetEnvironment.SupabaseProjectRef)
                && string.IsNullOrWhiteSpace(targetEnvironment.AzureAppServicePlanName)
                && string.IsNullOrWhiteSpace(targetEnvironment.AzureAppServiceName)
                && string.IsNullOrWhiteSpace(targetEnvironment.AzureStaticWebAppName))
            {
                // The local secret and the in-memory entry are removed before the remote update.
                // If the update throws, neither is restored; the error is recorded as a cleanup
                // failure instead.
                SecureLocalStorage.RemoveProjectEnvironmentSecret(userId.ToString(), targetProject.Id, request.EnvironmentName);
                targetProject.Environments.Remove(targetEnvironment);

                try
                {
                    await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                        "ProjectManager",
                        "UpdateProjectInfo",
                        targetProject);
                }
                catch (Exception ex)
                {
                    hasCleanupFailures = true;
                    cleanupError = string.Format(localizer.T(LocalStringKey.Project_FailedToPersistEnvironmentRemoval), ex.Message);
                }
            }

            // Runs whether or not earlier cleanup failed, and sees targetProject with the
            // environment removed if that happened above. A null result emits nothing.
            var rgCleanupProgress = await _environmentCleanupEngine.CleanupAzureResourceGroupIfUnusedAsync(targetProject, provisioningInfo);
            if (rgCleanupProgress is not null)
            {
                if (rgCleanupProgress.Steps.Any(s => !s.IsCompleted && !string.IsNullOrWhiteSpace(s.ErrorMessage)))
                {
                    hasCleanupFailures = true;
                    cleanupError = rgCleanupProgress.Steps.LastOrDefault(s => !string.IsNullOrWhiteSpace(s.ErrorMessage))?.ErrorMessage ?? cleanupError;
                }

                // Replaces the steps again, so this snapshot shows only the resource-group steps.
                envprogress.Steps = rgCleanupProgress.Steps
                    .Select(s => new EnvironmentOperationStepDto
                    {
                        StepName = s.StepName,
                        IsCompleted = s.IsCompleted,
                        ErrorMessage = s.ErrorMessage
                    })
                    .ToList();

                yield return envprogress.DeepClone();
            }

            // Failure is reported only after every cleanup attempt has run, with the latest
            // recorded error or a generic message.
            if (hasCleanupFailures)
            {
                yield return envprogress.Failed(cleanupError ?? localizer.T(LocalStringKey.Project_EnvironmentDeletionEncounteredError));
                yield break;
            }

            var finalStep = new EnvironmentOperationStepDto
            {
                StepName = localizer.T(LocalStringKey.Project_StepEnvironmentDeletionComplete),
                IsCompleted = true
            };
            // Appends the completion step to a new list rather than adding to the existing one.
            envprogress.Steps = envprogress.Steps.Concat(new[] { finalStep }).ToList();
            yield return envprogress.DeepClone();

            // The terminal item marks the whole operation complete.
            yield return envprogress.Complete();
        }
    }
}
