/*
 * Tears down an environment's cloud resources in a fixed order: Static Web App, Linux Web App, App
 * Service plan, then the Supabase project. Before and after each step it yields a cloned progress
 * snapshot, so a caller can show live status. A successful deletion blanks the matching fields on
 * the passed environment object; a failed step records a localized error without stopping later
 * steps. CleanupAzureResourceGroupIfUnusedAsync relies on those blanked fields: it deletes the
 * project's resource group only when no environment still names an Azure web resource, then saves
 * the cleared group name through the cloud ProjectManager call.
 */
using App.Local.Accessors;
using App.Local.Utilities.I18n;
using Contracts.Domain.Logic;
using Contracts.Dto;
using Contracts.Dto.Environments;

namespace App.Local.Engines
{
    /// <summary>
    /// Cleans up cloud resources belonging to an environment (Azure + Supabase) and optionally the whole Azure resource group.
    /// </summary>
    public class EnvironmentCleanupEngine
    {
        /// <summary>
        /// The two engines perform the deletions, and the accessor persists the project after its
        /// resource group is removed.
        /// </summary>
        private readonly AzureResourceEngine _azureResourceEngine;
        private readonly SupabaseEngine _supabaseEngine;
        private readonly LocalAppConfiguration _appConfig;
        private readonly CloudServiceAccessor _cloudServiceAccessor;
        private readonly LocalizerFactory _localizerFactory;

        /// <summary>
        /// Supabase project refs that must never be touched by environment cleanup.
        /// </summary>
        private static readonly HashSet<string> SupabaseDeletionBlacklist = new(StringComparer.OrdinalIgnoreCase)
        {
            "<protected-supabase-project-ref>"
        };

        public EnvironmentCleanupEngine(AzureResourceEngine azureResourceEngine, SupabaseEngine supabaseEngine,
            LocalAppConfiguration appConfig, CloudServiceAccessor cloudServiceAccessor,
            LocalizerFactory localizerFactory)
        {
            _azureResourceEngine = azureResourceEngine;
            _supabaseEngine = supabaseEngine;
            _appConfig = appConfig;
            _cloudServiceAccessor = cloudServiceAccessor;
            _localizerFactory = localizerFactory;
        }

