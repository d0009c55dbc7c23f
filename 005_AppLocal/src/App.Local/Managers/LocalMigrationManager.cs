using System.Text.Json;
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities;
using App.Local.Utilities.Helpers;
using Contracts.Domain.Database;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Dto;
using Contracts.Dto.Environments;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using System.Xml.Linq;

namespace App.Local.Managers;

/// <summary>
/// Local migration manager that handles migration checks and execution for local projects.
/// </summary>
public class LocalMigrationManager : IManagerService
{
	private readonly LocalUserContextService _userContextService;
	private readonly FileSystemAccessor _fileSystemAccessor;
	private readonly CloudServiceAccessor _cloudServiceAccessor;
	private readonly ConfigEngine _configEngine;
	private readonly AzureSdkAccessor _azureSdkAccessor;
	private readonly SupabaseEngine _supabaseEngine;
	private readonly LocalizerFactory _localizerFactory;
	// Fields to remember if we need to trigger Azure SP re-auth and in which workspace
	private bool _azureReauthRequired;
	/// <summary>
	/// These fields carry results from a step back to CheckAndApplyMigrationsAsync. That method
	/// resets them on entry and reads them after the loop, so overlapping calls on one instance
	/// would share them.
	/// </summary>
	private Guid? _reauthWorkspaceId;
	private string? _reauthSubscriptionId;
	private bool _emittedV18Notice;
	/// <summary>
	/// Set by the V19 step and read by the loop in the same iteration, right after that step
	/// returns.
	/// </summary>
	private bool _emittedV19Notice;

	/// <summary>
	/// Initializes a new instance of the <see cref="LocalMigrationManager"/> class.
	/// </summary>
	/// <param name="userContextService">The local user context service.</param>
	/// <param name="fileSystemAccessor">The file system accessor.</param>
	/// <param name="cloudServiceAccessor">The cloud service accessor.</param>
	/// <param name="configEngine">The config engine.</param>
	/// <param name="azureSdkAccessor">The Azure SDK accessor.</param>
	/// <param name="supabaseEngine">The Supabase engine.</param>
	/// <param name="localizerFactory">The localizer factory.</param>
	public LocalMigrationManager(
		LocalUserContextService userContextService,
		FileSystemAccessor fileSystemAccessor,
		CloudServiceAccessor cloudServiceAccessor,
		ConfigEngine configEngine,
		AzureSdkAccessor azureSdkAccessor,
		SupabaseEngine supabaseEngine,
		LocalizerFactory localizerFactory)
	{
		_userContextService = userContextService;
		_fileSystemAccessor = fileSystemAccessor;
		_cloudServiceAccessor = cloudServiceAccessor;
		_configEngine = configEngine;
		_azureSdkAccessor = azureSdkAccessor;
		_supabaseEngine = supabaseEngine;
		_localizerFactory = localizerFactory;
	}

	/// <summary>
	/// Checks and applies migrations for a given project.
	/// </summary>
	/// <param name="projectIdDto">The project id request dto.</param>
	/// <returns>The result of the migration check/application.</returns>
	[App.ServiceInvoker.Attributes.RequireAuthenticated]
	public async Task<CheckAndApplyMigrationsResponseDto> CheckAndApplyMigrationsAsync(ProjectIdDto projectIdDto)
	{
		ILocalizer t = await _localizerFactory.CreateAsync();
		// Reset state for this invocation
		_azureReauthRequired = false;
		_reauthWorkspaceId = null;
		_reauthSubscriptionId = null;
		_emittedV18Notice = false;
		_emittedV19Notice = false;

		if (projectIdDto == null || projectIdDto.ProjectId == Guid.Empty)
		{
			return new CheckAndApplyMigrationsResponseDto
			{
				Success = false,
				Message = t.T(LocalStringKey.Migration_ProjectIdRequired)
			};
		}

		// Fetch project version from cloud (cloud DB is the source of truth for versions)
		int currentProjectVersion = await GetProjectVersionCloudAsync(projectIdDto.ProjectId);
		int latestVersion = GetLatestMigrationVersion();

		// Using >= means a cloud version above the latest known version is also reported as up to
		// date, and nothing runs.
		if (currentProjectVersion >= latestVersion)
		{
			return new CheckAndApplyMigrationsResponseDto
			{
				Success = true,
				Message = t.T(LocalStringKey.Migration_ProjectUpToDate),
				MigrationsApplied = false
			};
		}

		var notices = new List<MigrationNoticeDto>();
		bool anyMigrationsApplied = false;

		// Versions are applied one at a time in ascending order. For example, cloud version 22 and
		// latest 25 runs steps 23, 24 and 25. Each version is written to the cloud right after its
		// step succeeds, so a later failure leaves the project at the last good version and the
		// next call resumes from there.
		for (int versionToApply = currentProjectVersion + 1; versionToApply <= latestVersion; versionToApply++)
		{
			// The project is fetched again on every iteration so each step sees the record as the
			// previous step left it, not a copy from before the loop.
			var project = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>(
				"ProjectManager",
				"GetProjectFull",
				projectIdDto); // Pass the DTO
			if (project == null)
			{
				return new CheckAndApplyMigrationsResponseDto
				{
					Success = false,
					Message = t.T(LocalStringKey.Migration_ProjectRecordNotFound)
				};
			}

			bool migrationApplied = await ApplyMigrationAsync(project, versionToApply);
			// A false result stops the loop without an error. The version is not advanced, and the
			// step is tried again on the next call.
			if (!migrationApplied)
			{
				break;
			}
			// This runs only after the step returned true. The update's own result is not
			// inspected.
			await UpdateProjectVersionCloudAsync(project.Id, versionToApply);
			anyMigrationsApplied = true;

			// Add specific notice for V12 upgrade (Build Assistant README task)
			if (versionToApply == 12)
			{
				notices.Add(new MigrationNoticeDto
				{
					Version = 12,
					Key = "BuildAssistantUpgrade_ReadmeTask"
				});
			}

			// V19: only notify users whose work or narratives were changed by the migration.
			if (versionToApply == 19 && _emittedV19Notice)
			{
				notices.Add(new MigrationNoticeDto
				{
					Version = 19,
					Key = "ReviewModeRemoved"
				});
			}
		}

		// If the V5 migration flagged that Azure re-auth is required, return a specific message asking the user to re-authenticate to their Azure tenant
		if (_azureReauthRequired)
		{
			return new CheckAndApplyMigrationsResponseDto
			{
				Success = false,
				Message = t.T(LocalStringKey.Migration_AzureReauthRequired),
				AzureReauthRequired = true,
				WorkspaceId = _reauthWorkspaceId,
				AzureRequiredSubscriptionId = _reauthSubscriptionId,
				MigrationsApplied = false
			};
		}

		// This is also reached when a step other than V5 returned false and broke the loop, which
		// is why the message allows for pending prerequisites.
		return new CheckAndApplyMigrationsResponseDto
		{
			Success = true,
			Message = t.T(LocalStringKey.Migration_CompleteMayBePendingPrereqs),
			MigrationsApplied = anyMigrationsApplied,
			Notices = notices
		};
	}

