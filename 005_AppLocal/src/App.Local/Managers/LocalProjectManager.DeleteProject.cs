/*
 * Deletes a project from the local side. It fetches the project and its provisioning info from the
 * cloud, then has the cleanup engine tear down each environment's cloud resources. Local secrets
 * and environment entries are dropped for environments left with no resources, and the trimmed
 * project is synced back. It then tries to remove the resource group, deletes the local repository
 * folder, and finally asks the cloud to delete the repo and record. Local-folder and final
 * cloud-deletion failures are recorded in one result instead of being thrown. Private helpers
 * fetch a workspace or project, or parse a subscription ID.
 */
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities;
using App.Local.Utilities.Helpers;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Azure.ResourceManager;
using Azure.ResourceManager.AppService;
using Contracts.Domain;
using Contracts.Domain.Enums;
using Contracts.Domain.Exceptions;
using Contracts.Dto;
using Contracts.Dto.Environments;
using Serilog;
using System.Runtime.CompilerServices;

namespace App.Local.Managers;

public partial class LocalProjectManager : IManagerService
{
    [RequireAuthenticated]
    public async Task<DeleteProjectResultDto> DeleteProjectAsync(DeleteProjectRequestDto dto)
    {
        var localizer = await _localizerFactory.CreateAsync();
        var result = new DeleteProjectResultDto();
        // A null project is treated as already deleted, so the method returns success with every
        // deletion flag set and does no cleanup.
        var project = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>("ProjectManager", "GetProjectFull", new ProjectIdDto { ProjectId = dto.ProjectId });
        if (project == null)
        {
            result.Success = true;
            result.Message = localizer.T(LocalStringKey.Project_ProjectAlreadyDeleted);
            result.GiteaRepoDeleted = true;
            result.LocalFilesDeleted = true;
            return result;
        }
        // Get provisioning info from cloud via manager
        var provInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectProvisioningInfoDto>(
            "ProjectManager", "GetProjectProvisioningInfoAsync",
            new ProjectIdDto { ProjectId = project.Id });
        // Without provisioning info no cloud resources can be cleaned, so this is the one case
        // that aborts with a dedicated exception before anything is deleted.
        if (provInfo is null)
        {
            Log.Error("[DeleteProjectException] Project provisioning info not found for projectId={ProjectId}", project.Id);
            throw new DeleteProjectException(localizer.T(LocalStringKey.Common_ProjectProvisioningInfoNotFound));
        }
        var environments = project.Environments?.ToList() ?? new List<ProjectEnvironmentDto>();
        var removeSecrets = new List<string>();
        // The engine's async stream is drained only for its side effects; per the existing comment
        // it also blanks the env DTO's resource names as resources are removed, which the check
        // below depends on.
        foreach (var env in environments.ToList())
        {
            // Use helper to delete the environment's cloud resources and update env-dto fields
            await foreach (var _ in _environmentCleanupEngine.CleanupCloudResourcesForEnvironmentAsync(project, provInfo, env, _userContextService.UserId!.Value)) { }

            // Remove the secret only for environments whose resources are all gone
            if (
                string.IsNullOrWhiteSpace(env.SupabaseProjectRef)
                && string.IsNullOrWhiteSpace(env.AzureAppServicePlanName)
                && string.IsNullOrWhiteSpace(env.AzureAppServiceName)
                && string.IsNullOrWhiteSpace(env.AzureStaticWebAppName))
            {
                removeSecrets.Add(env.Name);
            }
        }

        // Removal happens in this second pass. Environments that still hold any resource stay on
        // the project, so they are synced back and reported below. Only the first environment
        // matching each name is removed.
        foreach (var envName in removeSecrets)
        {
            SecureLocalStorage.RemoveProjectEnvironmentSecret(_userContextService.UserId!.Value.ToString(), project.Id, envName);
            var env = project.Environments.FirstOrDefault(e => e.Name == envName);
            if (env != null)
                project.Environments.Remove(env);
        }
        // Sync changes to cloud before deleting the project there
        await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
            "ProjectManager", "UpdateProjectInfo", project);

