/*
 * Runs the local side of a planned task's lifecycle: starting or resuming work on a task branch,
 * asking the coding agent for a completion report, and completing the task through build gates and
 * a cloud merge. WorkTaskAsync and CompleteTask fetch the task and project from cloud managers by
 * name, resolve the project's local root folder, and drive source control, directory,
 * architecture, build and config helpers against it. One GlobalSystemContext built in the
 * constructor is shared by every call on the instance. WorkTaskAsync sets its RootDir, and may add
 * a service entry, before architecture analysis reads it. Failures found by the checks here come
 * back as Success false with a message, not as exceptions.
 */
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities;
using App.Local.Utilities.Helpers;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Domain.Logic.BuildRun;
using Contracts.Domain.Logic.CodeSystemContext;
using Contracts.Dto;
using Contracts.Dto.Chat;
using Contracts.Dto.LocalGit;
using Contracts.Dto.Tasks;
using System.Text.Json;

namespace App.Local.Managers;

/// <summary>
/// Exposes the task operations. Its only state shared across requests is the _global context.
/// </summary>
public class LocalTaskManager : IManagerService
{
    private readonly CloudServiceAccessor _cloudServiceAccessor;
    private readonly LocalUserContextService _localUserContextService;
    private readonly SourceControlEngine _sourceControlEngine;
    private readonly DirectoryEngine _directoryEngine;
    private readonly ArchitectureEngine _architectureEngine;
    private readonly LocalGitRepositoryAccessor _gitAccessor;
    private readonly RoslynProjectAccessor _roslyn;
    private readonly ConfigEngine _configEngine;
    /// <summary>
    /// Layout of the project repository as relative paths. It is shared by all calls on this
    /// instance: each WorkTaskAsync call overwrites RootDir, and AddOptionalLocalProjectIfExists
    /// can grow Services.
    /// </summary>
    private readonly GlobalSystemContext _global;
    private readonly DotnetProcessAccessor _dotnetCliAccessor;
    private readonly NodeProcessAccessor _nodeProcessAccessor;
    private readonly AppRunManager _appRunManager;
    private readonly LocalizerFactory _localizerFactory;

    public LocalTaskManager(
        CloudServiceAccessor cloudServiceAccessor,
        SourceControlEngine sourceControlEngine,
        LocalUserContextService localUserContextService,
        DirectoryEngine directoryEngine,
        ArchitectureEngine architectureEngine,
        LocalGitRepositoryAccessor gitAccessor,
        RoslynProjectAccessor roslyn,
        ConfigEngine configEngine,
        DotnetProcessAccessor dotnetCliAccessor,
        NodeProcessAccessor nodeProcessAccessor,
        AppRunManager appRunManager,
        LocalizerFactory localizerFactory)
    {
        _cloudServiceAccessor = cloudServiceAccessor;
        _sourceControlEngine = sourceControlEngine;
        _localUserContextService = localUserContextService;
        _directoryEngine = directoryEngine;
        _architectureEngine = architectureEngine;
        _gitAccessor = gitAccessor;
        _roslyn = roslyn;
        _configEngine = configEngine;
        _dotnetCliAccessor = dotnetCliAccessor;
        _nodeProcessAccessor = nodeProcessAccessor;
        _appRunManager = appRunManager;
        _localizerFactory = localizerFactory;

        // Every path here is relative and joined with PathUtility.CombineAndNormalize. They only
        // resolve once WorkTaskAsync sets RootDir to a project root. Backend contracts sit under
        // Services, frontend API output, views, stores and components under react-app.
        _global = new GlobalSystemContext("")
        {
            SolutionRelative = PathUtility.CombineAndNormalize("Services", "Services.sln"),
            ContractsDomainProjRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Domain", "Contracts.Domain.csproj"),
            ContractsDtoProjRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Dto", "Contracts.Dto.csproj"),
            EnumsDirRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Domain", "Enums"),
            DtosDirRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Dto"),
            LogicDirRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Domain", "Logic"),
            DatabaseDirRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Domain", "Database"),
            ReactRootRelative = "react-app",
            TsOutputRelative = PathUtility.CombineAndNormalize("react-app", "src", "api"),
            ReactViewsRelative = PathUtility.CombineAndNormalize("react-app", "src", "views"),
            ReactStoresRelative = PathUtility.CombineAndNormalize("react-app", "src", "stores"),
            ReactComponentsRelative = PathUtility.CombineAndNormalize("react-app", "src", "components")
        };

        // Registers the Api service with its csproj and its Managers, Engines, Accessors and
        // Utilities folders. The Local service is added later, and only if its project file exists
        // under the chosen root.
        _global.Services.Add(new ServiceContext("Api", PathUtility.CombineAndNormalize("Services", "App.Api", "App.Api.csproj"))
        {
            ManagersRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Managers"),
            EnginesRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Engines"),
            AccessorsRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Accessors"),
            UtilitiesRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Utilities")
        });
    }

