/*
 * Runs the local side of a project's lifecycle: it creates the remote Gitea repo, starter kit and
 * cloud record; clones and summarizes a project; syncs git toward main; and creates, deploys,
 * resizes and deletes environments backed by Supabase and Azure. The long operations are async
 * streams of EnvironmentOperationProgressDto steps marked "Running", "Succeeded" or "Failed", and
 * most hard failures end the stream with yield break. Project and environment records come from
 * GetProjectByIdAsync, and changes go back through CloudServiceAccessor calls addressed by manager
 * and method name strings. IssueCentral is read to block or explain Supabase steps, and each
 * public method builds its own localizer for step text.
 */
using App.Local.Accessors;
using App.Local.Engines;
using Contracts.Domain.Database;
using Contracts.Dto;
using Contracts.Issues;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.Local.Utilities.Helpers;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Dto.Projects;
using Contracts.Dto.Environments;
using LibGit2Sharp;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace App.Local.Managers;

public partial class LocalProjectManager : IManagerService
{
    /// <summary>
    /// Collaborators injected through the constructor; each field is assigned once there and only
    /// read afterwards, so the manager holds no per-call state of its own.
    /// </summary>
    private readonly LocalUserContextService _userContextService;
	private readonly CloudServiceAccessor _cloudServiceAccessor;
    private readonly SourceControlEngine _sourceControlEngine;
    private readonly AzureResourceEngine _azureResourceEngine;
    private readonly SupabaseEngine _supabaseEngine;
    /// <summary>
    /// Some calls on this accessor take a project name (HasRemoteBranch, Checkout, Merge) and
    /// others take a full project root path (StageAll, Commit, Push), so check which one a new call
    /// expects.
    /// </summary>
    private readonly LocalGitRepositoryAccessor _localGitAccessor;
    private readonly ConfigEngine _configEngine;
    private readonly AzureSdkAccessor _azureSdkAccessor;
    private readonly LocalAppConfiguration _appConfiguration;
    private readonly EnvironmentCleanupEngine _environmentCleanupEngine;
    /// <summary>
    /// Used at the start of each public method to get a localizer; the localizer is never cached on
    /// the instance.
    /// </summary>
    private readonly LocalizerFactory _localizerFactory;
    private readonly NodeProcessAccessor _nodeProcessAccessor;

	/// <summary>
	/// Plain constructor injection with no validation; the manager is usable as soon as it returns.
	/// </summary>
	public LocalProjectManager(LocalUserContextService userContextService,
		CloudServiceAccessor cloudServiceAccessor,
        AzureResourceEngine azureResourceEngine,
		SupabaseEngine supabaseEngine,
		SourceControlEngine sourceControlEngine,
		ConfigEngine configEngine,
		LocalGitRepositoryAccessor localGitAccessor,
		AzureSdkAccessor azureSdkAccessor,
		LocalAppConfiguration appConfiguration,
		EnvironmentCleanupEngine environmentCleanupEngine,
		LocalizerFactory localizerFactory,
		NodeProcessAccessor nodeProcessAccessor)
	{
        _userContextService = userContextService;
		_cloudServiceAccessor = cloudServiceAccessor;
        _azureResourceEngine = azureResourceEngine;
        _supabaseEngine = supabaseEngine;
        _sourceControlEngine = sourceControlEngine;
        _configEngine = configEngine;
        _localGitAccessor = localGitAccessor;
        _azureSdkAccessor = azureSdkAccessor;
        _appConfiguration = appConfiguration;
        _environmentCleanupEngine = environmentCleanupEngine;
        _localizerFactory = localizerFactory;
        _nodeProcessAccessor = nodeProcessAccessor;
	}
		
