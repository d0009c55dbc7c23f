// Stand-in for the product's cloud API, for local runs and tests: the table of "Manager.Method" pairs that App.Local calls, and their handlers.
namespace CloudApi;

public static partial class Api
{
    public static readonly Dictionary<string, Handler> Handlers = new()
    {
        ["ProjectManager.GetProjectFull"] = GetProjectFull,
        ["ProjectManager.GetProjectProvisioningInfoAsync"] = GetProjectProvisioningInfo,
        ["ProjectManager.GetProjectOverviewByIdAsync"] = GetProjectOverviewById,
        ["ProjectManager.CreateNewProject"] = CreateNewProject,
        ["ProjectManager.CreateRemoteRepoAsync"] = CreateRemoteRepo,
        ["ProjectManager.UpdateProjectInfo"] = UpdateProjectInfo,
        ["ProjectManager.UpdateProjectConfigValues"] = UpdateProjectConfigValues,
        ["ProjectManager.DeleteProject"] = DeleteProject,
        ["ProjectManager.StoreProjectSecret"] = StoreProjectSecret,
        ["ProjectManager.SetEnvironmentSecretValueAsync"] = SetEnvironmentSecretValue,
        ["ProjectManager.GetSecretsForLocalRunAsync"] = GetSecretsForLocalRun,
        ["ProjectManager.StartDeployEnvironmentAsync"] = StartDeployEnvironment,

        ["SystemContextManager.GetSystemContext"] = GetSystemContext,
        ["SystemContextManager.UpdateArchitectureModel"] = UpdateArchitectureModel,

        ["MigrationManager.GetProjectVersionAsync"] = GetProjectVersion,
        ["MigrationManager.UpdateProjectVersionAsync"] = UpdateProjectVersion,
        ["MigrationManager.UpdateDeployYmlAsync"] = RepoMigration("UpdateDeployYml", ("DeployYmlContent", DeployYmlPath)),
        ["MigrationManager.MigrateViteConfigAndPackageJsonAsync"] = Migration("ViteConfigAndPackageJson", ViteConfigAndPackageJson),
        ["MigrationManager.MigrateSystemContextOverviewAsync"] = Migration("SystemContextOverview"),
        ["MigrationManager.MigrateWorkflowsFlattenUserStoriesAsync"] = Migration("WorkflowsFlattenUserStories"),
        ["MigrationManager.MigrateRemoveViteServerOpenAsync"] = Migration("RemoveViteServerOpen", RemoveViteServerOpen),
        ["MigrationManager.MigrateProjectReadmeAsync"] = RepoMigration("ProjectReadme", ("ReadmeContent", "README.md")),
        ["MigrationManager.MigrateAddUpdateProjectReadmeTaskV12Async"] = Migration("AddUpdateProjectReadmeTaskV12", AddReadmeTask),
        ["MigrationManager.MigrateSanitizeSystemContextTextAsync"] = Migration("SanitizeSystemContextText"),
        ["MigrationManager.MigrateApiClientAbortSignalAsync"] = RepoMigration("ApiClientAbortSignal", ("ApiClientContent", "react-app/src/api/ApiClient.ts")),
        ["MigrationManager.MigrateBackfillWorkflowCompletionTaskIdsV15Async"] = Migration("BackfillWorkflowCompletionTaskIdsV15"),
        ["MigrationManager.MigrateBackfillInitialPlanningCompleteV16Async"] = Migration("BackfillInitialPlanningCompleteV16", BackfillInitialPlanningComplete),
        ["MigrationManager.MigrateRemoveReviewModeV19Async"] = Migration("RemoveReviewModeV19", RemoveReviewMode),
        ["MigrationManager.MigrateDotnetSdkAlignmentV20Async"] = RepoMigration("DotnetSdkAlignmentV20", ("DeployYmlContent", DeployYmlPath), ("GlobalJsonContent", "global.json")),
        ["MigrationManager.MigrateBackfillGenesisPlanningCompleteV21Async"] = Migration("BackfillGenesisPlanningCompleteV21", BackfillInitialPlanningComplete),
        ["MigrationManager.MigrateWorkflowDiffFoundationV22Async"] = Migration("WorkflowDiffFoundationV22"),
        ["MigrationManager.MigrateBackfillProjectUserFriendlyNameV23Async"] = Migration("BackfillProjectUserFriendlyNameV23", BackfillUserFriendlyName),
        ["MigrationManager.MigrateBackfillConfigDescriptionsV24Async"] = Migration("BackfillConfigDescriptionsV24", BackfillConfigDescriptions),
        ["MigrationManager.MigrateBackfillCompletedTaskTimestampsV25Async"] = Migration("BackfillCompletedTaskTimestampsV25", BackfillCompletedTimestamps),

        ["TaskManager.GetTask"] = GetTask,
        ["TaskManager.GetTaskByBranchName"] = GetTaskByBranchName,
        ["TaskManager.AddThreadToTask"] = AddThreadToTask,
        ["TaskManager.MarkTaskInProgress"] = MarkTaskInProgress,
        ["TaskManager.AddConfigDiffToTask"] = AddConfigDiffToTask,
        ["TaskManager.ClearTaskConfigDiffs"] = ClearTaskConfigDiffs,
        ["TaskManager.CompleteTask"] = CompleteTask,

        ["ChatManager.InitiateChat"] = InitiateChat,
        ["ChatManager.RefreshCodingAgentContextOnResume"] = RefreshCodingAgentContextOnResume,
        ["ChatManager.GetThread"] = GetThread,
        ["ChatManager.AddSystemMessageToThread"] = AddSystemMessageToThread,

        ["UserManager.GetUserByIdAsync"] = GetUserById,
        ["UserManager.GetUserInfoAsync"] = GetUserInfo,
        ["UserManager.ResetUserGitPasswordAsync"] = ResetUserGitPassword,
        ["UserManager.UpdateMicrosoftAccountInfoAsync"] = UpdateMicrosoftAccountInfo,
        ["UserManager.CreateUserAsync"] = CreateUser,

        ["WorkspaceManager.GetWorkspaceByIdAsync"] = GetWorkspaceById,
        ["WorkspaceManager.SetAzureSubscriptionOnWorkspaceAsync"] = SetAzureSubscriptionOnWorkspace,

        ["InsightsManager.LogInvocation"] = LogInvocation,
    };
}
