/*
 * Moves a project's local working copy onto the latest main branch before a local run, and reports
 * the outcome as a response object instead of throwing. It finds the project, gets the signed-in
 * user from the cloud, and passes the project folder, that user's name and the remote "origin" to
 * the source control engine. When the engine refuses, the response also gets the current branch
 * and, if a cloud task owns that branch, the task id and a suggested action.
 */
using App.Local.Utilities;
using App.Local.Utilities.Helpers;
using App.Local.Utilities.I18n;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.LocalGit;
using Contracts.Dto.Projects;
using Contracts.Dto.Tasks;
using SystemProcess = System.Diagnostics.Process;
using SystemProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using App.ServiceInvoker.Interfaces;

namespace App.Local.Managers
{
    public partial class LocalProjectManager : IManagerService
    {
        public async Task<PrepareLatestMainForLocalRunResponseDto> PrepareLatestMainForLocalRunAsync(ProjectIdDto dto)
        {
            // The localizer is created before the try, so a failure here reaches the caller
            // instead of becoming a failure response.
            var localizer = await _localizerFactory.CreateAsync();
            try
            {
                var project = await GetProjectByIdAsync(dto.ProjectId);
                // An unknown project id returns a localized not-found message before any cloud or
                // git call.
                if (project == null)
                    return new PrepareLatestMainForLocalRunResponseDto { Success = false, Message = localizer.T(LocalStringKey.Common_ProjectNotFound) };

                var user = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserInfoDto>("UserManager", "GetUserInfoAsync", new GetUserInfoRequestDto());
                var projectRoot = ProjectPathHelper.GetProjectRoot(project.Name);
                var result = await _sourceControlEngine.PrepareLatestMainForRunAsync(projectRoot, user.GiteaUserName, "origin");
                if (!result.Success)
                {
                    // The engine's user message is passed through as is, or an empty string if it
                    // gives none.
                    var blocked = new PrepareLatestMainForLocalRunResponseDto { Success = false, Message = result.UserMessage ?? string.Empty };
                    // Reading the branch is best-effort. If it throws, CurrentBranchName stays
                    // unset and the task lookup below is skipped.
                    try { blocked.CurrentBranchName = _localGitAccessor.GetCurrentBranch(projectRoot); } catch { }
                    if (!string.IsNullOrWhiteSpace(blocked.CurrentBranchName))
                    {
                        // The empty catch ignores task lookup failures, so the caller still gets
                        // the engine's blocking message.
                        try
                        {
                            var taskByBranch = await _cloudServiceAccessor
                                .InvokeCloudMethodAsync<GetTaskByBranchNameResponseDto>(
                                    "TaskManager",
                                    "GetTaskByBranchName",
                                    new GetTaskByBranchNameRequestDto
                                    {
                                        ProjectId = dto.ProjectId,
                                        BranchName = blocked.CurrentBranchName
                                    });
                            // A null response or a response with no task leaves RelatedTaskId and
                            // CtaKind unset.
                            if (taskByBranch?.Task != null)
                            {
                                blocked.RelatedTaskId = taskByBranch.Task.Id.ToString();
                                // Only InProgress and InReview offer AbortTask. Any other status
                                // yields null, so no action is suggested.
                                blocked.CtaKind = taskByBranch.Task.Status switch
                                {
                                    Contracts.Domain.Enums.TaskStatus.InProgress => Contracts.Domain.Enums.GitCheckoutBlockedCtaKind.AbortTask,
                                    Contracts.Domain.Enums.TaskStatus.InReview => Contracts.Domain.Enums.GitCheckoutBlockedCtaKind.AbortTask,
                                    _ => null,
                                };
                            }
                        }
                        catch
                        {
                        }
                    }

                    return blocked;
                }

                return new PrepareLatestMainForLocalRunResponseDto
                {
                    Success = true,
                    Message = localizer.T(LocalStringKey.Project_PrepareLatestMainCheckedOut)
                };
            }
            catch (Exception ex)
            {
                // Any other exception, such as a failed cloud user call, becomes a failure whose
                // message is the raw exception text, not a localized string.
                return new PrepareLatestMainForLocalRunResponseDto
                {
                    Success = false,
                    Message = ex.Message
                };
            }
        }
    }
}