    /// <summary>
    /// Streams a deployment in a fixed order: optional desktop build, optional branch pull,
    /// optional Supabase migrations, static site, app server, optional desktop startup script, then
    /// a final "Succeeded" step. A consumer that stops at the first "Failed" step may miss the
    /// desktop-build failure, which does not end the stream.
    /// </summary>
    [RequireAuthenticatedAttribute]
    public async IAsyncEnumerable<EnvironmentOperationProgressDto> DeployEnvironmentAsync(DeployEnvironmentLocalRequestDto request)
    {
        // Created before any step so every progress label in this stream uses the same localizer.
        var localizer = await _localizerFactory.CreateAsync();
        // Becomes true only when a desktop executable exists or was built, and later makes the
        // static-site step reuse precompiled assets instead of rebuilding the frontend.
        bool hasDesktopElectronStep = false;
        if (request.CreateDesktopElectronBinary)
        {
            // GetFullEnvironmentConfigAsync throws when the project or environment name is
            // unknown, so a bad environment name surfaces here as an exception before any step is
            // yielded.
            var deskProject = await GetProjectByIdAsync(request.ProjectId);
            var deskDto = new GetEnvironmentConfigRequestDto
            {
                ProjectId = request.ProjectId,
                EnvironmentName = request.EnvironmentName
            };
            var deskInfo = await GetFullEnvironmentConfigAsync(deskDto);
            var deskRoot = ProjectPathHelper.GetProjectRoot(deskProject.Name);
            // For a project rooted at R the expected binary is
            // R/electron/out/desktop-win-x64/desktop.exe; if it is already there the build is
            // skipped entirely.
            var deskExe = Path.Combine(deskRoot, "electron", "out", "desktop-win-x64", "desktop.exe");
            if (!File.Exists(deskExe))
            {
                // Collects only the messages that IsSkipMessage flags, so afterwards we can tell a
                // skipped build from a completed one.
                var buildForProjectSkips = new List<string>();
                // Each build message is passed on as a "Running" step prefixed with the desktop
                // step label; the second argument is the text that marks the end of the build.
                await foreach (var msg in DeployStepMessagesAsync(request, "Desktop build completed."))
                {
                    if (IsSkipMessage(msg))
                        buildForProjectSkips.Add(msg);
                    yield return new EnvironmentOperationProgressDto
                    {
                        StepName = $"{localizer.T(LocalStringKey.Stream_StepRadiantDesktopE)}: {msg}",
                        Status = "Running"
                    };
                }
                // A failure is reported only when a skip message was seen and the executable is
                // still missing; in that case the desktop flag stays false and deployment goes on,
                // so the static site is then built rather than reused.
                if (buildForProjectSkips.Count > 0 && !File.Exists(deskExe))
                    yield return new EnvironmentOperationProgressDto
                    {
                        StepName = localizer.T(LocalStringKey.Stream_StepRadiantDesktopE) + ": " + localizer.T(LocalStringKey.Project_DesktopAppSkippedNotFoundReason),
                        Status = "Failed"
                    };
                else
                    hasDesktopElectronStep = true;
            }
            else
            {
                hasDesktopElectronStep = true;
            }
        }

        // Step 0: pull the latest code for the environment's branch before deploying
        if (request.BranchToDeployFrom != null)
            await PrepareLatestCommitForLocalDeployment(request);

        // 1) Optional Supabase deploy
        if (request.InitiateSupabaseDeploy)
        {
            // An existing ApplySupabaseMigrationsFailedDuringDeploy issue whose SupportingData
            // "Id" matches this project blocks the deploy: one "Failed" migration step is emitted
            // and nothing else runs.
            var issues = IssueCentral.GetAll();
            var supabaseIssue = issues.FirstOrDefault(i => i.Code == "ApplySupabaseMigrationsFailedDuringDeploy" && (string)i.SupportingData["Id"] == request.ProjectId.ToString());
            if (supabaseIssue != null)
            {
                yield return new EnvironmentOperationProgressDto
                {
                    StepName = localizer.T(LocalStringKey.Stream_StepDatabaseMigrations),
                    Status = "Failed"
                };
                yield break;
            }
        }
        // Reached only when no blocking issue was found above, because that branch ends the
        // stream.
        if (request.InitiateSupabaseDeploy)
        {
            // Migration steps are passed through unchanged; a "Failed" step here does not stop the
            // later static and app server steps.
            await foreach (var msg in ApplySupabaseMigrationsAsync(request))
            {
                yield return msg;
            }
        }

        var getEnvReq = new GetEnvironmentConfigRequestDto
        {
            ProjectId = request.ProjectId,
            EnvironmentName = request.EnvironmentName
        };
        // Loaded after migrations and used for the resource names the static site and app server
        // checks need.
        var envInfo = await GetFullEnvironmentConfigAsync(getEnvReq);

        // 2) StaticWebApp deploy
        if (request.DeployToAzureStaticWebApp)
        {
            // Deploying to a static web app needs its name on the environment; without one the
            // stream stops with a single "Failed" step.
            if (string.IsNullOrWhiteSpace(envInfo.AzureStaticWebAppName))
            {
                yield return new EnvironmentOperationProgressDto
                {
                    StepName = localizer.T(LocalStringKey.Stream_StepStaticSite),
                    Status = "Failed"
                };
                yield break;
            }

			var project = await GetProjectByIdAsync(request.ProjectId);
            string staticMsg;
            // Desktop path: the frontend was already compiled, so the precompiled assets are
            // reused and only the per-environment override files are swapped in before deploying.
            if (hasDesktopElectronStep)
            {
                var reactRoot = ProjectPathHelper.GetReactAppRoot(project.Name);
                // Returns null when no compiled output is found under the React app root, which
                // stops the stream because there is nothing to upload.
                var staticAppDir = FindPrecompiledStaticAssetsPath(reactRoot);
                if (staticAppDir == null)
                {
                    yield return new EnvironmentOperationProgressDto { StepName = localizer.T(LocalStringKey.Stream_StepStaticSite) + ": " + localizer.T(LocalStringKey.Project_NoArtifactsFoundStep3), Status = "Failed" };
                    yield break;
                }
                // The environment name is normalized to at most 40 characters, so overrides for
                // "Staging" live under R/desktop-env-overrides/<safe name>; the same normalization
                // is used for the release folder in GetEnvironmentDeployOutputAsync.
                var overridesDir = Path.Combine(ProjectPathHelper.GetProjectRoot(project.Name), "desktop-env-overrides", NameNormalizer.ToSafeName(request.EnvironmentName, 40));
                // Only these three files are overlaid. A missing override file is skipped, and
                // copy errors are swallowed, so a failed copy leaves the compiled version in
                // place.
                foreach (var name in new[] { "index.html", "asset-manifest.json", "service-worker.js" })
                {
                    var src = Path.Combine(overridesDir, name);
                    if (!File.Exists(src)) continue;
                    try { File.Copy(src, Path.Combine(staticAppDir, name), overwrite: true); } catch { }
                }
                yield return new EnvironmentOperationProgressDto { StepName = localizer.T(LocalStringKey.Project_SkippingBuildDesktopEnv), Status = "Running" };
                // Set to true after each non-failed message and reset to false on the first
                // "Failed" one. An empty stream leaves it false, which also ends the deployment.
                bool staticOk = false;
                await foreach (var msg in DeployOnceAsync(request))
                {
                    yield return msg;
                    if (msg.Status == "Failed") { staticOk = false; break; }
                    staticOk = true;
                }
                if (!staticOk) yield break;
                staticMsg = localizer.T(LocalStringKey.Project_ArtifactsCopiedSuccessfully);
            }
            else
            {
                // Non-desktop path: the static frontend is built now, and success depends on
                // seeing the exact completion text passed in as the marker.
                var buildStaticMsgs = new List<string>();
                bool staticBuildOk = false;
                await foreach (var msg in DeployStepMessagesAsync(request, "Static frontend build completed."))
                {
                    if (IsSkipMessage(msg)) buildStaticMsgs.Add(msg);
                    yield return new EnvironmentOperationProgressDto
                    {
                        StepName = $"{localizer.T(LocalStringKey.Stream_StepStaticSite)}: {msg}",
                        Status = "Running"
                    };
                    // The comparison is exact and case-sensitive, so the literal here must match
                    // the marker argument above or a good build would be reported as failed.
                    if (msg == "Static frontend build completed.")
                        staticBuildOk = true;
                }
                if (!staticBuildOk)
                {
                    // When the build never completed, the collected skip messages are shown joined
                    // by newlines, or a generic "did not complete" text if none were collected.
                    var skipShown = buildStaticMsgs.Count > 0 ? string.Join(Environment.NewLine, buildStaticMsgs) : localizer.T(LocalStringKey.Project_BuildDidNotComplete);
                    yield return new EnvironmentOperationProgressDto
                    {
                        StepName = $"{localizer.T(LocalStringKey.Stream_StepStaticSite)}: {skipShown}",
                        Status = "Failed"
                    };
                    yield break;
                }
                staticMsg = localizer.T(LocalStringKey.Project_ArtifactsCopiedSuccessfully);
            }
            // Emitted as "Running", not "Succeeded"; the only "Succeeded" step in this stream is
            // the final one.
            yield return new EnvironmentOperationProgressDto
            {
                StepName = $"{localizer.T(LocalStringKey.Stream_StepStaticSite)}: {staticMsg}",
                Status = "Running"
            };
        }

        // 3) AppServer deploy
        if (request.DeployToAzureAppServer && request.InitiateAzureAppServiceDeploy)
        {
            // As with the static site, the environment must already record an app service name, or
            // the stream stops here.
            if (string.IsNullOrWhiteSpace(envInfo.AzureAppServiceName))
            {
                yield return new EnvironmentOperationProgressDto
                {
                    StepName = localizer.T(LocalStringKey.Stream_StepApplicationServer),
                    Status = "Failed"
                };
                yield break;
            }

			var project = await GetProjectByIdAsync(request.ProjectId);
            yield return new EnvironmentOperationProgressDto
            {
                StepName = $"{localizer.T(LocalStringKey.Stream_StepApplicationServer)}: Deploying App Server...",
                Status = "Running"
            };

            bool serverOk = false;
                // DeployOnceAsync is invoked again here, separately from the static-site branch;
                // its steps are relayed, and the first "Failed" one ends the stream.
                await foreach (var msg in DeployOnceAsync(request))
            {
                yield return msg;
                if (msg.Status == "Failed")
                {
                    serverOk = false;
                    break;
                }
                serverOk = true;
            }

            // serverOk is false if the deploy stream yielded nothing or ended on a failure; in
            // both cases no further step runs.
            if (!serverOk)
            {
                yield break;
            }
        }

        // 5) Optional desktop macOS startup script
        if (request.CreateDesktopStartupScript)
        {
            yield return new EnvironmentOperationProgressDto
            {
                StepName = localizer.T(LocalStringKey.Stream_StepDesktopStartupScript),
                Status = "Running"
            };

            await foreach (var msg in CreateDesktopStartupScriptAsync(request.ProjectId, request.EnvironmentName))
            {
                yield return msg;
                if (msg.Status == "Failed")
                    yield break;
            }
        }

        // All done
        yield return new EnvironmentOperationProgressDto
        {
            StepName = localizer.T(LocalStringKey.Stream_StepDone),
            Status = "Succeeded"
        };
    }