    /// <summary>
    /// Starts or resumes a task. It picks or creates the chat thread, validates the repository
    /// settings and assignee, and opens the task branch. It then builds physical and architecture
    /// file trees marked with git changes. On success it applies config overlays and marks a new
    /// task in progress. A failed branch open still returns both trees and the git result, so the
    /// caller can show the workspace alongside the problem.
    /// </summary>
    [RequireAuthenticated]
    public async Task<WorkTaskWithFileTreesResultDto> WorkTaskAsync(TaskRequestDto request)
    {
        var t = await _localizerFactory.CreateAsync();

        // The whole request is passed to the cloud call. A null task ends the call before any
        // thread, branch or file work.
        var plannedTask = await _cloudServiceAccessor.InvokeCloudMethodAsync<PlannedTaskDto?>("TaskManager", "GetTask", request);
        if (plannedTask == null)
        {
            return new WorkTaskWithFileTreesResultDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Task_TaskNotFoundOrCompleted)
            };
        }

        // Get project
        var project = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>("ProjectManager", "GetProjectFull", new ProjectIdDto { ProjectId = request.ProjectId });
        // The local root is derived from the project name only, and every later file, git and
        // architecture step works under it.
        var projectRoot = ProjectPathHelper.GetProjectRoot(project.Name);

        // RootDir must be set before AddOptionalLocalProjectIfExists checks for a file under it
        // and before the architecture steps read _global.
        _global.RootDir = projectRoot;
        AddOptionalLocalProjectIfExists(_global);

        // Resumes the most recently updated implementation thread: with threads last updated at
        // 09:00 and 11:00, the 11:00 one wins. With no threads the result is Guid.Empty, which
        // marks a new thread.
        var threadId = plannedTask.ImplementationThreads.OrderByDescending(a => a.LastUpdated).FirstOrDefault()?.ThreadId ?? Guid.Empty;
        var newThread = threadId == Guid.Empty;

        if (newThread)
        {
            // A new coding-agent chat is opened for the task, and its thread id, returned as a
            // string, is attached to the task. threadId then takes the parsed id, so the branch
            // operation and result use the new thread.
            var chatInitiateResponse = await _cloudServiceAccessor.InvokeCloudMethodAsync<InitiateChatResponseDto>("ChatManager", "InitiateChat", new InitiateChatRequestDto
            {
                ProjectId = request.ProjectId,
                AgentType = AgentType.Coding,
                TaskId = request.TaskId
            });
            var addThreadResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("TaskManager", "AddThreadToTask", new AddThreadToTaskRequestDto
            {
                ProjectId = request.ProjectId,
                ThreadId = Guid.Parse(chatInitiateResponse.ThreadId),
                TaskId = request.TaskId
            });
            threadId = Guid.Parse(chatInitiateResponse.ThreadId);
        }
        else
        {
            // Refreshing the agent context on resume is best-effort: any exception is swallowed
            // and work continues with the existing thread.
            try
            {
                await _cloudServiceAccessor.InvokeCloudMethodAsync<RefreshCodingAgentContextOnResumeResponseDto>("ChatManager", "RefreshCodingAgentContextOnResume", new RefreshCodingAgentContextOnResumeRequestDto
                {
                    ProjectId = request.ProjectId,
                    ThreadId = threadId.ToString()
                });
            }
            catch
            {
            }
        }

        // The user record supplies the source-control username passed to the branch operation.
        var user = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserDto>("UserManager", "GetUserByIdAsync", new UserIdDto { UserId = _localUserContextService.UserId.ToString() });

        // Validation
        if (string.IsNullOrWhiteSpace(project.GiteaRepoName) || string.IsNullOrWhiteSpace(project.GiteaRepoOwner))
        {
            // This check runs after thread setup. A project missing a repository owner or name can
            // therefore already have a new thread attached to the task when this returns.
            return new WorkTaskWithFileTreesResultDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Task_ProjectRepoNotConfigured),
            };
        }

        // The assignee check applies only when the task already has a branch. A new task has no
        // branch yet, so the check is skipped and the caller may start it.
        if (!string.IsNullOrWhiteSpace(plannedTask.BranchName) && plannedTask.AssignedToUserId!.Value != _localUserContextService.UserId!.Value)
        {
            return new WorkTaskWithFileTreesResultDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Task_AssignedToAnotherUser),
            };
        }

        // -------------------------
        // Start or resume (checkout or create)
        // -------------------------
        var isNewBranch = string.IsNullOrWhiteSpace(plannedTask.BranchName);
        // A resume reuses the stored branch name. A new branch uses the safe form of the task name
        // (50 is passed to ToSafeName), followed directly by a 14-digit UTC stamp in
        // yyyyMMddHHmmss form. For example, if ToSafeName yields add-login, the branch is
        // add-login plus those 14 digits, with no separator.
        var targetBranchName = !isNewBranch
            ? plannedTask.BranchName!
            : $"{NameNormalizer.ToSafeName(plannedTask.Name, 50)}{DateTime.UtcNow:yyyyMMddHHmmss}";

        // The key task:<id>:start or task:<id>:resume and the display name tell the source control
        // engine which phase this is. The result is checked only after the file trees are built.
        var open = await _sourceControlEngine.OpenTaskBranchForWorkAsync(
            projectRoot,
            targetBranchName,
            user.GiteaUsername,
            $"task:{plannedTask.Id}:{(isNewBranch ? "start" : "resume")}",
            request.ProjectId,
            threadId,
            operationDisplayName: isNewBranch ? "Work Task (start)" : "Work Task (resume)");

        // The directory is parsed once. That tree feeds both the physical and the architecture
        // views, and each view is then marked with the same changed-file map from git.
        var directoryTree = _directoryEngine.ParseDirectory(projectRoot, projectRoot);

        var changedFiles = _gitAccessor.GetChangedFileMap(projectRoot);

        var physicalFileTreeBase = _architectureEngine.GetDtoFromDirectory(directoryTree);
        var physicalFileTree = _architectureEngine.MarkChangeFiles(physicalFileTreeBase, changedFiles);

        // Awaited with the solution path from _global before the architecture model is read from
        // the directory tree and _global.
        await _roslyn.EnsureWorkspaceForRoot(_global.GetSolutionFullPath());
        var architectureModel = _architectureEngine.GetArchitectureModelFromDirectory(directoryTree, _global);
        var architectureFileTreeBase = _architectureEngine.GetProjectFileTreeFromArchitectureModel(architectureModel, projectRoot);
        var architectureFileTree = _architectureEngine.MarkChangeFiles(architectureFileTreeBase, changedFiles);

        // On failure the config overlay and in-progress marking are skipped. The trees, thread and
        // git result are still returned, with ShouldRefreshThread set.
        if (!open.Success)
        {
            var hasPendingToolCall = false;
            // Only a conflict that needs resolution triggers a thread fetch, to see whether a tool
            // call is still waiting for its response. Any exception during that fetch leaves
            // HasPendingToolCall false.
            if (open.Kind == LocalGitOperationResultKind.ConflictedNeedsResolution && threadId != Guid.Empty)
            {
                try
                {
                    var thread = await _cloudServiceAccessor.InvokeCloudMethodAsync<ThreadDto?>(
                        "ChatManager",
                        "GetThread",
                        new GetThreadRequestDto { ThreadId = threadId.ToString() });

                    // Messages are typed as object, so each may be a ToolCallMessageDto or a raw
                    // JsonElement; IsPendingToolCallMessage handles both forms.
                    var msgs = thread?.Messages ?? new List<object>();
                    hasPendingToolCall = msgs.Any(m => IsPendingToolCallMessage(m));
                }
                catch
                {
                }
            }

            // RefreshThreadToken is a new Guid on every failure response, so two consecutive
            // failures still carry different tokens.
            return new WorkTaskWithFileTreesResultDto
            {
                Success = false,
                Message = open.UserMessage,
                Task = plannedTask,
                ThreadId = threadId,
                NewThread = newThread,
                ShouldRefreshThread = true,
                HasPendingToolCall = hasPendingToolCall,
                RefreshThreadToken = Guid.NewGuid().ToString(),
                GitOperation = open,
                PhysicalFileTree = physicalFileTree,
                ArchitectureModelFileTree = architectureFileTree
            };
        }

        // Runs only after a successful branch open, handing the project's ConfigValues and this
        // task's ConfigDiffs to the config engine under the project root.
        _configEngine.ApplyProjectAndTaskConfigOverlay(projectRoot, project.ConfigValues, plannedTask.ConfigDiffs);

        // The new branch name is sent to MarkTaskInProgress only for a fresh branch; a resumed
        // task already carries its BranchName.
        if (isNewBranch)
        {
            await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("TaskManager", "MarkTaskInProgress", new MarkTaskInProgressRequestDto
            {
                BranchName = targetBranchName,
                ProjectId = request.ProjectId,
                TaskId = request.TaskId
            });
        }

        // HasPendingToolCall is false here, because the pending-call check runs only for a
        // conflicted open.
        return new WorkTaskWithFileTreesResultDto
        {
            Success = true,
            Message = t.T(LocalStringKey.Task_TaskBranchCheckedOutSuccessfully),
            Task = plannedTask,
            ThreadId = threadId,
            NewThread = newThread,
            HasPendingToolCall = false,
            GitOperation = open,
            PhysicalFileTree = physicalFileTree,
            ArchitectureModelFileTree = architectureFileTree
        };
    }

    /// <summary>
    /// Returns true only for a tool call message whose response is missing or blank. Typed DTOs are
    /// checked directly. A JsonElement object must have a Type exactly equal to ToolCallMessageDto,
    /// compared ordinally. Traced: with no Response it gives true; Response null or whitespace
    /// gives true; Response "done" gives false; Response 5 gives false; any other Type gives false.
    /// </summary>
    private static bool IsPendingToolCallMessage(object message)
    {
        try
        {
            if (message is ToolCallMessageDto tc)
                return string.IsNullOrWhiteSpace(tc.Response);

            if (message is JsonElement el && el.ValueKind == JsonValueKind.Object)
            {
                if (!el.TryGetProperty("Type", out var typeEl))
                    return false;
                // GetString throws for a Type that is neither a string nor null, such as a number,
                // and the catch below turns that into false.
                if (!string.Equals(typeEl.GetString(), nameof(ToolCallMessageDto), StringComparison.Ordinal))
                    return false;
                if (!el.TryGetProperty("Response", out var respEl))
                    return true;

                if (respEl.ValueKind == JsonValueKind.Null)
                    return true;
                if (respEl.ValueKind == JsonValueKind.String)
                    return string.IsNullOrWhiteSpace(respEl.GetString());

                // A Response of any other kind, such as an object or a number, counts as answered.
                return false;
            }
        }
        catch
        {
        }

        // Reached for non-object JSON, other message types and any exception.
        return false;
    }

    /// <summary>
    /// Builds the system message telling the coding agent to write a Task Completion Report. The
    /// agent must reply only with a StoreTaskCompletionReport tool call whose single argument is
    /// CompletionReportMarkdown. Lines are joined with a newline, so each empty string becomes a
    /// blank line between paragraphs.
    /// </summary>
    private static string BuildTaskCompletionReviewSystemMessage()
    {
        return string.Join("\n", new[]
        {
            "You are in task completion review.",
            "",
            "The user has initiated the same completion flow as clicking ‘Review & Complete’.",
            "Do not attempt to finalize completion yourself.",
            "",
            "Draft a short Task Completion Report in markdown/plain text. This report is your chance to document information from this task session that should be preserved, and communicated to both the user who is building the app, and the Project Assistant who is planning and tasking out the app.",
            "Communicate what changed in the task, how it was implemented, if there's any recommendations, any bugs found, and information to communicate back, that belongs in this report.",
            "",
            "If there were any deviations from the original task that was planned, include that in the report.",
            "If there were no meaningful deviations, say so.",
            "",
            "Keep it concise and concrete, but include all of the meaningful changes. Prefer bullet points.",
            "Often, it can be useful to include a section that describes what changed for the user of the app (externally visible), and, how that change was implemented.",
            "IMPORTANT: do not send a normal chat message.",
            "If you need to refresh yourself on any changes made by looking at the diffs, use the tool calls to do so.",
            "Then, your entire response must be a single tool call to `StoreTaskCompletionReport`.",
            "",
            "Call the tool `StoreTaskCompletionReport` with a single argument `CompletionReportMarkdown` containing ONLY the report markdown."
        });
    }

    /// <summary>
    /// Asks the agent on the given thread to produce the completion report by adding the system
    /// message built above. It does not complete the task itself.
    /// </summary>
    [RequireAuthenticated]
    public async Task<OperationResultDto> BeginTaskCompletionReview(BeginTaskCompletionReviewRequestDto request)
    {
        var t = await _localizerFactory.CreateAsync();

        // This message is a fixed English string, unlike the string-key messages used elsewhere in
        // this class.
        if (string.IsNullOrWhiteSpace(request.ThreadId))
        {
            return new OperationResultDto
            {
                Success = false,
                Message = "ThreadId is required."
            };
        }

        var response = await _cloudServiceAccessor.InvokeCloudMethodAsync<AddSystemMessageToThreadResponseDto>(
            "ChatManager",
            "AddSystemMessageToThread",
            new AddSystemMessageToThreadRequestDto
            {
                ThreadId = request.ThreadId,
                Content = BuildTaskCompletionReviewSystemMessage()
            });

        // A null response maps to Success false with an empty message; otherwise Success and
        // ErrorMessage are passed through.
        return new OperationResultDto
        {
            Success = response?.Success ?? false,
            Message = response?.ErrorMessage ?? string.Empty
        };
    }

    /// <summary>
    /// Completes a task in a fixed order: validate, turn off the app run, save the branch, sync it
    /// with main, typecheck the frontend, build the backend, save again, then ask the cloud to
    /// complete and merge. Each failing step returns at once with its own result, so a later step
    /// runs only after every earlier one has passed.
    /// </summary>
    [RequireAuthenticated]
    public async Task<TaskCompletionResultDto> CompleteTask(TaskRequestDto request)
    {
        var t = await _localizerFactory.CreateAsync();

        // CancellationToken.None means the typecheck and build gates cannot be cancelled from this
        // method.
        var ct = CancellationToken.None;

        // -------------------------
        // Validation
        // -------------------------
        var plannedTask = await _cloudServiceAccessor.InvokeCloudMethodAsync<PlannedTaskDto?>("TaskManager", "GetTask", request);
        // A missing task, a task with no branch, or a caller other than the assignee each stop the
        // call before any project, git or build work.
        if (plannedTask == null)
        {
            return new TaskCompletionResultDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Task_TaskNotFoundOrCompleted)
            };
        }
        if (string.IsNullOrWhiteSpace(plannedTask.BranchName))
        {
            return new TaskCompletionResultDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Task_TaskBranchNotSetCannotComplete)
            };
        }
        if (_localUserContextService.UserId != plannedTask.AssignedToUserId)
        {
            return new TaskCompletionResultDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Task_UserNotAssignedCannotComplete)
            };
        }

        var project = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>("ProjectManager", "GetProjectFull", new ProjectIdDto { ProjectId = request.ProjectId });
        // projectRoot is used for the sync and the gates; the two save calls recompute the same
        // root from project.Name.
        var projectRoot = ProjectPathHelper.GetProjectRoot(project.Name);

        // Awaited before any git or build step, so those start only once TurnOffAsync has
        // finished.
        await _appRunManager.TurnOffAsync();

        var user = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserDto>("UserManager", "GetUserByIdAsync", new UserIdDto { UserId = _localUserContextService.UserId.ToString() });
        // Uses the same latest-thread rule as WorkTaskAsync, but no thread is created here. With
        // no thread, Guid.Empty is kept and failure results report ThreadId as null.
        var threadId = plannedTask.ImplementationThreads.OrderByDescending(a => a.LastUpdated).FirstOrDefault()?.ThreadId ?? Guid.Empty;

        // -------------------------
        // Save task branch before gates
        // -------------------------
        var squashGitOp = await _sourceControlEngine.SaveTaskBranchAsync(
                ProjectPathHelper.GetProjectRoot(project.Name),
                plannedTask.BranchName,
                user.GiteaUsername,
                $"Completed task {plannedTask.Name}",
                _localUserContextService.UserName,
                _localUserContextService.UserEmail,
                $"task:{plannedTask.Id}:mark-as-done",
                threadId,
                operationDisplayName: "Mark-as-Done (save branch)");
        // If the first save fails, nothing else runs. The result carries the git operation and
        // asks the client to refresh the thread.
        if (!squashGitOp.Success)
        {            
            return new TaskCompletionResultDto
            {
                Success = false,
                Message = squashGitOp.UserMessage,
                BackendBuild = null,
                FrontendBuild = null,
                CommitSha = null,
                ThreadId = threadId == Guid.Empty ? null : threadId.ToString(),
                NewThread = false,
                ShouldRefreshThread = true,
                RefreshThreadToken = Guid.NewGuid().ToString(),
                GitOperation = squashGitOp
            };
        }

        // Sha from the first save. The sync and final-save failure results report it, and it is
        // kept if the final save returns no sha.
        string? commitSha = squashGitOp.CommitSha;

        // -------------------------
        // Guard rails (reject manually resolved sync state)
        // -------------------------
        var syncGitOp = await _sourceControlEngine.SyncTaskBranchWithMainForCompletionAsync(
            projectRoot,
            plannedTask.BranchName!,
            user.GiteaUsername,
            threadId,
            operationDisplayName: "Mark-as-Done (sync with main)");

        // A failed sync with main stops completion before any build gate runs.
        if (!syncGitOp.Success)
        {
            return new TaskCompletionResultDto
            {
                Success = false,
                Message = syncGitOp.UserMessage,
                BackendBuild = null,
                FrontendBuild = null,
                CommitSha = commitSha,
                ThreadId = threadId == Guid.Empty ? null : threadId.ToString(),
                NewThread = false,
                ShouldRefreshThread = true,
                RefreshThreadToken = Guid.NewGuid().ToString(),
                GitOperation = syncGitOp
            };
        }

        // -------------------------
        // Semantic gates: Typecheck (first)
        // -------------------------
        var frontendResult = await NodeProcessAccessor.EnsureDependenciesAndTypecheckAsync(projectRootPath: projectRoot, cancellationToken: ct, localizer: t);
        // The frontend typecheck, a static NodeProcessAccessor call, runs first. If it fails, the
        // backend is not built and BackendBuild is null.
        if (!frontendResult.Success)
        {
            return new TaskCompletionResultDto
            {
                Success = false,
                Message = frontendResult.ErrorMessage ?? t.T(LocalStringKey.Task_FailedToInstallOrTypecheckFrontend),
                BackendBuild = null,
                FrontendBuild = ToDto(frontendResult, t),
            };
        }

        // The backend build is also a static call and only runs after the frontend check has
        // passed.
        var backendResult = await DotnetProcessAccessor.EnsureRestoredAndBuildAsync(projectRoot: projectRoot, cancellationToken: ct, t: t);

        var backendBuildDto = ToDto(backendResult, t);
        var frontendBuildDto = ToDto(frontendResult, t);

        // A failed frontend has already returned above, so a failure here is the backend's. The
        // reason is its ErrorMessage, or the Task_BackendBuildFailed string when that is null,
        // inserted into the Task_CannotCompleteTaskWithReason format.
        if (!backendResult.Success || !frontendResult.Success)
        {
            var reason = !backendResult.Success
                ? (backendResult.ErrorMessage ?? t.T(LocalStringKey.Task_BackendBuildFailed))
                : (frontendResult.ErrorMessage ?? t.T(LocalStringKey.Task_FrontendTypecheckOrBuildFailed));

            return new TaskCompletionResultDto
            {
                Success = false,
                Message = string.Format(t.T(LocalStringKey.Task_CannotCompleteTaskWithReason), reason),
                BackendBuild = backendBuildDto,
                FrontendBuild = frontendBuildDto,
                CommitSha = null
            };
        }

        // -------------------------
        // Build passed: final task branch save (handles any changes from gates)
        // -------------------------
        var saveGitOp = await _sourceControlEngine.SaveTaskBranchAsync(
            ProjectPathHelper.GetProjectRoot(project.Name),
            plannedTask.BranchName,
            user.GiteaUsername,
            $"Completed task {plannedTask.Name}",
            _localUserContextService.UserName,
            _localUserContextService.UserEmail,
            $"task:{plannedTask.Id}:mark-as-done",
            threadId,
            operationDisplayName: "Mark-as-Done (final save)");
        // The second save picks up any files the gates changed. On failure, both build results are
        // still returned with the git operation.
        if (!saveGitOp.Success)
        {
            return new TaskCompletionResultDto
            {
                Success = false,
                Message = saveGitOp.UserMessage,
                BackendBuild = backendBuildDto,
                FrontendBuild = frontendBuildDto,
                CommitSha = commitSha,
                ThreadId = threadId == Guid.Empty ? null : threadId.ToString(),
                NewThread = false,
                ShouldRefreshThread = true,
                RefreshThreadToken = Guid.NewGuid().ToString(),
                GitOperation = saveGitOp
            };
        }

        // If saveGitOp.CommitSha is null, the first save's sha stays.
        commitSha = saveGitOp.CommitSha ?? commitSha;

        // (Guard rails already ran before gates; no need to re-run merge-marker checks.)

        // -------------------------
        // Complete task via cloud and get PR
        // -------------------------
        var response = await _cloudServiceAccessor.InvokeCloudMethodAsync<CompleteTaskResponseDto>("TaskManager", "CompleteTask", new CompleteTaskRequestDto
        {
            ProjectId = request.ProjectId,
            TaskId = request.TaskId
        });

        // If Gitea merge failed, return failure so LLM can fix it
        if (!response.Success)
        {
            // Finds the latest thread entry again for the failure result; it selects the same
            // thread as threadId.
            var thread = plannedTask.ImplementationThreads.OrderByDescending(a => a.LastUpdated).FirstOrDefault();
            try
            {
                // The merge failure is appended to the thread as a system message when a thread
                // exists. Any exception is ignored, so the failure result is still returned.
                if (threadId != Guid.Empty)
                {
                    await _sourceControlEngine.TryAppendSystemMessageAsync(threadId, $"Mark-as-Done: merge failed\nMessage: {response.Message}");
                }
            }
            catch
            {
                // best-effort
            }

            // A blank cloud message falls back to the Task_CompletedButMergeFailedResolveManually
            // string.
            return new TaskCompletionResultDto
            {
                Success = false,
                Message = string.IsNullOrWhiteSpace(response.Message) ? t.T(LocalStringKey.Task_CompletedButMergeFailedResolveManually) : response.Message,
                BackendBuild = backendBuildDto,
                FrontendBuild = frontendBuildDto,
                CommitSha = commitSha,
                ThreadId = thread?.ThreadId.ToString(),
                NewThread = false,
                ShouldRefreshThread = true,
                RefreshThreadToken = Guid.NewGuid().ToString(),
            };
        }

        // A successful completion does not ask for a thread refresh and reports the final save as
        // the git operation.
        return new TaskCompletionResultDto
        {
            Success = true,
            Message = t.T(LocalStringKey.Task_CompletedAndMergedSuccessfully),
            BackendBuild = backendBuildDto,
            FrontendBuild = frontendBuildDto,
            CommitSha = commitSha,
            GitOperation = saveGitOp,
            ShouldRefreshThread = false
        };
    }

    /// <summary>
    /// Maps a frontend typecheck result to a BuildResultDto. Null input gives a DTO with only
    /// Succeeded false set and no lists. Otherwise Errors and Warnings start empty, and one error
    /// is added on failure.
    /// </summary>
    private BuildResultDto ToDto(FrontendTypecheckResult result, ILocalizer t)
    {
        if (result == null)
            return new BuildResultDto { Succeeded = false };
        
        var buildDto = new BuildResultDto
        {
            Succeeded = result.Success,
            Errors = new List<BuildErrorDto>(),
            Warnings = new List<BuildErrorDto>()
        };

        if (!result.Success)
        {
            // The single error has no file, code or position (Line and Column 0). It carries the
            // result's message, or the Task_FrontendTypecheckOrBuildFailed string when that
            // message is blank.
            buildDto.Errors.Add(new BuildErrorDto
            {
                FilePath = null,
                Line = 0,
                Column = 0,
                ErrorCode = null,
                Severity = ErrorSeverity.Error.ToString(),
                Message = string.IsNullOrWhiteSpace(result.ErrorMessage) ? t.T(LocalStringKey.Task_FrontendTypecheckOrBuildFailed) : result.ErrorMessage
            });
        }

        return buildDto;
    }

    /// <summary>
    /// Same mapping for a backend build result, with the Task_BackendBuildFailed string as the
    /// fallback message.
    /// </summary>
    private BuildResultDto ToDto(BackendBuildResult result, ILocalizer t)
    {
        if (result == null)
            return new BuildResultDto { Succeeded = false };
        
        var buildDto = new BuildResultDto
        {
            Succeeded = result.Success,
            Errors = new List<BuildErrorDto>(),
            Warnings = new List<BuildErrorDto>()
        };

        if (!result.Success)
        {
            buildDto.Errors.Add(new BuildErrorDto
            {
                FilePath = null,
                Line = 0,
                Column = 0,
                ErrorCode = null,
                Severity = ErrorSeverity.Error.ToString(),
                Message = string.IsNullOrWhiteSpace(result.ErrorMessage) ? t.T(LocalStringKey.Task_BackendBuildFailed) : result.ErrorMessage
            });
        }

        return buildDto;
    }

    /// <summary>
    /// Converts a DirectoryNode tree to DirectoryNodeDto recursively, one call per subdirectory,
    /// copying each file's name and relative path.
    /// </summary>
    private DirectoryNodeDto ConvertDirectoryNodeToDto(Contracts.Domain.Database.DirectoryNode node)
    {
        return new DirectoryNodeDto
        {
            Name = node.Name,
            Subdirectories = node.Subdirectories.Select(ConvertDirectoryNodeToDto).ToList(),
            Files = node.Files.Select(file => new FileEntryDto
            {
                FileName = file.Name,
                FilePath = file.RelativePath
            }).ToList()
        };
    }

    /// <summary>
    /// Adds a Local service entry to the context when Services/App.Local/App.Local.csproj exists
    /// under RootDir. A later call finds the existing entry, compared by name case-insensitively,
    /// and returns. Repeated WorkTaskAsync calls on the shared context therefore add it at most
    /// once.
    /// </summary>
    private void AddOptionalLocalProjectIfExists(GlobalSystemContext global)
    {
        var localServicePath = PathUtility.CombineAndNormalize("Services", "App.Local", "App.Local.csproj");

        // Combined with the RootDir the caller set, and checked against the file system at the
        // moment of the call.
        var localServiceFullPath = Path.Combine(global.RootDir, localServicePath);
        if (!File.Exists(localServiceFullPath))
            return;

        if (global.Services.Any(s => s.Name.Equals("Local", StringComparison.OrdinalIgnoreCase)))
            return;

        global.Services.Add(new ServiceContext(
            "Local",
            localServicePath)
        {
            ManagersRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Managers"),
            EnginesRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Engines"),
            AccessorsRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Accessors"),
            UtilitiesRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Utilities")
        });
    }
    
}