	/// <summary>
	/// Gets the latest migration version.
	/// </summary>
	/// <returns>The latest version number.</returns>
	private int GetLatestMigrationVersion()
	{
		// This must equal the highest case in ApplyMigrationAsync. Raising it without adding a
		// case makes the default branch throw for the new version.
		return 25;
	}

	private async Task<int> GetProjectVersionCloudAsync(Guid projectId)
	{
		var dto = new ProjectIdDto { ProjectId = projectId };
		var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectVersionDto>(
			"MigrationManager",
			"GetProjectVersionAsync",
			dto);
		return result.Version;
	}

	private async Task UpdateProjectVersionCloudAsync(Guid projectId, int newVersion)
	{
		var dto = new UpdateProjectVersionRequestDto { ProjectId = projectId, NewVersion = newVersion };
		// The returned result is discarded, so the loop goes on whatever the cloud reports.
		_ = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
			"MigrationManager",
			"UpdateProjectVersionAsync",
			dto);
	}

	/// <summary>
	/// Applies the migration step for the given version.
	/// </summary>
	private async Task<bool> ApplyMigrationAsync(ProjectFullDto project, int version)
	{
		ILocalizer t = await _localizerFactory.CreateAsync();
		switch (version)
		{
			// V1 always reports success. Its two helpers return no status, so only an exception
			// from them stops this version.
			case 1:
				// Apply project config values migration
				await ApplyProjectConfigValuesMigration(project);

				// Apply update deploy.yml template migration
				await ApplyUpdateDeployYmlMigration(project);

				return true;

			case 2:
				// Apply environment config migration (Supabase keys, Azure app name)
				return await ApplyEnvironmentConfigMigrationV2(project);

			case 3:
				// Apply Vite config migration to Azure deployment (Backend Refactoring I)
				return await ApplyViteConfigAndPackageJsonMigrationV3(project);

			case 4:
				// Ensure environments have Publish Profile and Deployment Token saved as ProjectSecrets
				return await ApplyBackfillAzureSecretsMigrationV4(project);

			case 5:
				// Backfill AzureTenantId and regenerate publish profiles/deployment tokens
				return await ApplyBackfillAzureTenantAndTokensMigrationV5(project);

			case 6:
				// Ensure API has appsettings.json and API tests project exists
				return await ApplyWatchAppSettingsAndApiTestsMigrationV6(project);

			case 7:
				// Add restart-on-deps-change plugin to vite.config.ts and regenerate package.json
				return await ApplyViteRestartPluginMigrationV7(project);

			case 8:
				// Set system system-context-overview task overview to single .md file format
				return await ApplySystemContextOverviewMigrationV8(project);

			case 9:
				// Flatten integration user-stories into task stage config/progress
				return await ApplyFlattenUserStoriesMigrationV9(project);

			case 10:
				// Remove ViteServerOpen configs and force staging/production standalone on next deploy
				return await ApplyRemoveViteServerOpenMigrationV10(project);

			case 11:
				// Apply project README.md from template to existing projects
				return await ApplyProjectReadmeMigrationV11(project);

			case 12:
				// Add system-update-project-readme task to existing projects
				return await ApplyAddUpdateProjectReadmeTaskMigrationV12(project);

			case 13:
				// Sanitize curly braces in system-context-overview
				return await ApplySanitizeSystemContextTextMigrationV13(project);

			case 14:
				// Update API client with AbortSignal support
				return await ApplyApiClientAbortSignalMigrationV14(project);

			case 15:
				// Backfill completion task IDs for task stages
				return await ApplyBackfillWorkflowCompletionMigrationV15(project);

			case 16:
				// Backfill initial planning complete for loops
				return await ApplyBackfillInitialPlanningCompleteMigrationV16(project);

			// Kept as a no-op so the version sequence stays contiguous and the loop can pass
			// through 17 to reach 18.
			case 17:
				// Deprecated optional Supabase password localStorage backfill; superseded by V18.
				return true;

			case 18:
				// Migrate legacy local Supabase DB password into EnvironmentSecret
				return await ApplyMigrateLegacyLocalSupabaseDbPasswordToEnvironmentSecretV18(project);

			case 19:
				// Remove-review-mode migration. Cloud does the work; client resumes In Review tasks + build purge.
				return await ApplyRemoveReviewModeMigrationV19(project);

			case 20:
				// .NET SDK alignment: global.json + deploy.yml env.DOTNET_VERSION
				return await ApplyDotnetSdkAlignmentMigrationV20(project);

			case 21:
				// Backfill planning-complete for Genesis (System-MobilizationPlanner-Discuss-5) task progress
				return await ApplyBackfillGenesisPlanningCompleteMigrationV21(project);

			case 22:
				// Workflow diff foundation + schema hash backfill
				return await ApplyWorkflowDiffFoundationMigrationV22(project);

			case 23:
				// Backfill Project.UserFriendlyName for existing projects
				return await ApplyBackfillProjectUserFriendlyNameMigrationV23(project);

			case 24:
				// Backfill Name/Description on project config template rows
				return await ApplyBackfillConfigDescriptionsMigrationV24(project);

			case 25:
				// Backfill CompletedAtUtc on closed task progress rows (InReview/Review->Closed)
				return await ApplyBackfillCompletedTaskTimestampsMigrationV25(project);

			default:
				// Thrown for any version without a case. Nothing in CheckAndApplyMigrationsAsync
				// catches it.
				throw new Exception(string.Format(t.T(LocalStringKey.Migration_VersionNotDefined), version));
		}
	}

	private async Task<bool> ApplyBackfillCompletedTaskTimestampsMigrationV25(ProjectFullDto project)
	{
		var request = new ProjectIdDto { ProjectId = project.Id };
		var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
			"MigrationManager",
			"MigrateBackfillCompletedTaskTimestampsV25Async",
			request);
		return result != null && result.Success;
	}

	private async Task<bool> ApplyBackfillConfigDescriptionsMigrationV24(ProjectFullDto project)
	{
		var request = new ProjectIdDto { ProjectId = project.Id };
		var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
			"MigrationManager",
			"MigrateBackfillConfigDescriptionsV24Async",
			request);
		return result != null && result.Success;
	}

	private async Task<bool> ApplyBackfillProjectUserFriendlyNameMigrationV23(ProjectFullDto project)
	{
		var request = new ProjectIdDto { ProjectId = project.Id };
		var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
			"MigrationManager",
			"MigrateBackfillProjectUserFriendlyNameV23Async",
			request);
		return result != null && result.Success;
	}

	private async Task<bool> ApplyWorkflowDiffFoundationMigrationV22(ProjectFullDto project)
	{
		var request = new ProjectIdDto { ProjectId = project.Id };
		var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
			"MigrationManager",
			"MigrateWorkflowDiffFoundationV22Async",
			request);
		return result != null && result.Success;
	}

	private async Task<bool> ApplyBackfillGenesisPlanningCompleteMigrationV21(ProjectFullDto project)
	{
		var request = new ProjectIdDto { ProjectId = project.Id };
		var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
			"MigrationManager",
			"MigrateBackfillGenesisPlanningCompleteV21Async",
			request);
		return result != null && result.Success;
	}

	private async Task<bool> ApplyRemoveReviewModeMigrationV19(ProjectFullDto project)
	{
		var request = new ProjectIdDto { ProjectId = project.Id };
		var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
			"MigrationManager",
			"MigrateRemoveReviewModeV19Async",
			request);
		// A failed or missing cloud result returns false, so version 19 is not recorded and will
		// run again.
		if (result == null || !result.Success) return false;

		// Parse "InReview->InProgress=<n>;NeedsChanges->InProgress=<n>;narratives updated=<n>"
		// to decide whether the user needs to be notified.
		try
		{
			var msg = result.Message ?? string.Empty;

			// Reads the digits right after the first occurrence of the key. For example,
			// "InReview->InProgress=3;NeedsChanges->InProgress=0;narratives updated=2" gives 3, 0
			// and 2, a sum of 5, so the notice is raised. A missing key, a key followed by no
			// digits, or a digit run too large for int each yield 0.
			int ParseCount(string key)
			{
				var idx = msg.IndexOf(key, StringComparison.Ordinal);
				if (idx < 0) return 0;
				idx += key.Length;
				var end = idx;
				while (end < msg.Length && char.IsDigit(msg[end])) end++;
				var sub = msg.Substring(idx, end - idx);
				return int.TryParse(sub, out var n) ? n : 0;
			}

			var inReview = ParseCount("InReview->InProgress=");
			var needs = ParseCount("NeedsChanges->InProgress=");
			var narratives = ParseCount("narratives updated=");
			_emittedV19Notice = (inReview + needs + narratives) > 0;
		}
		catch { _emittedV19Notice = false; }

		return true;
	}

	private async Task<bool> ApplyDotnetSdkAlignmentMigrationV20(ProjectFullDto project)
	{
		var baseDir = AppContext.BaseDirectory;
		var deployYmlPath = Path.Combine(baseDir, "Templates", "deploy.yml");
		if (!File.Exists(deployYmlPath))
		{
			ILocalizer t = await _localizerFactory.CreateAsync();
			throw new FileNotFoundException(t.T(LocalStringKey.Migration_DeployYmlTemplateMissing), deployYmlPath);
		}

		var deployYmlContent = await File.ReadAllTextAsync(deployYmlPath);
		var request = new MigrateDotnetSdkAlignmentRequestDto
		{
			ProjectId = project.Id,
			DeployYmlContent = deployYmlContent.TrimEnd() + "\n",
			GlobalJsonContent = "{\n  \"sdk\": {\n    \"version\": \"8.0.418\",\n    \"rollForward\": \"latestFeature\"\n  }\n}\n"
		};
		var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
			"MigrationManager",
			"MigrateDotnetSdkAlignmentV20Async",
			request);
		return result != null && result.Success;
	}

	private async Task<bool> ApplyMigrateLegacyLocalSupabaseDbPasswordToEnvironmentSecretV18(ProjectFullDto project)
	{
		// With no environments there is nothing to move, and returning true lets the version
		// advance.
		if (project.Environments == null || project.Environments.Count == 0)
		{
			return true;
		}

		var userId = _userContextService.UserId ?? Guid.Empty;
		// Without a signed-in user the step still returns true. The version then advances, so this
		// step does not run again for this project.
		if (userId == Guid.Empty)
		{
			return true;
		}

		bool anyMigrated = false;

		foreach (var env in project.Environments)
		{
			if (string.IsNullOrWhiteSpace(env.Name))
			{
				continue;
			}

			// Environments without a name are skipped above because the local secret is keyed by
			// the user id, project id and environment name.
			var localSecret = SecureLocalStorage.GetProjectEnvironmentSecret(userId.ToString(), project.Id, env.Name);
			var dbPassword = localSecret?.SupabaseDatabasePassword;
			if (string.IsNullOrWhiteSpace(dbPassword))
			{
				continue;
			}

			try
			{
				// Write to cloud
				var setCmd = new Contracts.Dto.Environments.SetEnvironmentSecretValueRequestDto
				{
					ProjectId = project.Id,
					EnvironmentName = env.Name,
					ConfigKey = "SupabaseDatabasePassword",
					Type = ConfigType.Secret,
					SecretValue = dbPassword
				};
				var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<SecretOperationResultDto>(
					"ProjectManager",
					"SetEnvironmentSecretValueAsync",
					setCmd,
					skipLogging: true);

				// The local password is removed only after the cloud confirms the write. A failed
				// or throwing write leaves the local copy in place.
				if (result?.Success == true)
				{
					// REMOVE FROM LOCAL STORAGE ONLY AFTER SUCCESSFUL CLOUD SAVE
					SecureLocalStorage.RemoveProjectEnvironmentSecret(userId.ToString(), project.Id, env.Name);
					anyMigrated = true;
				}
			}
			catch
			{
				// Do not crash the migration, just skip this environment so it doesn't break the whole project workflow
			}
		}

		// The result is true whatever happened per environment, so an environment whose write
		// failed is not retried by this step.
		return true;
	}

	private async Task<bool> ApplyBackfillInitialPlanningCompleteMigrationV16(ProjectFullDto project)
	{
		var request = new ProjectIdDto { ProjectId = project.Id };
		var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
			"MigrationManager",
			"MigrateBackfillInitialPlanningCompleteV16Async",
			request);

		return result != null && result.Success;
	}

	private async Task<bool> ApplyBackfillWorkflowCompletionMigrationV15(ProjectFullDto project)
	{
		var request = new ProjectIdDto { ProjectId = project.Id };
		var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
			"MigrationManager",
			"MigrateBackfillWorkflowCompletionTaskIdsV15Async",
			request);

		return result != null && result.Success;
	}

	private async Task<bool> ApplyApiClientAbortSignalMigrationV14(ProjectFullDto project)
	{
		var apiClientContent = await LoadProjectApiClientTemplateContentAsync();
		var request = new MigrateApiClientAbortSignalRequestDto
		{
			ProjectId = project.Id,
			ApiClientContent = apiClientContent
		};

		var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
			"MigrationManager",
			"MigrateApiClientAbortSignalAsync",
			request);

		return result != null && result.Success;
	}

	private async Task<string> LoadProjectApiClientTemplateContentAsync()
	{
		var templatePath = Path.Combine(AppContext.BaseDirectory, "Templates", "api-client.ts");
		if (!File.Exists(templatePath))
		{
			ILocalizer t = await _localizerFactory.CreateAsync();
			throw new FileNotFoundException(t.T(LocalStringKey.Migration_ApiClientTemplateMissing), templatePath);
		}

		var content = await File.ReadAllTextAsync(templatePath);
		// Normalises line endings at the end of the file. For example, "abc\r\n\n" becomes
		// "abc\n", and an empty file becomes "\n".
		return content.TrimEnd() + "\n";
	}

	private async Task<bool> ApplySanitizeSystemContextTextMigrationV13(ProjectFullDto project)
	{
		var request = new ProjectIdDto { ProjectId = project.Id };
		var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
			"MigrationManager",
			"MigrateSanitizeSystemContextTextAsync",
			request);

		return result != null && result.Success;
	}

	private async Task<bool> ApplyAddUpdateProjectReadmeTaskMigrationV12(ProjectFullDto project)
	{
		var request = new ProjectIdDto { ProjectId = project.Id };
		var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
			"MigrationManager",
			"MigrateAddUpdateProjectReadmeTaskV12Async",
			request);

		return result != null && result.Success;
	}

	private async Task<bool> ApplyProjectReadmeMigrationV11(ProjectFullDto project)
	{
		var readmeContent = await LoadProjectReadmeTemplateContentAsync();
		var request = new MigrateProjectReadmeRequestDto
		{
			ProjectId = project.Id,
			ReadmeContent = readmeContent
		};

		var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
			"MigrationManager",
			"MigrateProjectReadmeAsync",
			request);

		return result != null && result.Success;
	}

	private async Task<string> LoadProjectReadmeTemplateContentAsync()
	{
		var templatePath = Path.Combine(AppContext.BaseDirectory, "Templates", "project-readme.md");
		if (!File.Exists(templatePath))
		{
			ILocalizer t = await _localizerFactory.CreateAsync();
			throw new FileNotFoundException(t.T(LocalStringKey.Migration_ProjectReadmeTemplateMissing), templatePath);
		}

		var content = await File.ReadAllTextAsync(templatePath);
		return content.TrimEnd() + "\n";
	}

	private async Task<bool> ApplyRemoveViteServerOpenMigrationV10(ProjectFullDto project)
	{
		var request = new ProjectIdDto { ProjectId = project.Id };
		var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
			"MigrationManager",
			"MigrateRemoveViteServerOpenAsync",
			request);

		return result != null && result.Success;
	}

	private async Task<bool> ApplySystemContextOverviewMigrationV8(ProjectFullDto project)
	{
		var request = new ProjectIdDto { ProjectId = project.Id };
		var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
			"MigrationManager",
			"MigrateSystemContextOverviewAsync",
			request);

		return result != null && result.Success;
	}

	private async Task<bool> ApplyFlattenUserStoriesMigrationV9(ProjectFullDto project)
	{
		var request = new ProjectIdDto { ProjectId = project.Id };
		var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
			"MigrationManager",
			"MigrateWorkflowsFlattenUserStoriesAsync",
			request);

		return result != null && result.Success;
	}

	/// <summary>
	/// Local migration step: adds Watch entries to the App.Api csproj and creates the App.Api.Tests project.
	/// </summary>
	private async Task<bool> ApplyWatchAppSettingsAndApiTestsMigrationV6(ProjectFullDto project)
	{
		try
		{
			ILocalizer t = await _localizerFactory.CreateAsync();
			var projectRoot = ProjectPathHelper.GetProjectRoot(project.Name);
			// Skip projects without the Services backend
			var servicesDir = Path.Combine(projectRoot, "Services", "App.Api");
			// Projects without Services/App.Api count as migrated with no local change.
			if (!Directory.Exists(servicesDir)) return true;

			// 1) Ensure App.Api.csproj has Watch entries for appsettings.json and appsettings.Development.json
			var apiCsproj = Path.Combine(servicesDir, "App.Api.csproj");
			// A missing csproj throws, the outer catch turns it into false, and version 6 is
			// retried on the next call.
			if (!File.Exists(apiCsproj))
				throw new FileNotFoundException(t.T(LocalStringKey.Migration_AppApiProjectNotFoundV6), apiCsproj);
			// Ensure file is writable (remove ReadOnly attribute if present)
			var apiCsprojAttrs = File.GetAttributes(apiCsproj);
			if ((apiCsprojAttrs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
				File.SetAttributes(apiCsproj, apiCsprojAttrs & ~FileAttributes.ReadOnly);
			var apiDoc = XDocument.Load(apiCsproj);
			var root = apiDoc.Root;
			if (root == null) return false;
			// Determine default namespace if used
			var ns = root.GetDefaultNamespace();
			// Remove any existing Watch entries to avoid duplicates, then add fresh ones
			var groupName = ns + "ItemGroup";
			var watchName = ns + "Watch";
			// Entries are matched by local name and case-insensitively, so existing ones are found
			// in any namespace or casing. Removing them before adding one fresh pair leaves
			// exactly one of each after repeated runs. Watch entries with other Include values are
			// left alone.
			var watchDescendants = root.Descendants()
				.Where(e => string.Equals(e.Name.LocalName, "Watch", StringComparison.OrdinalIgnoreCase))
				.Where(e =>
					string.Equals((string)e.Attribute("Include"), "appsettings.json", StringComparison.OrdinalIgnoreCase) ||
					string.Equals((string)e.Attribute("Include"), "appsettings.Development.json", StringComparison.OrdinalIgnoreCase))
				.ToList();
			foreach (var d in watchDescendants) d.Remove();
			var grp = new XElement(groupName,
				new XElement(watchName, new XAttribute("Include", "appsettings.json")),
				new XElement(watchName, new XAttribute("Include", "appsettings.Development.json")));
			root.Add(grp);
			apiDoc.Save(apiCsproj);

			// Re-load the File to verify Watch entries persisted
			var checkDoc = XDocument.Load(apiCsproj);
			bool hasApp = HasWatchEntry(checkDoc, "appsettings.json");
			bool hasDev = HasWatchEntry(checkDoc, "appsettings.Development.json");
			if (!hasApp || !hasDev)
			{
				throw new Exception(t.T(LocalStringKey.Migration_AppApiWatchEntriesFailed));
			}

			// 2) Create or update App.Api.Tests project
			var testsDir = Path.Combine(projectRoot, "Services", "App.Api.Tests");
			var testsCsproj = Path.Combine(testsDir, "App.Api.Tests.csproj");
			var ephDir = Path.Combine(testsDir, "ephemeral-tests");
			Directory.CreateDirectory(testsDir);
			Directory.CreateDirectory(ephDir);
			// An existing tests csproj or README is never overwritten, so local edits to them
			// survive reruns.
			if (!File.Exists(testsCsproj))
			{
				var content = "<Project Sdk=\"Microsoft.NET.Sdk\">\n" +
					"  <PropertyGroup>\n" +
					"    <TargetFramework>net8.0</TargetFramework>\n" +
					"    <IsPackable>false</IsPackable>\n" +
					"    <Nullable>enable</Nullable>\n" +
					"  </PropertyGroup>\n" +
					"  <ItemGroup>\n" +
					"    <PackageReference Include=\"xunit\" Version=\"2.7.0\" />\n" +
					"    <PackageReference Include=\"xunit.runner.visualstudio\" Version=\"2.5.7\">\n" +
					"      <PrivateAssets>all</PrivateAssets>\n" +
					"      <IncludeAssets>runtime; build; native; contentfiles; analyzers; buildtransitive</IncludeAssets>\n" +
					"    </PackageReference>\n" +
					"    <PackageReference Include=\"Microsoft.NET.Test.Sdk\" Version=\"17.11.0\" />\n" +
					"  </ItemGroup>\n" +
					"  <ItemGroup>\n" +
					"    <ProjectReference Include=\"..\\App.Api\\App.Api.csproj\" />\n" +
					"  </ItemGroup>\n" +
					"</Project>\n";
				await File.WriteAllTextAsync(testsCsproj, content);
			}
			var readmePath = Path.Combine(ephDir, "README.md");
			if (!File.Exists(readmePath))
			{
				var readme = "Ephemeral Validation Scripts\n\n- This folder is intentionally empty by default.\n- The Coding Agent writes ad-hoc validation scripts here to debug/verify behavior during a task.\n- These scripts are temporary and will be cleaned automatically when completing a task.\n";
				await File.WriteAllTextAsync(readmePath, readme);
			}

			// 3) Try to add App.Api.Tests to Services/Services.sln if it exists
			try
			{
				var slnPath = Path.Combine(projectRoot, "Services", "Services.sln");
				if (File.Exists(slnPath))
				{
					string sln = await File.ReadAllTextAsync(slnPath);
					// Any mention of App.Api.Tests in the solution skips the whole insertion,
					// which keeps reruns from adding a second entry.
					if (sln.IndexOf("App.Api.Tests", StringComparison.OrdinalIgnoreCase) < 0)
					{
						// Add project entry
						var guidApiTests = Guid.NewGuid().ToString().ToUpperInvariant();
						var guidCsproj = "{9A19103F-16F7-4668-BE54-9A1E7A4F7556}"; // standard guid for C# projects in .sln
						// The doubled braces in the interpolated string produce literal braces
						// around the new project GUID. The entry uses \r\n line endings.
						var projEntry = $"\r\nProject(\"{guidCsproj}\") = \"App.Api.Tests\", \"App.Api.Tests\\App.Api.Tests.csproj\", \"{{{guidApiTests}}}\"\r\nEndProject";
						// The project block goes just before the line starting with "Global",
						// after the last project entry. Without that line it is appended at the
						// end.
						var insertIdx = sln.IndexOf("\nGlobal", StringComparison.Ordinal);
						if (insertIdx < 0) insertIdx = sln.Length;
						sln = sln.Insert(insertIdx, projEntry);
						// Insert build configs
						var cfgIdx = sln.IndexOf("GlobalSection(ProjectConfigurationPlatforms)", StringComparison.Ordinal);
						if (cfgIdx >= 0)
						{
							// The configuration lines go just before the EndGlobalSection of
							// ProjectConfigurationPlatforms. If that section is absent, the
							// project entry is written without build configurations.
							var end = sln.IndexOf("EndGlobalSection", cfgIdx, StringComparison.Ordinal);
							if (end > cfgIdx)
							{
								var block = $"\t\t{{{guidApiTests}}}.Debug|Any CPU.ActiveCfg = Debug|Any CPU\r\n" +
											 $"\t\t{{{guidApiTests}}}.Debug|Any CPU.Build.0 = Debug|Any CPU\r\n" +
											 $"\t\t{{{guidApiTests}}}.Release|Any CPU.ActiveCfg = Release|Any CPU\r\n" +
											 $"\t\t{{{guidApiTests}}}.Release|Any CPU.Build.0 = Release|Any CPU\r\n";
								sln = sln.Insert(end, block);
							}
						}
						await File.WriteAllTextAsync(slnPath, sln);
					}
				}
			}
			catch
			{
				// ignore solution update errors (optional feature)
			}

			return true;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Helper for checking if a specific Watch entry exists in the XDocument.
	/// </summary>
	internal static bool HasWatchEntry(XDocument doc, string target)
	{
		var root = doc.Root;
		if (root == null) return false;
		return root.Descendants()
			.Where(e => string.Equals(e.Name.LocalName, "Watch", StringComparison.OrdinalIgnoreCase))
			.Any(e => string.Equals((string)e.Attribute("Include"), target, StringComparison.OrdinalIgnoreCase));
	}

	private async Task ApplyProjectConfigValuesMigration(ProjectFullDto project)
	{
		var projectRoot = ProjectPathHelper.GetProjectRoot(project.Name);

		// Fetch local config from appsettings/disk (source of truth for this check)
		// We must NOT rely on project.ConfigValues from cloud, as it may be empty (inserted but not updated).
		var detectedConfigs = _configEngine.GetAllConfigs(projectRoot, true);

		// Define required configs to ensure they exist and are populated
		var requiredConfigs = new ConfigValue[]
		{
			// Connection settings
			new("SupabaseId", ConfigType.Secret, "default"),
			new("SupabaseHost", ConfigType.Secret, "default"),
			new("SupabasePort", ConfigType.Secret, "default"),
			new("SupabaseDatabasePassword", ConfigType.Secret, null, IsSensitive: true),

			// Supabase Keys
			new("SupabaseAnonKey", ConfigType.Secret, "default"),
			new("SupabaseServiceRoleKey", ConfigType.Secret, "default"),
			new("SupabaseJwtKey", ConfigType.Secret, "dev_secret_jwt_key_local_only"),

			// Application settings
			new("AppName", ConfigType.Secret, project.Name),
			new("VITE_API_URL", ConfigType.Variable, ""),
			new("VITE_ALLOW_SIGNUP", ConfigType.Variable, "true")
		};

		// Merge Logic:
		// 1. Create map of locally detected values
		// 2. Iterate through required configs
		//    - If in detectedConfigs: Use detected VALUE (but 'required' logic for password remains)
		//    - If NOT in detectedConfigs: ADD new entry with default/empty value
		var mergedMap = requiredConfigs.ToDictionary(m => (m.Name, m.Type));

		foreach (var detected in detectedConfigs)
		{
			var key = (detected.Name, detected.Type);

			// A password found on disk is never sent. The entry is always reset to a sensitive
			// entry with a null value.
			if (string.Equals(detected.Name, "SupabaseDatabasePassword", StringComparison.OrdinalIgnoreCase))
			{
				mergedMap[key] = new ConfigValue("SupabaseDatabasePassword", ConfigType.Secret, null, IsSensitive: true);
				continue;
			}

			if (mergedMap.ContainsKey(key))
			{
				// Existing config -> update value from file, preserve 'IsSensitive' intent from registry
				mergedMap[key].Value = detected.Value;
			}
			else
			{
				// Unknown/Custom config found in files -> Add it
				mergedMap[key] = new ConfigValue(detected.Name, detected.Type, detected.Value ?? "");
			}
		}

		// Send merged list to project manager
		await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
			"ProjectManager",
			"UpdateProjectConfigValues",
			new UpdateProjectConfigValuesRequestDto
			{
				ProjectId = project.Id,
				ConfigValues = [.. mergedMap.Values.Select(ConfigValueDto.FromEntity)]
			});
	}

	private async Task ApplyUpdateDeployYmlMigration(ProjectFullDto project)
	{
		// Read the local deploy.yml template file
		var baseDir = AppContext.BaseDirectory;
		var deployYmlPath = Path.Combine(baseDir, "Templates", "deploy.yml");
		if (!File.Exists(deployYmlPath))
		{
			ILocalizer t = await _localizerFactory.CreateAsync();
			throw new FileNotFoundException(t.T(LocalStringKey.Migration_DeployYmlTemplateMissing), deployYmlPath);
		}

		var deployYmlContent = await File.ReadAllTextAsync(deployYmlPath);

		// Create the request DTO
		var requestDto = new UpdateDeployYmlRequestDto
		{
			ProjectId = project.Id,
			DeployYmlContent = deployYmlContent.TrimEnd() + "\n"
		};

		// Send to cloud manager
		await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
			"MigrationManager",
			"UpdateDeployYmlAsync",
			requestDto);
	}

	/// <summary>
	/// Applies the Vite config and package.json migration (V3) - Backend Refactoring I.
	/// Sends the vite.config.ts template to the cloud, which updates the project's
	/// vite.config.ts and package.json.
	/// </summary>
	private async Task<bool> ApplyViteConfigAndPackageJsonMigrationV3(ProjectFullDto project)
	{
		// Read the vite.config.ts template
		var viteConfigContent = await LoadViteConfigTemplateContentAsync();

		// Send to cloud
		var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
			"MigrationManager",
			"MigrateViteConfigAndPackageJsonAsync",
			new MigrateViteConfigAndPackageJsonRequestDto
			{
				ProjectId = project.Id,
				ViteConfigContent = viteConfigContent
			});

		if (result == null || !result.Success)
			return false;

		return true;
	}

	/// <summary>
	/// Loads the V3 vite.config.ts template content.
	/// </summary>
	private async Task<string> LoadViteConfigTemplateContentAsync()
	{
		var templatePath = Path.Combine(AppContext.BaseDirectory, "Templates", "vite.config.ts");
		if (!File.Exists(templatePath))
		{
			ILocalizer t = await _localizerFactory.CreateAsync();
			throw new FileNotFoundException(t.T(LocalStringKey.Migration_ViteConfigTemplateMissing), templatePath);
		}

		var content = await File.ReadAllTextAsync(templatePath);
		return content.TrimEnd() + "\n";
	}

	/// <summary>
	/// Applies the Environment Config V2 migration to fix environment configs.
	/// </summary>
	private async Task<bool> ApplyEnvironmentConfigMigrationV2(ProjectFullDto project)
	{
		// With no environments the step counts as done and the version advances.
		if (project.Environments == null || project.Environments.Count == 0)
			return true;

		// Get project provisioning info for the subscription ID
		var provisioningInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectProvisioningInfoDto>(
			"ProjectManager",
			"GetProjectProvisioningInfoAsync",
			new ProjectIdDto { ProjectId = project.Id });
		var azureSubscriptionId = provisioningInfo.AzureSubscriptionId;

		// Get user id for Supabase PAT and key fetching
		var userId = _userContextService.UserId ?? Guid.Empty;

		bool madeAnyMigration = false;

		foreach (var environment in project.Environments)
		{
			// Rebuilt per environment so one environment's overlay does not carry into the next.
			// ToDictionary throws if project.ConfigValues holds a duplicate name.
			var configValuesDict = project.ConfigValues.Select(cv => cv.ToEntity()).ToDictionary(cv => cv.Name, cv => cv);
			// 1. Overlay environment config values and set Supabase connection values from the environment
			foreach (var ev in environment.ConfigValues.Select(ecv => ecv.ToEntity()))
			{
				configValuesDict[ev.Name] = ev;
			}
			var supabaseProjectRef = environment.SupabaseProjectRef ?? string.Empty;
			configValuesDict["SupabaseId"] = new ConfigValue("SupabaseId", ConfigType.Secret, supabaseProjectRef);
			configValuesDict["SupabaseHost"] = new ConfigValue("SupabaseHost", ConfigType.Secret, environment.SupabaseHost ?? string.Empty);
			configValuesDict["SupabasePort"] = new ConfigValue("SupabasePort", ConfigType.Secret, environment.SupabasePort ?? string.Empty);

			// 2. Fetch Supabase keys if Ref exists and user has PAT
			var supabaseAnonKey = string.Empty;
			var supabaseJwtKey = string.Empty;
			var supabaseServiceKey = string.Empty;
			var supabasePat = SecureLocalStorage.GetSupabaseToken(userId.ToString());

			if (!string.IsNullOrWhiteSpace(environment.SupabaseProjectRef) && supabasePat != null && !string.IsNullOrWhiteSpace(supabasePat.Pat))
			{
				var keys = await _supabaseEngine.GetSupabaseKeysAsync(userId.ToString(), environment.SupabaseProjectRef);
				supabaseAnonKey = keys?.AnonKey ?? string.Empty;
				supabaseJwtKey = keys?.JwtKey ?? string.Empty;
				supabaseServiceKey = keys?.ServiceRoleKey ?? string.Empty;
			}

			// A missing project ref, a missing PAT or any empty key fails the whole step before
			// UpdateProjectInfo. Secrets already stored for earlier environments in this loop stay
			// in the cloud, but their new ids are not saved.
			if (string.IsNullOrEmpty(supabaseAnonKey) || string.IsNullOrEmpty(supabaseJwtKey) || string.IsNullOrEmpty(supabaseServiceKey))
				return false;

			configValuesDict["SupabaseAnonKey"] = new ConfigValue("SupabaseAnonKey", ConfigType.Secret, supabaseAnonKey);
			configValuesDict["SupabaseJwtKey"] = new ConfigValue("SupabaseJwtKey", ConfigType.Secret, supabaseJwtKey);
			configValuesDict["SupabaseServiceRoleKey"] = new ConfigValue("SupabaseServiceRoleKey", ConfigType.Secret, supabaseServiceKey);
			configValuesDict["SupabaseDatabasePassword"] = new ConfigValue("SupabaseDatabasePassword", ConfigType.Secret, null, IsSensitive: true);

			// 3. Fetch Azure App Service Publish Profile if Azure Name exists
			var publishProfileXml = string.Empty;
			var viteApiUrl = string.Empty;

			if (!string.IsNullOrWhiteSpace(environment.AzureAppServiceName))
			{
				var appInfo = await _azureSdkAccessor.GetAppServiceInfoAsync(azureSubscriptionId, project.AzureResourceGroupName, environment.AzureAppServiceName);
				publishProfileXml = appInfo?.PublishProfileXml ?? string.Empty;
				viteApiUrl = UrlUtility.EnsureHttpsUrl(appInfo?.Url ?? string.Empty);
			}

			// 4. Save Publish Profile as a project secret (ProjectSecret)
			Guid? publishProfileSecretId = null;
			if (!string.IsNullOrWhiteSpace(publishProfileXml))
			{
				var storedPublishProfileResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<StoreProjectSecretResponseDto>(
					"ProjectManager",
					"StoreProjectSecret",
					new StoreProjectSecretRequestDto
					{
						ProjectId = project.Id,
						SecretValue = publishProfileXml,
						Name = $"{environment.AzureAppServiceName} Publish Profile",
						Description = $"App Service Publish Profile XML for {environment.AzureAppServiceName} in {project.AzureResourceGroupName}."
					});
				if (storedPublishProfileResult is not null && storedPublishProfileResult.Success)
				{
					publishProfileSecretId = storedPublishProfileResult.SecretId;
					// Only the in-memory DTO is changed here. It reaches the cloud through
					// UpdateProjectInfo after the loop.
					environment.AzureAppServicePublishProfileId = publishProfileSecretId.Value;
				}
			}

			// 5. Set VITE_API_URL from the fetched App Service URL
			configValuesDict["VITE_API_URL"] = new ConfigValue("VITE_API_URL", ConfigType.Variable, viteApiUrl);

			// 6. Fetch Azure Static Web App Deployment Token if Azure Static Name exists
			var deploymentToken = string.Empty;

			if (!string.IsNullOrWhiteSpace(environment.AzureStaticWebAppName))
			{
				var swaInfo = await _azureSdkAccessor.GetStaticWebAppInfoAsync(azureSubscriptionId, project.AzureResourceGroupName, environment.AzureStaticWebAppName);
				deploymentToken = swaInfo?.DeploymentToken ?? string.Empty;
			}

			// 7. Save Deployment Token as project secret (ProjectSecret)
			Guid? deploymentTokenSecretId = null;
			if (!string.IsNullOrWhiteSpace(deploymentToken))
			{
				var storedSecretResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<StoreProjectSecretResponseDto>(
					"ProjectManager",
					"StoreProjectSecret",
					new StoreProjectSecretRequestDto
					{
						ProjectId = project.Id,
						SecretValue = deploymentToken,
						Name = $"{environment.AzureStaticWebAppName} Deployment Token",
						Description = $"Azure Static Web App Deployment Token for {environment.AzureStaticWebAppName} in {project.AzureResourceGroupName}."
					});
				if (storedSecretResult is not null && storedSecretResult.Success)
				{
					deploymentTokenSecretId = storedSecretResult.SecretId;
					environment.AzureStaticWebAppDeploymentTokenId = deploymentTokenSecretId.Value;
				}
			}

			environment.ConfigValues = [.. configValuesDict.Values.Select(ConfigValueDto.FromEntity)];
			madeAnyMigration = true;
		}

		// Update the environments in cloud directly (updating the whole project to save the new environment references)
		if (madeAnyMigration)
		{
			// The whole project DTO is sent, carrying the new secret ids and config values for
			// every environment.
			await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
				"ProjectManager",
				"UpdateProjectInfo",
				project);
			return true;
		}
		
		return false;
	}

	/// <summary>
	/// Applies the backfill for environment secrets migration (V4).
	/// This step performs no changes and always succeeds.
	/// </summary>
	private async Task<bool> ApplyBackfillAzureSecretsMigrationV4(ProjectFullDto project)
	{
		return true;
	}

	/// <summary>
	/// Applies the backfill migration (V5) to set Tenant IDs on projects so regenerating tokens works!
	/// </summary>
	private async Task<bool> ApplyBackfillAzureTenantAndTokensMigrationV5(ProjectFullDto project)
	{
		// Fetch project provisioning info
		var provisioningInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectProvisioningInfoDto>(
			"ProjectManager",
			"GetProjectProvisioningInfoAsync",
			new ProjectIdDto { ProjectId = project.Id });

		// Without provisioning info there is nothing to backfill, so the step counts as done.
		if (provisioningInfo == null)
			return true;

		var hasSubscription = !string.IsNullOrWhiteSpace(provisioningInfo.AzureSubscriptionId);
		var hasTenant = !string.IsNullOrWhiteSpace(provisioningInfo.AzureTenantId);

		// Only a subscription without a tenant needs work. Both present, or no subscription,
		// returns true.
		if (hasSubscription && !hasTenant)
		{
			// Attempting to find which tenant this subscription belongs to using the user's primary login token
			bool foundTenant = false;
			try
			{
				// If UserId is null, .Value throws InvalidOperationException. The outer catch
				// absorbs it and the step falls through to the re-auth path.
				var (accessToken, _) = await _azureSdkAccessor.GenerateAccessTokenForTenant(
					_userContextService.UserId!.Value,
					provisioningInfo.AzureTenantId); // passing Guid.Empty/empty string triggers main login token acquisition
				var tenants = await _azureSdkAccessor.GetTenantsAsync(accessToken);

				// Tenants are checked in the order returned. The first whose subscriptions include
				// the project's subscription wins, and an error on one tenant only skips that
				// tenant.
				foreach (var tenant in tenants)
				{
					try
					{
						var subscriptions = await _azureSdkAccessor.GetSubscriptionsAsync(tenant.TenantId);
						if (subscriptions.Any(s => string.Equals(s.SubscriptionId, provisioningInfo.AzureSubscriptionId, StringComparison.OrdinalIgnoreCase)))
						{
							// Found the tenant! Update workspace and project immediately
							var setSubRequest = new SetAzureSubscriptionOnWorkspaceRequestDto
							{
								WorkspaceId = provisioningInfo.WorkspaceId,
								AzureSubscriptionId = provisioningInfo.AzureSubscriptionId,
								AzureTenantId = tenant.TenantId
							};
							// The response is not checked, so foundTenant becomes true even if the
							// workspace update was rejected.
							await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
								"WorkspaceManager",
								"SetAzureSubscriptionOnWorkspaceAsync",
								setSubRequest);

							foundTenant = true;
							break;
						}
					}
					catch { /* swallow individual errors silently */ }
				}
			}
			catch { /* swallow top level errors silently */ }

			// Returning false stops the loop, and CheckAndApplyMigrationsAsync turns the flag into
			// a re-auth response naming this workspace and subscription.
			if (!foundTenant)
			{
				// No token found or found tenant either? Flag for reauth and block migration process
				_azureReauthRequired = true;
				_reauthWorkspaceId = provisioningInfo.WorkspaceId;
				_reauthSubscriptionId = provisioningInfo.AzureSubscriptionId;
				return false; // halt latest migration
			}
		}

		return true;
	}

	private async Task<bool> ApplyViteRestartPluginMigrationV7(ProjectFullDto project)
	{
		try
		{
			var projectRoot = ProjectPathHelper.GetProjectRoot(project.Name);
			
			// 1) Check local vite.config.ts if it exists
			var viteConfigPath = Path.Combine(projectRoot, "react-app", "vite.config.ts");
			if (File.Exists(viteConfigPath))
			{
				var content = await File.ReadAllTextAsync(viteConfigPath);
				// Either marker in the local file counts as already migrated, and the cloud call
				// is skipped. A missing local file goes straight to the cloud.
				if (content.Contains("restart-on-deps-change") || content.Contains("server.restart()"))
				{
					return true; // Already migrated locally
				}
			}

			// 2) Read the vite.config.ts template and send it to cloud to update vite.config.ts and package.json
			var viteConfigContent = await LoadViteConfigTemplateContentAsync();

			// This is the same cloud method V3 uses, sent with the current vite.config.ts
			// template.
			var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
				"MigrationManager",
				"MigrateViteConfigAndPackageJsonAsync",
				new MigrateViteConfigAndPackageJsonRequestDto
				{
					ProjectId = project.Id,
					ViteConfigContent = viteConfigContent
				});

			return result != null && result.Success;
		}
		catch
		{
			// Any exception, including a missing template, returns false, and V7 is retried on the
			// next call.
			return false;
		}
	}
}