    /// <summary>
    /// Finds where the local desktop build output for an environment is. It prefers
    /// R/react-app/release/&lt;safe env name&gt;, then the release root, and returns a null output
    /// path when the release folder does not exist at all.
    /// </summary>
    [RequireAuthenticatedAttribute]
    public async Task<GetEnvironmentDeployOutputResponseDto> GetEnvironmentDeployOutputAsync(GetEnvironmentDeployOutputRequestDto request) {
        var project = await GetProjectByIdAsync(request.ProjectId);
        var projectRoot = ProjectPathHelper.GetProjectRoot(project.Name);
        var releaseRoot = Path.Combine(projectRoot, "react-app", "release");
        if (!Directory.Exists(releaseRoot))
            return new GetEnvironmentDeployOutputResponseDto { LocalArtifactOutputPath = null };
        // Same 40-character normalization as the desktop overrides folder, so the two paths match
        // for a given environment name.
        var safeEnvName = NameNormalizer.ToSafeName(request.EnvironmentName, 40);
        var envReleasePath = Path.Combine(releaseRoot, safeEnvName);
        if (!Directory.Exists(envReleasePath))
            envReleasePath = releaseRoot;
        string? primaryArtifactPath = null;
        try
        {
            // Picks the newest installer by last write time in the top folder only: *.exe on
            // Windows, *.dmg or *.zip on macOS. On other systems the primary artifact stays null.
            if (OperatingSystem.IsWindows())
            {
                primaryArtifactPath = Directory.EnumerateFiles(envReleasePath, "*.exe", SearchOption.TopDirectoryOnly)
                    .Select(p => new FileInfo(p))
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .FirstOrDefault()?.FullName;
            }
            else if (OperatingSystem.IsMacOS())
            {
                primaryArtifactPath = Directory.EnumerateFiles(envReleasePath, "*.dmg", SearchOption.TopDirectoryOnly)
                    .Concat(Directory.EnumerateFiles(envReleasePath, "*.zip", SearchOption.TopDirectoryOnly))
                    .Select(p => new FileInfo(p))
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .FirstOrDefault()?.FullName;
            }
        }
        catch
        {
            // Ignore discovery errors and fall back to unpacked directory.
        }

        // The unpacked Windows folder takes priority as the output path when it exists; the
        // primary artifact found above is returned in either case.
        var winUnpacked = Path.Combine(envReleasePath, "win-unpacked");
        if (Directory.Exists(winUnpacked))
            return new GetEnvironmentDeployOutputResponseDto
            {
                LocalArtifactOutputPath = winUnpacked,
                LocalPrimaryArtifactPath = primaryArtifactPath,
                PrimaryArtifactFileName = primaryArtifactPath == null ? null : Path.GetFileName(primaryArtifactPath)
            };

        return new GetEnvironmentDeployOutputResponseDto
        {
            LocalArtifactOutputPath = envReleasePath,
            LocalPrimaryArtifactPath = primaryArtifactPath,
            PrimaryArtifactFileName = primaryArtifactPath == null ? null : Path.GetFileName(primaryArtifactPath)
        };
    }

    /// <summary>
    /// Combines the local project record with cloud provisioning info, system context and planning
    /// data into one overview. As a side effect it clones the repo when the project folder is
    /// missing.
    /// </summary>
    [RequireAuthenticatedAttribute]
    public async Task<ProjectOverviewDto> GetProjectOverviewByIdAsync(ProjectIdDto dto)
    {
        var t = await _localizerFactory.CreateAsync();

        // 1) Fetch local project to get its name
        var project = await GetProjectByIdAsync(dto.ProjectId);
        // Project and provisioning info are required and throw localized errors when missing.
        // System context and cloud overview may be null and fall back to defaults.
        if (project == null)
            throw new Exception(t.T(LocalStringKey.Common_ProjectNotFound));

        // 2) Fetch project provisioning info (Gitea info)
        var provInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectProvisioningInfoDto>(
            "ProjectManager",
            "GetProjectProvisioningInfoAsync",
            new ProjectIdDto
            {
                ProjectId = dto.ProjectId
            });

        if (provInfo == null)
            throw new Exception(t.T(LocalStringKey.Common_ProjectProvisioningInfoNotFound));

        // 2b) Fetch user info (for local clone fallback credentials)
        var userInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserInfoDto>(
            "UserManager",
            "GetUserInfoAsync",
            new GetUserInfoRequestDto()
        );

        // 3) Fetch system context from the cloud DB
        var systemCtx = await _cloudServiceAccessor.InvokeCloudMethodAsync<SystemContext>(
            "SystemContextManager",
            "GetSystemContext",
            new GetSystemContextRequestDto { ProjectId = project.Id }
        );
        // A missing context yields an empty overview and a workflow count of 0 rather than an
        // error.
        string overview = systemCtx?.Overview ?? string.Empty;
        int workflowCount = systemCtx?.Workflows?.Count ?? 0;

        // 3b) Fetch initial-planning data (flavor behaviour, completion flag, planning thread)
        //     from the cloud project table.
        var cloudOverview = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectOverviewDto>(
            "ProjectManager",
            "GetProjectOverviewByIdAsync",
            new ProjectIdDto { ProjectId = project.Id }
        );
        // Planning completion defaults to false and the thread id to null when the cloud overview
        // is unavailable.
        var initialPlanningCompleteFromCloud = cloudOverview?.InitialPlanningComplete ?? false;
        var initialPlanningThreadIdFromCloud = cloudOverview?.InitialPlanningThreadId;

        // 4) Build combined DTO
        var projectOverview = new ProjectOverviewDto
        {
            Id = project.Id,
            WorkspaceId = provInfo.WorkspaceId,

            UserFriendlyName = project.UserFriendlyName ?? project.Name,
            Name = project.Name,
            Description = project.Description,

            Flavor = cloudOverview?.Flavor ?? project.Flavor,
            Overview = overview,
            WorkflowCount = workflowCount,
            InitialPlanningComplete = initialPlanningCompleteFromCloud,
            InitialPlanningThreadId = initialPlanningThreadIdFromCloud
        };

        // 5) Local clone: if project root doesn't exist, clone it before returning
        var projectRoot = ProjectPathHelper.GetProjectRoot(project.Name);
        // The clone runs inside WithValidGitPassword, which supplies the password to the callback.
        // UserId! throws if no user id is set in the context.
        if (!Directory.Exists(projectRoot))
        {
            await _sourceControlEngine.WithValidGitPassword(_userContextService.UserId!.Value, async giteaPassword =>
            {
                // The host has any trailing slash trimmed, so a host ending in "/" still gives
                // "{host}/{org}/{repo}.git" with a single separator.
                var repoRemoteUrl = $"{_appConfiguration.GiteaHostUrl.TrimEnd('/')}/{provInfo.GiteaOrgName}/{provInfo.GiteaRepoName}.git";
                _localGitAccessor.CloneRepository(repoRemoteUrl, projectRoot, userInfo.GiteaUserName, giteaPassword);
                return true;
            });
        }

        // 6) Done
        return projectOverview;
    }