        // Now cleanup the resource group if it is no longer used
        await _environmentCleanupEngine.CleanupAzureResourceGroupIfUnusedAsync(project, provInfo);
        // Cleanup local repo folder
        string? localRepoPath = null;
        try
        {
            // Failures while resolving or checking the path land in the outer catch; failures of
            // the delete itself land in the inner one.
            localRepoPath = ProjectPathHelper.GetProjectRoot(project.Name);
            if (Directory.Exists(localRepoPath))
            {
                try
                {
                    RepositoryCleanupEngine.DeleteRepository(localRepoPath, 10);
                    result.LocalFilesDeleted = true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[DeleteProjectException] Error deleting local repo path {LocalRepoPath}", localRepoPath);
                    result.LocalFilesDeleted = false;
                    result.LocalFilesError = ex.Message;
                }
            }
            else
            {
                result.LocalFilesDeleted = true;
            }
        }
        catch (Exception ex)
        {
            // This path logs the project name under the LocalRepoPath placeholder and still
            // reports local files as deleted, unlike the inner catch.
            Log.Error(ex, "[DeleteProjectException] Error during path troubleshooting/deletion found for {LocalRepoPath}", project.Name);
            result.LocalFilesDeleted = true;
        }
        // Add environment statuses for UI
        if (project.Environments != null)
        {
            // Only environments that survived the removal pass are listed. Each one still has at
            // least one resource name set, so each listed entry has AzureDeleted or
            // SupabaseDeleted false.
            result.EnvironmentStatuses = project.Environments.Select(e => new DeleteEnvironmentStatusDto
            {
                EnvironmentName = e.Name,
                AzureDeleted = string.IsNullOrWhiteSpace(e.AzureAppServicePlanName) &&
                              string.IsNullOrWhiteSpace(e.AzureAppServiceName) &&
                              string.IsNullOrWhiteSpace(e.AzureStaticWebAppName),
                SupabaseDeleted = string.IsNullOrWhiteSpace(e.SupabaseProjectRef)
            }).ToList();
        }
        // Cloud-side Gitea repo and DB cleanup
        try
        {
            var giteaDeleteResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<DeleteProjectResultDto>(
                "ProjectManager", "DeleteProject",
                new DeleteProjectRequestDto { ProjectId = dto.ProjectId });
            // A null reply from the cloud is taken to mean the repo is gone.
            result.GiteaRepoDeleted = giteaDeleteResult?.GiteaRepoDeleted ?? true;
            result.GiteaRepoError = giteaDeleteResult?.GiteaRepoError;
            // Success needs every part to succeed. For example, a deleted repo and local folder
            // but one leftover environment with an app service name gives false.
            result.Success = result.GiteaRepoDeleted && result.LocalFilesDeleted &&
                             result.EnvironmentStatuses.All(e => e.AzureDeleted && e.SupabaseDeleted);
            result.Message = giteaDeleteResult?.Message ?? localizer.T(LocalStringKey.Project_ProjectDeleted);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[DeleteProjectException] Error in cloud-side deletion for projectId={ProjectId}", dto.ProjectId);
            // When the cloud call throws, Success is judged from local files and environments
            // alone, while the repo is still marked not deleted.
            result.Success = result.LocalFilesDeleted && result.EnvironmentStatuses.All(e => e.AzureDeleted && e.SupabaseDeleted);
            result.GiteaRepoDeleted = false;
            result.GiteaRepoError = ex.Message;
            result.Message = localizer.T(LocalStringKey.Project_CloudDeletionEncounteredError);
        }
        return result;
    }

    /// <summary>
    /// Splits the resource ID on slashes and returns the segment after the first "subscriptions"
    /// segment, matched case-insensitively. For example, "/subscriptions/abc/resourceGroups/rg"
    /// yields "abc". A trailing "subscriptions" with nothing after it, or a blank input, yields
    /// null.
    /// </summary>
    private static string? ExtractSubscriptionId(string? resourceId)
    {
        if (string.IsNullOrWhiteSpace(resourceId)) return null;
        // Format: /subscriptions/{subscriptionId}/resourceGroups/...
        var parts = resourceId.Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length - 1; i++)
            if (string.Equals(parts[i], "subscriptions", StringComparison.OrdinalIgnoreCase))
                return parts[i + 1];
        return null;
    }

    /// <summary>
    /// Throws a plain Exception with a localized message when the cloud returns no workspace, so
    /// callers never see null.
    /// </summary>
    private async Task<WorkspaceDto> GetWorkspaceByIdAsync(Guid workspaceId)
    {
        var localizer = await _localizerFactory.CreateAsync();
        var workspaceDto = await _cloudServiceAccessor.InvokeCloudMethodAsync<WorkspaceDto>("WorkspaceManager", "GetWorkspaceByIdAsync", new WorkspaceIdDto { WorkspaceId = workspaceId });
        if (workspaceDto == null) throw new Exception(localizer.T(LocalStringKey.Common_WorkspaceNotFound));
        return workspaceDto;
    }

    /// <summary>
    /// Same lookup as the start of DeleteProjectAsync, but a missing project throws instead of
    /// counting as already deleted.
    /// </summary>
    private async Task<ProjectFullDto> GetProjectByIdAsync(Guid projectId)
    {
        var localizer = await _localizerFactory.CreateAsync();
        var projectDto = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>("ProjectManager", "GetProjectFull", new ProjectIdDto() { ProjectId = projectId });
        if (projectDto == null) throw new Exception(localizer.T(LocalStringKey.Common_ProjectNotFound));
        return projectDto;
    }
}