        /// <summary>
        /// Streams progress updates while removing Azure + Supabase resources for the given environment.
        /// </summary>
        public async IAsyncEnumerable<EnvironmentOperationProgressDto> CleanupCloudResourcesForEnvironmentAsync(ProjectFullDto project, ProjectProvisioningInfoDto provInfo, ProjectEnvironmentDto environment, Guid userId)
        {
            // One localizer per call supplies every step name and error message for this run.
            ILocalizer t = await _localizerFactory.CreateAsync();
            // Steps are appended to this single object and mutated in place; each yield hands out
            // a clone, never this instance.
            EnvironmentOperationProgressDto progress = new EnvironmentOperationProgressDto
            {
                EnvironmentName = environment.Name,
                Steps = new List<EnvironmentOperationStepDto>()
            };

            // Azure Static Web App cleanup (if present)
            if (!string.IsNullOrWhiteSpace(environment.AzureStaticWebAppName))
            {
                var step = new EnvironmentOperationStepDto
                {
                    StepName = t.T(LocalStringKey.Cleanup_DeleteAzureStaticWebAppStep),
                    IsCompleted = false
                };
                progress.Steps.Add(step);
                // The first snapshot shows the step still pending before the Azure call runs.
                yield return Clone(progress);

                try
                {
                    // The resource group comes from the project, not from the environment.
                    await _azureResourceEngine.DeleteStaticWebAppAsync(provInfo.AzureSubscriptionId, project.AzureResourceGroupName,
                        environment.AzureStaticWebAppName, provInfo.AzureTenantId);
                    // Blanking these fields records that the resource is gone; the resource-group
                    // check later requires the name and URL to be empty.
                    environment.AzureStaticWebAppName = string.Empty;
                    environment.AzureStaticWebAppUrl = string.Empty;
                    environment.AzureStaticWebAppSku = string.Empty;
                    step.IsCompleted = true;
                }
                catch (Exception stepEx)
                {
                    // The exception message is inserted into the localized text, and the step
                    // stays incomplete while later steps still run.
                    step.ErrorMessage = string.Format(t.T(LocalStringKey.Cleanup_DeleteAzureStaticWebAppFailed), stepEx.Message);
                }
                // The second snapshot reports this step's outcome.
                yield return Clone(progress);
            }

            // Azure App Service (Linux Web App) cleanup (if present)
            if (!string.IsNullOrWhiteSpace(environment.AzureAppServiceName))
            {
                var step = new EnvironmentOperationStepDto
                {
                    StepName = t.T(LocalStringKey.Cleanup_DeleteAzureWebAppStep),
                    IsCompleted = false
                };
                progress.Steps.Add(step);
                yield return Clone(progress);

                try
                {
                    await _azureResourceEngine.DeleteLinuxWebAppAsync(provInfo.AzureSubscriptionId, project.AzureResourceGroupName,
                        environment.AzureAppServiceName, provInfo.AzureTenantId);
                    // Name and URL are both among the fields the resource-group check requires to
                    // be empty.
                    environment.AzureAppServiceName = string.Empty;
                    environment.AzureAppServiceUrl = string.Empty;
                    step.IsCompleted = true;
                }
                catch (Exception stepEx)
                {
                    step.ErrorMessage = string.Format(t.T(LocalStringKey.Cleanup_DeleteAzureWebAppFailed), stepEx.Message);
                }
                yield return Clone(progress);
            }

            // App Service plan cleanup (if present)
            if (!string.IsNullOrWhiteSpace(environment.AzureAppServicePlanName) && !string.IsNullOrWhiteSpace(environment.AzureAppServicePlanId))
            {
                // The step runs only when both plan name and plan id are set, so a plan with a
                // name but no id is skipped and left untouched.
                var step = new EnvironmentOperationStepDto
                {
                    StepName = t.T(LocalStringKey.Cleanup_DeleteAzureAppServicePlanStep),
                    IsCompleted = false
                };
                progress.Steps.Add(step);
                yield return Clone(progress);

                try
                {
                    // The deletion uses the plan name; the id only gates whether the step runs.
                    await _azureResourceEngine.DeleteLinuxAppServicePlanAsync(provInfo.AzureSubscriptionId, project.AzureResourceGroupName,
                        environment.AzureAppServicePlanName, provInfo.AzureTenantId);
                    environment.AzureAppServicePlanName = string.Empty;
                    environment.AzureAppServicePlanSku = string.Empty;
                    environment.AzureAppServicePlanId = string.Empty;
                    step.IsCompleted = true;
                }
                catch (Exception stepEx)
                {
                    step.ErrorMessage = string.Format(t.T(LocalStringKey.Cleanup_DeleteAzureAppServicePlanFailed), stepEx.Message);
                }
                yield return Clone(progress);
            }

            // Supabase cleanup (if present)
            var supabaseStep = new EnvironmentOperationStepDto
            {
                StepName = t.T(LocalStringKey.Cleanup_DeleteSupabaseProjectStep),
                IsCompleted = false
            };
            // Unlike the Azure steps, this step is always added, so every run yields at least two
            // snapshots.
            progress.Steps.Add(supabaseStep);
            yield return Clone(progress);

            // A null ref is treated as empty, so the set lookup never receives null.
            var supabaseRef = environment.SupabaseProjectRef ?? string.Empty;
            // A blank ref can never count as blacklisted.
            var isBlacklisted = !string.IsNullOrWhiteSpace(supabaseRef) && SupabaseDeletionBlacklist.Contains(supabaseRef);

            if (isBlacklisted)
            {
                // No deletion is attempted: the step is marked completed with the ref in its error
                // text, and the environment's Supabase fields are left as they are.
                supabaseStep.ErrorMessage = string.Format(t.T(LocalStringKey.Cleanup_SupabaseProjectBlacklisted), supabaseRef);
                supabaseStep.IsCompleted = true;
                yield return Clone(progress);
            }
            else if (!string.IsNullOrWhiteSpace(environment.SupabaseProjectRef) && !string.IsNullOrWhiteSpace(environment.SupabaseProjectName))
            {
                // Deletion needs both ref and name set, but only the ref and user id are passed to
                // the engine.
                try
                {
                    var deleteArgs = new DeleteSupabaseProjectArgs
                    {
                        UserId = userId,
                        ProjectRef = environment.SupabaseProjectRef
                    };
                    await _supabaseEngine.DeleteProjectAsync(deleteArgs);
                    // The connection fields are cleared only after the delete call returns without
                    // throwing.
                    environment.SupabaseProjectRef = string.Empty;
                    environment.SupabaseProjectName = string.Empty;
                    environment.SupabaseHost = string.Empty;
                    environment.SupabasePort = string.Empty;
                    supabaseStep.IsCompleted = true;
                }
                catch (Exception stepEx)
                {
                    supabaseStep.ErrorMessage = string.Format(t.T(LocalStringKey.Cleanup_DeleteSupabaseProjectFailed), stepEx.Message);
                }
                yield return Clone(progress);
            }
            else
            {
                // With no ref or no name there is nothing to delete, so the step completes with no
                // error.
                supabaseStep.IsCompleted = true;
                yield return Clone(progress);
            }
        }