    /// <summary>
    /// Moves the local repo as close to the latest main as it can for a local run. It returns the
    /// branch and commit it ended on, the commit before syncing when that differs, and a
    /// GitSyncIssue text when a merge fails.
    /// </summary>
    [RequireAuthenticatedAttribute]
	public async Task<PrepareLatestMainForLocalRunResponseDto> PrepareLatestMainForLocalRun(ProjectIdDto dto)
	{
		var project = await GetProjectByIdAsync(dto.ProjectId);

		// remoteBranch is passed to ResolveRemoteBranchHead, main is compared with branch names,
		// and localCommitBranch is the branch that receives the merge when main cannot be checked
		// out.
		const string remoteBranch = "origin/main";
		const string main = "main";
		const string localCommitBranch = "localcommit";

		// 1) Get the current local commit
		var gitCommitDetails = _localGitAccessor.ExecuteProjectGitCommitDetails(project.Name);
		if (gitCommitDetails == null)
		{
			Debug.WriteLine($"[PrepareLatestMainForLocalRun] Could not get current commit for '{project.Name}'");
			throw new Exception("Could not get current commit");
		}

		Debug.WriteLine($"[PrepareLatestMainForLocalRun] Original local commit: {gitCommitDetails.CommitId}, branch: {gitCommitDetails.BranchName}");

		// 2) No commit yet (e.g. right after initial creation): use current branch code as near-latest, no sync
		if (gitCommitDetails.IsNoCommitYet)
		{
			return new PrepareLatestMainForLocalRunResponseDto
			{
				BranchWeDevelopedNearLatestAndLocallyOn = gitCommitDetails.BranchName ?? main,
				IsOnMainBranch = gitCommitDetails.BranchName == main,
				CommitIdAfterCheckoutAndPull = gitCommitDetails.CommitId,
				PreviousLocalCommitId = gitCommitDetails.CommitId,
				GitSyncIssue = null,
			};
		}

		// 3) Try checkout main, pull (the newer PrepareLatestMainForLocalRunAsync checks main out at the remote's head)
		string? gitSyncIssue = null;
		var hasRemoteMain = _localGitAccessor.HasRemoteBranch(project.Name, "main");
		// The && short-circuits, so with no remote main the checkout helper is not called at all
		// and the success flag is false.
		var checkoutMainSuccess = hasRemoteMain && (await PrepareLatestMainForLocalRunAsync(dto)).Success;
		Debug.WriteLine($"[PrepareLatestMainForLocalRun] Checkout main success: {checkoutMainSuccess}");
		if (checkoutMainSuccess)
		{
			// Re-read only after a successful checkout; otherwise the details from before are kept
			// for the branch test below.
			gitCommitDetails = _localGitAccessor.ExecuteProjectGitCommitDetails(project.Name);
		}

		// 4) If we're already on remote main; no need for merged-commit logic
		if (gitCommitDetails != null && gitCommitDetails.BranchName == main)
		{
			return new PrepareLatestMainForLocalRunResponseDto
			{
				BranchWeDevelopedNearLatestAndLocallyOn = main,
				IsOnMainBranch = true,
				CommitIdAfterCheckoutAndPull = gitCommitDetails.CommitId,
				PreviousLocalCommitId = null,
				GitSyncIssue = gitSyncIssue,
			};
		}

		// 5) Otherwise do merge-based approach
		var currentLocalCommit = _localGitAccessor.ExecuteProjectGitCommitDetails(project.Name);
		if (currentLocalCommit == null)
		{
			Debug.WriteLine("[PrepareLatestMainForLocalRun] Could not get current local commit after checkout/pull");
			throw new Exception("Could not get current local commit");
		}

		// Without a remote main there is nothing to merge, so the current branch and commit are
		// returned unchanged.
		if (!hasRemoteMain)
		{
			return new PrepareLatestMainForLocalRunResponseDto
			{
				BranchWeDevelopedNearLatestAndLocallyOn = currentLocalCommit.BranchName,
				IsOnMainBranch = false,
				CommitIdAfterCheckoutAndPull = currentLocalCommit.CommitId,
				PreviousLocalCommitId = null,
				GitSyncIssue = gitSyncIssue,
			};
		}

		var remoteMainSha = _localGitAccessor.ResolveRemoteBranchHead(project.Name, remoteBranch);
		Debug.WriteLine($"[PrepareLatestMainForLocalRun] Remote main sha: {remoteMainSha}");

		// The merge target is the fixed local commit branch, whatever branch was checked out
		// before.
		_localGitAccessor.Checkout(project.Name, localCommitBranch);
		Debug.WriteLine($"[PrepareLatestMainForLocalRun] Checkout {localCommitBranch} completed");

		// A failed merge is recorded in GitSyncIssue instead of thrown, so the caller still gets a
		// usable commit and can warn that the code may be out of date.
		var mergeSuccess = _localGitAccessor.Merge(project.Name, remoteMainSha);
		if (!mergeSuccess)
		{
			Debug.WriteLine("[PrepareLatestMainForLocalRun] Merge failed");
			gitSyncIssue = $"Git merge failed when trying to merge {remoteMainSha} into local {localCommitBranch}; local code may be out of date on local branch '{localCommitBranch}'.";
		}

		var finalCommit = _localGitAccessor.ExecuteProjectGitCommitDetails(project.Name);
		Debug.WriteLine($"[PrepareLatestMainForLocalRun] Final commit after checkout & merge: {finalCommit?.CommitId}, branch: {finalCommit?.BranchName}");

		// The repo must still be readable after checkout and merge; otherwise the call throws
		// rather than returning a partial result.
		if (finalCommit == null)
		{
			Debug.WriteLine("[PrepareLatestMainForLocalRun] Could not get final commit after checkout/merge");
			throw new Exception("Could not get final commit after checkout/merge");
		}

		// Example: a user on a feature branch at commit A merges remote main into the local commit
		// branch and ends at commit B, giving branch "localcommit", IsOnMainBranch false, commit
		// B, previous commit A.
		return new PrepareLatestMainForLocalRunResponseDto
		{
			BranchWeDevelopedNearLatestAndLocallyOn = finalCommit.BranchName,
			IsOnMainBranch = finalCommit.BranchName == main,
			CommitIdAfterCheckoutAndPull = finalCommit.CommitId,
			PreviousLocalCommitId = currentLocalCommit.CommitId,
			GitSyncIssue = gitSyncIssue,
		};
	}

    /// <summary>
    /// Creates a project end to end: checks the name, creates the remote Gitea repo, clones it,
    /// copies the starter kit, sets app metadata, pushes an initial commit, and only then creates
    /// the cloud project row. Most failures are returned as Success false with a localized message
    /// instead of thrown.
    /// </summary>
    [RequireAuthenticatedAttribute]
	public async Task<CreateProjectResponseDto> CreateLocalProject(CreateLocalProjectRequestDto dto)
	{
        var t = await _localizerFactory.CreateAsync();

        // A blank or whitespace name is rejected before any remote or disk work.
        if (string.IsNullOrWhiteSpace(dto.ProjectName))
            return new CreateProjectResponseDto { Success = false, ErrorMessage = t.T(LocalStringKey.Common_ProjectNameRequired) };

        var workspace = await GetWorkspaceByIdAsync(dto.WorkspaceId);
        // The safe name, capped at 50 characters, is used as the repo slug, the local folder name,
        // and the package and manifest names below.
        var safeProjectName = NameNormalizer.ToSafeName(dto.ProjectName, 50);
        // Use safe name directly as repo slug (e.g. "First_VoteForName_Radiant" -> repo name).
        var repoSlug = safeProjectName;
        var projectRoot = ProjectPathHelper.GetProjectRoot(repoSlug);
        // An existing local folder for this slug stops creation, so an existing checkout is never
        // overwritten.
        if (Directory.Exists(projectRoot))
            return new CreateProjectResponseDto { Success = false, ErrorMessage = string.Format(t.T(LocalStringKey.Project_LocalProjectAlreadyExists), dto.ProjectName) };

        // 1) Load user record from the cloud to get GiteaUsername
        var user = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserDto>(
            "UserManager", "GetUserByIdAsync",
            new UserIdDto { UserId = _userContextService.UserId.ToString() });
        // A Gitea user name is needed to clone and push, so its absence is checked before the
        // remote repo is created.
        if (string.IsNullOrWhiteSpace(user.GiteaUsername))
            return new CreateProjectResponseDto { Success = false, ErrorMessage = t.T(LocalStringKey.Project_GiteaUsernameNotConfigured) };

        RepositoryDto giteaRepo;
        try
        {
            giteaRepo = await _sourceControlEngine.CreateRemoteRepoAsync(new CreateRepoRequestDto
            {
                Owner = workspace.GiteaOrgName,
                RepoName = repoSlug,
                UserId = _userContextService.UserId!.Value,
                Description = dto.ProjectDescription ?? string.Empty
            });
        }
        catch (Exception ex)
        {
            // Errors are classified by message text. Containing "already exists", "409" or
            // "Conflict" gives the already-exists message; otherwise "Gitea repo creation failed"
            // or "500" gives the try-later message; anything else gives the generic retry message.
            // A message holding both "409" and "500" is reported as already existing because that
            // test runs first.
            var message = ex.Message ?? "";
            if (message.Contains("already exists", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("409", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("Conflict", StringComparison.OrdinalIgnoreCase))
            {
                return new CreateProjectResponseDto
                {
                    Success = false,
                    ErrorMessage = string.Format(t.T(LocalStringKey.Project_ProjectOrRepoAlreadyExistsInWorkspace), dto.ProjectName)
                };
            }
            if (message.Contains("Gitea repo creation failed", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("500", StringComparison.OrdinalIgnoreCase))
            {
                return new CreateProjectResponseDto
                {
                    Success = false,
                    ErrorMessage = t.T(LocalStringKey.Project_RepoCreationFailedTryAgainLater)
                };
            }
            return new CreateProjectResponseDto
            {
                Success = false,
                ErrorMessage = t.T(LocalStringKey.Project_RepoCreationFailedTryAgain)
            };
        }

        // Built from the repo name Gitea returned, not from the requested slug.
        var remoteUrl = $"{_appConfiguration.GiteaHostUrl.TrimEnd('/')}/{workspace.GiteaOrgName}/{giteaRepo.Name}.git";
        await _sourceControlEngine.WithValidGitPassword(_userContextService.UserId!.Value, async pw =>
        {
            _localGitAccessor.CloneRepository(remoteUrl, projectRoot, user.GiteaUsername, pw);
            return true;
        });

        // The desktop starter kit is used only for desktop projects; otherwise the standard kit is
        // copied into the freshly cloned folder.
        var starterKitPath = dto.CreateDesktopElectronProject ? _appConfiguration.DesktopStarterKitPath : _appConfiguration.StarterKitPath;
        _sourceControlEngine.CopyStarterKitToRepo(projectRoot, starterKitPath);

        // Set default app name metadata in react-app/package.json and react-app/public/site.webmanifest.
        try
        {
            // Sets name, description and author in package.json, and productName only for desktop
            // projects. A file that is missing, unparsable or not a JSON object is left untouched,
            // and any error is ignored.
            var packageJsonPath = Path.Combine(projectRoot, "react-app", "package.json");
            if (File.Exists(packageJsonPath))
            {
                var packageJsonText = await File.ReadAllTextAsync(packageJsonPath);
                if (JsonNode.Parse(packageJsonText) is JsonObject packageJsonObj)
                {
                    packageJsonObj["name"] = safeProjectName;
                    if (dto.CreateDesktopElectronProject)
                        packageJsonObj["productName"] = safeProjectName;
                    packageJsonObj["description"] = dto.ProjectDescription ?? string.Empty;

                    // An existing author object is kept and its name, email and url are
                    // overwritten; a missing or non-object author is replaced by a new object.
                    if (packageJsonObj["author"] is not JsonObject authorObj)
                        authorObj = [];
                    
                    authorObj["name"] = user.Name ?? string.Empty;
                    authorObj["email"] = user.Email ?? string.Empty;
                    authorObj["url"] = "https://www.studio.example";
                    packageJsonObj["author"] = authorObj;

                    // The rewritten file is indented; key order and unrelated keys are kept from
                    // the parsed object.
                    await File.WriteAllTextAsync(packageJsonPath, packageJsonObj.ToJsonString(new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true }));
                }
            }
        }
        catch
        {
            // Non-fatal metadata default failure.
        }

        try
        {
            var webManifestPath = Path.Combine(projectRoot, "react-app", "public", "site.webmanifest");
            if (File.Exists(webManifestPath))
            {
                var webManifestText = await File.ReadAllTextAsync(webManifestPath);
                if (JsonNode.Parse(webManifestText) is JsonObject webManifestObj)
                {
                    webManifestObj["name"] = safeProjectName;
                    webManifestObj["short_name"] = safeProjectName;
                    // A null project description is written as a JSON null here, while
                    // package.json gets an empty string for the same case.
                    webManifestObj["description"] = dto.ProjectDescription;
                    await File.WriteAllTextAsync(webManifestPath, webManifestObj.ToJsonString(new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true }));
                }
            }
        }
        catch
        {
            // Non-fatal metadata default failure.
        }

        // 4) Stage, commit and push starter kit for this new project so remote has content
        try
        {
            // The initial commit includes the starter kit and the metadata edits above and is
            // pushed to main. Any failure here returns an error with the exception text; the
            // remote repo and local clone created earlier are not removed.
            var giteaPassword = await _sourceControlEngine.GetUserGitPassword(user.Id);
            _localGitAccessor.StageAll(projectRoot);
            var commitSha = _localGitAccessor.Commit(projectRoot, "Initial StarterKit commit", "rIDE", "ride@studio.example");
            _localGitAccessor.Push(projectRoot, "main", user.GiteaUsername, giteaPassword);
        }
        catch (Exception ex)
        {
            return new CreateProjectResponseDto { Success = false, ErrorMessage = string.Format(t.T(LocalStringKey.Project_PushInitialCommitFailed), ex.Message) };
        }

        // 5) Create cloud Project row with Gitea info
        var cloudProj = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectDto>(
            "ProjectManager", "CreateNewProject",
            new CreateProjectRequestDto
            {
                WorkspaceId = dto.WorkspaceId,
                Name = repoSlug,
				UserFriendlyName = dto.ProjectName,
                Description = dto.ProjectDescription ?? string.Empty,
                RepoName = giteaRepo.Name,               
                GiteaRepoOwner = workspace.GiteaOrgName,
                IsDesktopElectronProject = dto.CreateDesktopElectronProject
            });

        return new CreateProjectResponseDto { Success = true, Project = cloudProj };
	}

    /// <summary>
    /// Flattens one environment of a local project into a FullEnvironmentInfoDto. It throws
    /// localized errors when the project or the environment is missing, and DeployEnvironmentAsync
    /// relies on that to reject unknown environments.
    /// </summary>
    [RequireAuthenticatedAttribute]
    public async Task<FullEnvironmentInfoDto> GetFullEnvironmentConfigAsync(GetEnvironmentConfigRequestDto dto)
    {
        var t = await _localizerFactory.CreateAsync();

        var projLocal = await GetProjectByIdAsync(dto.ProjectId);
        if (projLocal == null)
            throw new Exception(t.T(LocalStringKey.Common_ProjectNotFound));

        // 2) Find environment by name
        var targetEnv = projLocal.Environments.FirstOrDefault(e => e.Name == dto.EnvironmentName);
        if (targetEnv == null)
            throw new Exception(string.Format(t.T(LocalStringKey.Project_EnvironmentNotFound), dto.EnvironmentName));

        // 3) Build the FullEnvironmentInfoDto
        var environmentInfo = new FullEnvironmentInfoDto
        {
            // Project-level props
            ProjectName = projLocal.Name,

            // Environment-level props
            EnvironmentName = targetEnv.Name,
            CommitSha = targetEnv.CommitSha,

            // Supabase
            SupabaseProjectName = targetEnv.SupabaseProjectName,
            SupabaseProjectRef = targetEnv.SupabaseProjectRef,
            SupabasePort = targetEnv.SupabasePort,
            SupabaseHost = targetEnv.SupabaseHost,

            // ASP
            AzureAppServicePlanName = targetEnv.AzureAppServicePlanName,
            AzureAppServicePlanId = targetEnv.AzureAppServicePlanId,
            AzureAppServicePlanSku = targetEnv.AzureAppServicePlanSku,

            // AppServer
            AzureAppServiceName = targetEnv.AzureAppServiceName,
            AzureAppServiceUrl = targetEnv.AzureAppServiceUrl,

            // Static Front End
            AzureStaticWebAppName = targetEnv.AzureStaticWebAppName,
            AzureStaticWebAppUrl = targetEnv.AzureStaticWebAppUrl,
            AzureStaticWebAppSku = targetEnv.AzureStaticWebAppSku,

            IssueMessage = targetEnv.IssueMessage,

			// Config values
			ConfigValues = targetEnv.ConfigValues?.Select(c => new ConfigValueDto(
				   c.Name,
				   c.Type,
				   c.Value,
				   c.IsSecret,
				   c.SecretId,
				   c.Description)
			   ).ToList() ?? []
        };
        return environmentInfo;
    }

    /// <summary>
    /// Changes the pricing tier of an environment's static web app ("static") or app service plan
    /// ("appserver") in Azure, then saves the tier Azure reports into the cloud project record.
    /// </summary>
    [RequireAuthenticatedAttribute]
    public async Task<OperationResultDto> UpdateEnvironmentResourceSkuAsync(UpdateEnvironmentResourceSkuRequestDto dto)
    {
        var t = await _localizerFactory.CreateAsync();

        var project = await GetProjectByIdAsync(dto.ProjectId) ?? throw new Exception(t.T(LocalStringKey.Common_ProjectNotFound));
        var env = project.Environments.FirstOrDefault(e => e.Name == dto.EnvironmentName)
            ?? throw new Exception(string.Format(t.T(LocalStringKey.Project_EnvironmentNotFound), dto.EnvironmentName));

        // Any other resource key throws before Azure is contacted; the current tier is the
        // starting point for the policy check.
        var from = dto.ResourceKey switch
        {
            "static" => env.AzureStaticWebAppSku,
            "appserver" => env.AzureAppServicePlanSku,
            _ => throw new Exception(t.T(LocalStringKey.Project_UnknownResourceKey))
        };

        // AzureSkuPolicy decides which from/to tier pairs are allowed; a disallowed pair throws
        // with the key and both tiers in the message.
        if (!AzureSkuPolicy.CanTransition(dto.ResourceKey, from, dto.Sku))
            throw new Exception(string.Format(t.T(LocalStringKey.Project_UnsupportedSkuTransition), dto.ResourceKey, from, dto.Sku));

        var provInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectProvisioningInfoDto>(
            "ProjectManager",
            "GetProjectProvisioningInfoAsync",
            new ProjectIdDto { ProjectId = project.Id });

        if (provInfo == null)
            throw new Exception(t.T(LocalStringKey.Common_ProjectProvisioningInfoNotFound));

        if (dto.ResourceKey == "static")
        {
            await _azureSdkAccessor.UpdateStaticWebAppSkuAsync(
                provInfo.AzureSubscriptionId,
                project.AzureResourceGroupName,
                env.AzureStaticWebAppName,
                dto.Sku,
                provInfo.AzureTenantId);

            var swa = await _azureSdkAccessor.GetStaticWebAppInfoAsync(
                provInfo.AzureSubscriptionId,
                project.AzureResourceGroupName,
                env.AzureStaticWebAppName,
                provInfo.AzureTenantId);
            // The tier is read back from Azure; if Azure returns a blank tier, the requested one
            // is stored instead.
            env.AzureStaticWebAppSku = string.IsNullOrWhiteSpace(swa.Sku) ? dto.Sku : swa.Sku;
        }
        else
        {
            await _azureSdkAccessor.UpdateAppServicePlanSkuAsync(
                provInfo.AzureSubscriptionId,
                project.AzureResourceGroupName,
                env.AzureAppServicePlanName,
                dto.Sku,
                provInfo.AzureTenantId);

            // Plan tier changes are made on the plan name but read back through the app service
            // name, so the environment needs both names set.
            var asp = await _azureSdkAccessor.GetAppServiceInfoAsync(
                provInfo.AzureSubscriptionId,
                project.AzureResourceGroupName,
                env.AzureAppServiceName,
                null,
                provInfo.AzureTenantId);
            env.AzureAppServicePlanSku = string.IsNullOrWhiteSpace(asp.AppServicePlanSku) ? dto.Sku : asp.AppServicePlanSku;
        }

        // The whole project, including the changed environment, is sent back to the cloud; the
        // returned result is not checked before reporting success.
        await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
            "ProjectManager",
            "UpdateProjectInfo",
            project);

        return new OperationResultDto
        {
            Success = true,
            Message = t.T(LocalStringKey.Project_TierUpdatedInAzure)
        };
    }