        /// <summary>
        /// Optionally deletes the whole Azure resource group (single shot).
        /// </summary>
        public async Task<EnvironmentOperationProgressDto?> CleanupAzureResourceGroupIfUnusedAsync(ProjectFullDto project, ProjectProvisioningInfoDto provInfo)
        {
            ILocalizer t = await _localizerFactory.CreateAsync();
            // A null Environments list becomes empty, and All on an empty list is true, so a
            // project with no environments qualifies. One environment still holding an
            // AzureStaticWebAppUrl makes the result false.
            var allEnvironmentsRemoved = (project.Environments ?? new List<ProjectEnvironmentDto>()).All(e =>
                string.IsNullOrWhiteSpace(e.AzureAppServicePlanName)
                && string.IsNullOrWhiteSpace(e.AzureAppServicePlanId)
                && string.IsNullOrWhiteSpace(e.AzureAppServiceName)
                && string.IsNullOrWhiteSpace(e.AzureAppServiceUrl)
                && string.IsNullOrWhiteSpace(e.AzureStaticWebAppName)
                && string.IsNullOrWhiteSpace(e.AzureStaticWebAppUrl));

            // Both a group name and fully cleared environments are required; otherwise nothing is
            // attempted.
            if (!string.IsNullOrWhiteSpace(project.AzureResourceGroupName) && allEnvironmentsRemoved)
            {
                var finalProgress = new EnvironmentOperationProgressDto
                {
                    Steps = new List<EnvironmentOperationStepDto>(),
                    EnvironmentName = "ALL" // Special environment name for the whole project cleanup.
                };
                // The step name embeds the resource group name.
                var step = new EnvironmentOperationStepDto
                {
                    StepName = string.Format(t.T(LocalStringKey.Cleanup_DeleteAzureResourceGroupStep), project.AzureResourceGroupName),
                    IsCompleted = false
                };
                finalProgress.Steps.Add(step);

                try
                {
                    await _azureResourceEngine.DeleteResourceGroupAsync(provInfo.AzureSubscriptionId,
                        project.AzureResourceGroupName, provInfo.AzureTenantId);
                    // The step is marked completed before the project is saved, so a failing save
                    // leaves it completed and carrying an error message.
                    step.IsCompleted = true;
                    // The name is cleared first so the saved project no longer refers to the
                    // deleted group.
                    project.AzureResourceGroupName = string.Empty;
                    // The returned OperationResultDto is not inspected.
                    await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                        "ProjectManager", "UpdateProjectInfo", project);
                }
                catch (Exception stepEx)
                {
                    step.ErrorMessage = string.Format(t.T(LocalStringKey.Cleanup_DeleteAzureResourceGroupFailed), stepEx.Message);
                }

                // Unlike the streaming method, this returns one snapshot taken after the attempt.
                return Clone(finalProgress);
            }

            // Null means no deletion was tried: there is no group name, or some environment still
            // holds an Azure web resource.
            return null;
        }

        /// <summary>
        /// Every step is copied into a new list. The progress-level flags are copied as well,
        /// though nothing in this class sets them.
        /// </summary>
        private EnvironmentOperationProgressDto Clone(EnvironmentOperationProgressDto dto)
        {
            // Simple deep clone to ensure streaming snapshots are immutable for the caller.
            return new EnvironmentOperationProgressDto
            {
                EnvironmentName = dto.EnvironmentName,
                SupabaseTokenExpired = dto.SupabaseTokenExpired,
                AzureReauthRequired = dto.AzureReauthRequired,
                Completed = dto.Completed,
                Success = dto.Success,
                ErrorMessage = dto.ErrorMessage,
                Steps = dto.Steps.Select(step => new EnvironmentOperationStepDto
                {
                    StepName = step.StepName,
                    IsCompleted = step.IsCompleted,
                    ErrorMessage = step.ErrorMessage
                }).ToList()
            };
        }
    }
}