    /// <summary>
    /// Streams the creation of an environment's resources in order: optional Supabase project with
    /// its keys saved as config values, then Azure app service plan, app server and static web app,
    /// each skipped when an existing resource name is supplied.
    /// </summary>
    [RequireAuthenticatedAttribute]
    public async IAsyncEnumerable<EnvironmentOperationProgressDto> CreateEnvironmentAsync(CreateEnvironmentRequestDto request)
    {
        var localizer = await _localizerFactory.CreateAsync();

        // 1) Retrieve the local project by Id
        var projLocal = await GetProjectByIdAsync(request.ProjectId);
        if (projLocal == null)
        {
            yield return new EnvironmentOperationProgressDto
            {
                StepName = localizer.T(LocalStringKey.Stream_StepFetchProject),
                Status = "Failed",
            };
            yield break;
        }

        // 1a) Create Supabase project if requested
        if (request.DeploySupabase)
        {
            yield return new EnvironmentOperationProgressDto
            {
                StepName = localizer.T(LocalStringKey.Stream_StepSupabaseDb),
                Status = "Running",
            };

            // The Supabase engine runs to completion before its collected steps are replayed, so
            // the client sees those steps only once creation has finished.
            var supabaseProc = _supabaseEngine.CreateSupabaseProject(projLocal.Name, request.EnvironmentName);
            foreach (var step in supabaseProc.EnvironmentOperationProgressDtos)
                yield return step;

            if (!supabaseProc.Success || supabaseProc.Result == null)
            {
                // The failure text prefers the most recent CreateSupabaseProject issue by date,
                // and otherwise joins the descriptions of the failed steps with ". ".
                var issues = IssueCentral.GetAll();
                var supabaseIssue = issues.Where(i => i.Code == SupabaseEngine.CreateSupabaseProjectIssueCode).OrderByDescending(i => i.date).FirstOrDefault();
                var failureMessage = supabaseIssue?.Message ?? string.Join(". ", supabaseProc.EnvironmentOperationProgressDtos.Where(s => s.Status == "Failed" && !string.IsNullOrWhiteSpace(s.Description)).Select(s => s.Description)) ?? localizer.T(LocalStringKey.Stream_StepSupabaseFailed);
                yield return new EnvironmentOperationProgressDto
                {
                    StepName = localizer.T(LocalStringKey.Stream_StepSupabaseFailed),
                    Status = "Failed",
                    Description = failureMessage
                };
                yield break;
            }

            // Pull out the Supabase project details from the results:
            var supabaseProject = supabaseProc.Result.Project;
            var supabaseApiKeys = supabaseProc.Result.ApiKeys;
            var databasePassword = supabaseProc.Result.DatabasePassword;

            // Without a project ref, none of the keys can be tied to a project, so creation is
            // reported as failed even though Supabase returned a project.
            var supabaseProjectRef = supabaseProject.Ref;
            if (string.IsNullOrWhiteSpace(supabaseProjectRef))
            {
                yield return new EnvironmentOperationProgressDto
                {
                    StepName = localizer.T(LocalStringKey.Stream_StepSupabaseCreatedNoRef),
                    Status = "Running",
                };
                yield return new EnvironmentOperationProgressDto
                {
                    StepName = localizer.T(LocalStringKey.Stream_StepSupabaseFailed),
                    Status = "Failed",
                    Description = localizer.T(LocalStringKey.Project_SupabaseCreatedNoReference)
                };
                yield break;
            }

            // Now store in environment.ConfigValues
            foreach (var env in projLocal.Environments)
            {
                if (env.Name == request.EnvironmentName)
                {
                    var hasEnvVarForSupabaseServiceKey = env.ConfigValues.Any(x => x.Name == "SupabaseServiceKey");

                    // The four placeholder entries are added only when SupabaseServiceKey is
                    // absent, so running this again does not duplicate them; their values are
                    // filled by the saves below.
                    if (!hasEnvVarForSupabaseServiceKey)
                    {
                        env.ConfigValues.AddRange(
                        [
                            new() { Name = WellKnownConfigValue.SupabaseDatabasePassword.ToString(), IsSetup = true, IsSecret = true, Value = ""},
                            new() { Name = WellKnownConfigValue.SupabaseRef.ToString(), IsSetup = true, IsSecret = false, Value = "" },
                            new() { Name = WellKnownConfigValue.SupabaseServiceKey.ToString(), IsSetup = true, IsSecret = false, Value = "" },
                            new() { Name = WellKnownConfigValue.SupabaseAnonKey.ToString(), IsSetup = true, IsSecret = false, Value = "" }
                        ]);
                    }

                    // Fill all short service-role keys from the result (exactly one by construction)
                    var serviceRoleKeys = supabaseApiKeys
                        .Where(k => string.Equals(k.Type, "secret", StringComparison.OrdinalIgnoreCase)
                                 && string.Equals(k.Role, "service_role", StringComparison.OrdinalIgnoreCase)
                                 && !string.IsNullOrWhiteSpace(k.ApiKey)
                                 && k.ApiKey.Length <= 100
                                 && k.ApiKey.StartsWith("sb_secret_", StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    if (serviceRoleKeys.Count != 1)
                    {
                        yield return new EnvironmentOperationProgressDto
                        {
                            StepName = localizer.T(LocalStringKey.Stream_StepSupabaseCreatedKeys),
                            Status = "Running",
                        };
                        yield return new EnvironmentOperationProgressDto
                        {
                            StepName = localizer.T(LocalStringKey.Stream_StepSupabaseCreated),
                            Status = "Failed",
                            Description = localizer.T(LocalStringKey.Project_SupabaseCreatedButCannotExtractKeys)
                        };
                        yield break;
                    }

                    var serviceRoleKey = serviceRoleKeys[0].ApiKey;
                    // The anon key is the first "publishable" key named "default"; the name test
                    // is case-sensitive while the type test is not.
                    var supabaseProjectAnonPublicKey = supabaseApiKeys
                        .FirstOrDefault(k => string.Equals(k.Type, "publishable", StringComparison.OrdinalIgnoreCase) && k.Name == "default")?.ApiKey;

                    if (string.IsNullOrWhiteSpace(supabaseProjectAnonPublicKey))
                    {
                        yield return new EnvironmentOperationProgressDto
                        {
                            StepName = localizer.T(LocalStringKey.Stream_StepSupabaseCreatedKeys),
                            Status = "Running",
                        };
                        yield return new EnvironmentOperationProgressDto
                        {
                            StepName = localizer.T(LocalStringKey.Stream_StepSupabaseCreated),
                            Status = "Failed",
                            Description = localizer.T(LocalStringKey.Project_SupabaseCreatedNoAnonKey)
                        };
                        yield break;
                    }

                    yield return new EnvironmentOperationProgressDto
                    {
                        StepName = localizer.T(LocalStringKey.Stream_StepSupabaseCreatedKeys),
                        Status = "Running",
                    };

                    // Update config values securely
                    await _configEngine.SaveOrUpdateConfigValue(request.ProjectId, env.Name, WellKnownConfigValue.SupabaseDatabasePassword.ToString(), databasePassword, isSecret: true, isSetup: true);
                    await _configEngine.SaveOrUpdateConfigValue(request.ProjectId, env.Name, WellKnownConfigValue.SupabaseRef.ToString(), supabaseProjectRef, isSecret: true, isSetup: true);
                    await _configEngine.SaveOrUpdateConfigValue(request.ProjectId, env.Name, WellKnownConfigValue.SupabaseServiceKey.ToString(), serviceRoleKey, isSecret: true, isSetup: true);
                    await _configEngine.SaveOrUpdateConfigValue(request.ProjectId, env.Name, WellKnownConfigValue.SupabaseAnonKey.ToString(), supabaseProjectAnonPublicKey, isSecret: true, isSetup: true);
                    await _configEngine.SaveOrUpdateConfigValue(request.ProjectId, env.Name, WellKnownConfigValue.SupabaseUrl.ToString(), supabaseProject.Db.V4.ConnectionString, isSecret: true, isSetup: true);
                }
            }

            yield return new EnvironmentOperationProgressDto
            {
                StepName = localizer.T(LocalStringKey.Stream_StepSupabaseCreated),
                Status = "Succeeded",
                Description = localizer.T(LocalStringKey.Project_SupabaseSavedConfigValues)
            };
        }

        // Fetched again after the Supabase writes, so the Azure steps work on the current project
        // record.
        var project = await GetProjectByIdAsync(request.ProjectId);
                if (project == null)
                {
                    yield return new EnvironmentOperationProgressDto
                    {
                        StepName = localizer.T(LocalStringKey.Stream_StepFetchProject),
                        Status = "Failed"
                    };
                    yield break;
                }

        // 2) Provision resources via the AzureResourceEngine
        // -------------------------------------------------------------------------
        // Flags in request:
        // 1) DeployToAzureServicePlan  -> Azure App Service Plan
        // 2) DeployToAzureAppServer    -> Azure App Server
        // 3) DeployToAzureStaticWebApp -> Azure Static Web App

        // Create an Azure App Service Plan if requested and none exists yet
        if (request.DeployToAzureServicePlan && !request.SkipAzureIfServicePlanMissing
               && string.IsNullOrWhiteSpace(request.ExistingAzureServicePlanName))
        {
            yield return new EnvironmentOperationProgressDto
            {
                StepName = localizer.T(LocalStringKey.Stream_StepCreateAppServicePlan),
				Status = "Running"
            };

            // The engine hands back its result through the callback while yielding steps, so
            // provisionResult is set only once the loop has run.
            ProvisionResourceGroupResultDto provisionResult = null;

            foreach (var step in _azureResourceEngine.ProvisionAppServicePlan(project, request, localizer.T(LocalStringKey.Project_Environment), result => provisionResult = result))
            {
                yield return step;
            }

            // A missing result or plan id ends the stream without an extra "Failed" step; any
            // failure is reported by the engine's own steps.
            if (provisionResult == null || provisionResult.AzureServicePlanId == null)
            {
                yield break;
            }
        }

        // 3) Provision Azure App Server if requested
        if (request.DeployToAzureAppServer && string.IsNullOrWhiteSpace(request.ExistingAzureAppServiceName))
        {
            yield return new EnvironmentOperationProgressDto
            {
                StepName = localizer.T(LocalStringKey.Stream_StepCreateAppServer),
				Status = "Running"
            };

            ProvisionResourceGroupResultDto provisionResult = null;

            foreach (var step in _azureResourceEngine.ProvisionAppServer(project, request, localizer.T(LocalStringKey.Project_Environment), result => provisionResult = result))
            {
                yield return step;
            }

            if (provisionResult == null)
            {
                yield break;
            }

			yield return new EnvironmentOperationProgressDto
			{
				StepName = localizer.T(LocalStringKey.Stream_StepCreateAppServer),
				Status = "Succeeded",
			};
        }

        // 4) Provision Azure Static Web App if requested
        if (request.DeployToAzureStaticWebApp && string.IsNullOrWhiteSpace(request.ExistingAzureStaticWebAppName))
        {
            yield return new EnvironmentOperationProgressDto
            {
                StepName = localizer.T(LocalStringKey.Stream_StepCreateStaticSite),
				Status = "Running"
            };

            ProvisionResourceGroupResultDto provisionResult = null;
            foreach (var step in _azureResourceEngine.ProvisionStaticFrontend(project, request, localizer.T(LocalStringKey.Project_Environment), result => provisionResult = result))
            {
                yield return step;
            }

            if (provisionResult == null)
            {
                yield break;
            }

			yield return new EnvironmentOperationProgressDto
			{
				StepName = localizer.T(LocalStringKey.Stream_StepCreateStaticSite),
				Status = "Succeeded",
			};
        }

		// Reached only when every requested resource was created or skipped.
		yield return new EnvironmentOperationProgressDto
		{
			StepName = localizer.T(LocalStringKey.Stream_StepCreatedSuccessfully),
			Status = "Succeeded",
		};
    }

    /// <summary>
    /// Streams the teardown of an environment: Supabase migrations first, then the Supabase
    /// project, app server, static web app, resource group and the environment record, each only
    /// when its flag is set.
    /// </summary>
    [RequireAuthenticatedAttribute]
    public async IAsyncEnumerable<EnvironmentOperationProgressDto> DeleteEnvironmentAsync(DeleteEnvironmentRequestDto request)
    {
        var localizer = await _localizerFactory.CreateAsync();

        // 1) Check if a Supabase issue code indicates migrations failed, that happens when repo has now no primary sql file in repo to deploy
        var issues = IssueCentral.GetAll();
        // Migrations are applied unless a blocking migration issue for this project exists; their
        // steps are passed on, but a failure there does not stop the deletion.
        var supabaseIssue = issues.FirstOrDefault(i => i.Code == "ApplySupabaseMigrationsFailedDuringDeploy" && (string)i.SupportingData["Id"] == request.ProjectId.ToString());

        if (supabaseIssue == null)
        {
            await foreach (var supabaseStep in ApplySupabaseMigrationsAsync(new DeployEnvironmentLocalRequestDto { ProjectId = request.ProjectId, EnvironmentName = request.EnvironmentName }))
                yield return supabaseStep; // we do not care much if that fails because resources that will be deleted anyway.
        }

        // 3) Retrieve the local project by Id
        var projLocal = await GetProjectByIdAsync(request.ProjectId);
        // Project and environment must exist; each missing case emits one "Failed" step and ends
        // the stream.
        if (projLocal == null)
        {
            yield return new EnvironmentOperationProgressDto
            {
                StepName = localizer.T(LocalStringKey.Stream_StepFetchProject),
                Status = "Failed"
            };
            yield break;
        }

        var env = projLocal.Environments
            .FirstOrDefault(e => e.Name == request.EnvironmentName);
        if (env == null)
        {
            yield return new EnvironmentOperationProgressDto
            {
                StepName = localizer.T(LocalStringKey.Stream_StepFetchEnvironment),
                Status = "Failed"
            };
            yield break;
        }

        // Resource names are captured before any deletion, since the deletion steps below may
        // change the environment.
        var azureAppServicePlanName = env.AzureAppServicePlanName;
        var azureAppServiceName = env.AzureAppServiceName;
        var azureStaticWebAppName = env.AzureStaticWebAppName;

        if (request.DeleteSupabase)
        {
            // Like creation, the Supabase delete runs to completion before its steps are replayed.
            var supabaseProcess = _supabaseEngine.DeleteSupabaseProject(projLocal, env);

            foreach (var step in supabaseProcess.EnvironmentOperationProgressDtos)
            {
                yield return step;
            }

            if (!supabaseProcess.Success)
            {
                // Check if there's an issue that indicates the Supabase project is already removed
                var supabaseAlreadyRemoved = false;
                // A failure is treated as already removed when a SupabaseDeleteProjectFailed issue
                // has an ErrorMessage containing "cannot be found", "not found" or "404". For
                // example "HTTP 404" counts, and the stream goes on.
                var deleteIssue = issues.FirstOrDefault(i => i.Code == "SupabaseDeleteProjectFailed");
                if (deleteIssue != null && deleteIssue.SupportingData.ContainsKey("ErrorMessage"))
                {
                    var errorMessage = deleteIssue.SupportingData["ErrorMessage"]?.ToString();
                    if (!string.IsNullOrEmpty(errorMessage) &&
                        (errorMessage.Contains("cannot be found", StringComparison.OrdinalIgnoreCase) ||
                         errorMessage.Contains("not found", StringComparison.OrdinalIgnoreCase) ||
                         errorMessage.Contains("404", StringComparison.OrdinalIgnoreCase)))
                    {
                        Debug.WriteLine($"[DeleteEnvironmentAsync] Supabase project seems already removed (ref: {env.SupabaseProjectRef}). Skipping.");
                        yield return new EnvironmentOperationProgressDto
                        {
                            StepName = localizer.T(LocalStringKey.Stream_StepSupabaseFailed),
                            Status = "Succeeded",
                            Description = localizer.T(LocalStringKey.Stream_StepSupabaseAlreadyRemoved)
                        };
                        yield return new EnvironmentOperationProgressDto
                        {
                            StepName = localizer.T(LocalStringKey.Stream_StepRemovedSuccessfully),
                            Status = "Succeeded",
                        };

                        // Clears the ref, name, host and port so the environment no longer points
                        // at the removed Supabase project, then saves the project to the cloud.
                        env.SupabaseProjectRef = env.SupabaseProjectName = env.SupabaseHost = env.SupabasePort = string.Empty;
                        await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("ProjectManager", "UpdateProjectInfo", projLocal);
                        supabaseAlreadyRemoved = true;
                    }
                }

                // Any other Supabase failure ends the stream before Azure resources are touched.
                if (!supabaseAlreadyRemoved)
                {
                    Debug.WriteLine($"[DeleteEnvironmentAsync] Issue when removing Supabase Environment; failure: {supabaseProcess.Result}");
                    yield return new EnvironmentOperationProgressDto
                    {
                        StepName = localizer.T(LocalStringKey.Stream_StepSupabaseFailed),
                        Status = "Failed"
                    };
                    yield break;
                }
            }
        }

        // ---------------------------------------------
        // DELETE SUBRESOURCES (AppServer, StaticSite)
        // ---------------------------------------------
        // Remove the Azure App Server if requested
        if (request.DeleteAppServer)
        {
            // Deleting the app server requires its recorded name; without it the stream stops.
            if (string.IsNullOrWhiteSpace(azureAppServiceName))
            {
                yield return new EnvironmentOperationProgressDto
                {
                    StepName = localizer.T(LocalStringKey.Stream_StepAppServerFailed),
                    Status = "Failed",
                    Description = localizer.T(LocalStringKey.Project_NoAppServerNameInDeployment)
                };
                yield break;
            }

            await foreach (var opDto in _azureResourceEngine.DeleteAppServiceAsync(projLocal, env))
            {
                yield return opDto;
                // The first "Failed" step from the engine ends the stream, so later resources and
                // the record are kept.
                if (opDto.Status == "Failed") // Hard failure
                {
                    Debug.WriteLine($"[DeleteEnvironmentAsync] Issue when removing Azure App Server; failure: {opDto.Status}");
                    yield break;
                }
            }
        }

        // Remove the Azure Static Web App if requested
        if (request.DeleteStaticWebApp)
        {
            // Same rule as the app server: a recorded static web app name is required.
            if (string.IsNullOrWhiteSpace(azureStaticWebAppName))
            {
                yield return new EnvironmentOperationProgressDto
                {
                    StepName = localizer.T(LocalStringKey.Stream_StepStaticSiteFailed),
                    Status = "Failed",
                    Description = localizer.T(LocalStringKey.Project_NoStaticSiteNameInDeployment)
                };
                yield break;
            }

            await foreach (var opDto in _azureResourceEngine.DeleteStaticWebAppAsync(projLocal, env))
            {
                yield return opDto;
                if (opDto.Status == "Failed") // Hard failure
                {
                    Debug.WriteLine($"[DeleteEnvironmentAsync] Issue when removing Azure Static Web App; failure: {opDto.Status}");
                    yield break;
                }
            }
        }

        // ---------------------------------------------
        // DELETE THE RESOURCE GROUP
        // ---------------------------------------------

        // Only when an Azure App Service Plan was created
        if (request.DeleteResourceGroup && !string.IsNullOrWhiteSpace(azureAppServicePlanName))
        {
            await _environmentCleanupEngine.CleanupAzureResourceGroupIfUnusedAsync(projLocal, await ProvisioningInfoAsync(projLocal.Id));
        }

        // ---------------------------------------------
        // DELETE THE ENV FROM CLOUD DB
        // ---------------------------------------------
        if (request.DeleteEnvironment)
        {
            // Cleanup steps are relayed; only a failure whose description contains "not authorized
            // to deploy/delete" ends the stream, and other failures still reach the final
            // "Succeeded".
            await foreach (var cleanupStep in CleanupEnvironmentByNameAsync(new ProjectEnvironmentCleanupRequestDto { ProjectId = request.ProjectId, EnvironmentName = request.EnvironmentName }))
            {
                yield return cleanupStep;

                if (cleanupStep.Status == "Failed" && !string.IsNullOrWhiteSpace(cleanupStep.Description) &&
                       cleanupStep.Description.Contains("not authorized to deploy/delete", StringComparison.OrdinalIgnoreCase))
                {
                    yield break;
                }
            }
        }

        // Emitted after all requested deletions, including when earlier cleanup steps reported
        // non-authorization failures.
        yield return new EnvironmentOperationProgressDto
        {
            StepName = localizer.T(LocalStringKey.Stream_StepDone),
            Status = "Succeeded",
        };
    }
}
