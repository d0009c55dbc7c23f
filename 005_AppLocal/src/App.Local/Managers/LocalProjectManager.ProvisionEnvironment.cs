/*
 * Provisions the cloud resources behind one project environment and reports progress as an async
 * stream. It runs preflight checks on the local Supabase token, the workspace connections and
 * Azure access. It then creates an Azure resource group, a Supabase project, an App Service plan,
 * a static web app (skipped for Electron desktop projects) and a Linux web app with Supabase auth
 * URLs, and finally stores deployment secrets and environment config values. Each creation step is
 * guarded by the environment field it fills, so a rerun skips resources already recorded and
 * resumes after the last one persisted. After each resource is created, the whole project is sent
 * back through the cloud ProjectManager UpdateProjectInfo call. Failures end the stream after
 * yielding the result of progress.Abort with a localized message, and success ends with
 * progress.GetCompleted().
 */
using App.Local.Accessors;
using App.Local.Engines;
using Contracts.Domain.Logic;
using Contracts.Dto;
using Contracts.Dto.Environments;
using App.Local.Utilities.I18n;
using App.Local.Utilities;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Contracts.Domain.Enums;

namespace App.Local.Managers
{
    public partial class LocalProjectManager : App.ServiceInvoker.Interfaces.IManagerService
    {
        /// <summary>
        /// The same progress object is yielded again and again as steps are added and marked. A
        /// caller reading the stream sees the step list grow and sees flags such as
        /// SupabaseTokenExpired or AzureReauthRequired set before the final Abort or GetCompleted
        /// item.
        /// </summary>
        public async IAsyncEnumerable<EnvironmentOperationProgressDto> ProvisionEnvironmentAsync(
            ProvisionEnvironmentRequestDto request
        )
        {
            // Created once and reused for every step name and error message below, all of which go
            // through localizer.T.
            var localizer = await _localizerFactory.CreateAsync();
            EnvironmentOperationProgressDto progress = new EnvironmentOperationProgressDto
            {
                Steps = new List<EnvironmentOperationStepDto>(),
            };
            // Read with a null-forgiving Value access, so the method expects a signed-in user
            // context. The id is passed to Azure token generation, Supabase project creation and
            // auth URL configuration.
            var userId = _userContextService.UserId!.Value;
            // Fetched before the first progress item is yielded, so the caller sees nothing until
            // this cloud call returns. A null result is acted on only after the PAT check below,
            // so an invalid PAT is reported ahead of missing provisioning info.
            var provisioningInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectProvisioningInfoDto>(
                "ProjectManager",
                "GetProjectProvisioningInfoAsync",
                new ProjectIdDto() { ProjectId = request.ProjectId }
            );

            // Every step starts with IsCompleted false. It either gets an ErrorMessage and leads
            // to an abort, or is set to completed once its work succeeds.
            var preflightStep = new EnvironmentOperationStepDto
            {
                StepName = localizer.T(LocalStringKey.Project_StepPreflightChecks),
                IsCompleted = false,
            };
            progress.EnvironmentName = request.EnvironmentName;
            progress.Steps.Add(preflightStep);
            // First yield: the preflight step is listed as not yet completed while the checks
            // below run.
            yield return progress;

            // Read from local secure storage, keyed by the user id string. The null-conditional
            // access gives null when nothing is stored, and that null still goes to
            // IsPatValidAsync.
            var supabasePat = SecureLocalStorage.GetSupabaseToken(_userContextService.UserId!.Value.ToString())?.Pat;

            // 1) Validate local Supabase PAT (fast, bounded with timeout)
            var patCheckTask = _supabaseEngine.IsPatValidAsync(supabasePat);
            // Task.WhenAny races the check against a 20 second delay. WhenAny does not cancel the
            // slower task, so on timeout the check keeps running and its result is never read.
            var patTimeout = Task.Delay(TimeSpan.FromSeconds(20));
            var patCompleted = await Task.WhenAny(patCheckTask, patTimeout);

            var patValid = false;
            if (ReferenceEquals(patCompleted, patTimeout))
            {
                // A timeout leaves patValid false and records the timed-out text on the preflight
                // step. The branch below then prefers this text over the generic
                // expired-or-invalid message.
                preflightStep.ErrorMessage = localizer.T(LocalStringKey.Project_SupabasePatValidationTimedOut);
            }
            else
            {
                patValid = await patCheckTask;
            }

            // Example: a PAT is present but the check times out, so patValid is false,
            // SupabaseTokenExpired is set and ErrorMessage is the timeout text. If no PAT is
            // stored, the generic expired-or-invalid text is used unless a timeout message was
            // already set.
            if (string.IsNullOrWhiteSpace(supabasePat) || !patValid)
            {
                progress.SupabaseTokenExpired = true;
                progress.ErrorMessage = !string.IsNullOrWhiteSpace(preflightStep.ErrorMessage)
                    ? preflightStep.ErrorMessage
                    : localizer.T(LocalStringKey.Project_SupabasePatExpiredOrInvalid);
                // The plain progress is yielded before the abort item so the caller can see the
                // flag and step state. Each preflight failure below uses the same two-yield
                // pattern.
                yield return progress;
                yield return progress.Abort(progress.ErrorMessage);
                yield break;
            }

            if (provisioningInfo == null)
            {
                preflightStep.ErrorMessage = localizer.T(LocalStringKey.Common_ProjectProvisioningInfoNotFound);
                yield return progress;
                yield return progress.Abort(preflightStep.ErrorMessage);
                yield break;
            }

            // Both ids are needed later. The Supabase organization id goes to project creation,
            // and the Azure subscription id goes to every Azure call.
            if (
                string.IsNullOrWhiteSpace(provisioningInfo.SupabaseOrganizationId)
                || string.IsNullOrWhiteSpace(provisioningInfo.AzureSubscriptionId)
            )
            {
                // The message goes on the preflight step rather than on progress.ErrorMessage, and
                // it is then passed to Abort.
                preflightStep.ErrorMessage = localizer.T(
                    LocalStringKey.Project_WorkspaceMissingSupabaseOrAzureConnections
                );
                yield return progress;
                yield return progress.Abort(preflightStep.ErrorMessage);
                yield break;
            }

            // 2) Validate Azure token
            var accessTokenTask = _azureSdkAccessor.GenerateAccessTokenForTenant(
                userId,
                provisioningInfo.AzureTenantId!
            );
            // The same 20 second race as the PAT check. A timeout produces a localized error in
            // place of a token.
            var authTimeout = Task.Delay(TimeSpan.FromSeconds(20));
            var authCompleted = await Task.WhenAny(accessTokenTask, authTimeout);

            // Empty strings mean no error. Any non-whitespace azureAuthError stops provisioning,
            // whether it comes from the timeout or from the tuple the accessor returns.
            string accessToken = string.Empty;
            string azureAuthError = string.Empty;
            if (ReferenceEquals(authCompleted, authTimeout))
            {
                azureAuthError = localizer.T(LocalStringKey.Project_AzureAuthTimedOut);
            }
            else
            {
                (accessToken, azureAuthError) = await accessTokenTask;
            }

            if (!string.IsNullOrWhiteSpace(azureAuthError))
            {
                // Tells the caller the user must sign in to Azure again. Together with the error
                // on the preflight step, this is what the caller receives before the abort.
                progress.AzureReauthRequired = true;
                preflightStep.ErrorMessage = azureAuthError;
                yield return progress;
                yield return progress.Abort(
                    preflightStep.ErrorMessage ?? localizer.T(LocalStringKey.Project_AzureAuthRequired)
                );
                yield break;
            }

            // Checks create, read, update and delete rights on the subscription with the token
            // just obtained. Failure is judged only by a non-empty permissionError.
            var (hasAzurePermissions, permissionError) = await _azureSdkAccessor.CheckSubscriptionCrudPermissions(
                provisioningInfo.AzureSubscriptionId!,
                accessToken
            );
            if (!string.IsNullOrWhiteSpace(permissionError))
            {
                // Format arguments: {0} is the subscription id and {1} is the error text from the
                // accessor.
                preflightStep.ErrorMessage = string.Format(
                    localizer.T(LocalStringKey.Project_AzureInsufficientPermissionsForSubscription),
                    provisioningInfo.AzureSubscriptionId,
                    permissionError
                );
                yield return progress;
                yield return progress.Abort(preflightStep.ErrorMessage);
                yield break;
            }

            // All preflight checks passed. The step is marked complete and yielded before any
            // resource is touched.
            preflightStep.IsCompleted = true;
            yield return progress;

            // Step 3: Get project info
            ProjectFullDto? project = null;
            string? projectLookupError = null;
            // A yield return cannot sit inside a try block that has a catch clause. So the failure
            // is captured into a message here and the abort is yielded after the try, a pattern
            // repeated for every step below.
            try
            {
                project = await this.GetProjectByIdAsync(request.ProjectId);
            }
            catch (Exception ex)
            {
                projectLookupError = string.Format(
                    localizer.T(LocalStringKey.Project_ProjectNotFoundWithError),
                    ex.Message
                );
                project = null!;
            }

            // Unlike the preflight failures, this abort is yielded without first yielding the
            // plain progress.
            if (!string.IsNullOrWhiteSpace(projectLookupError))
            {
                yield return progress.Abort(projectLookupError);
                yield break;
            }

            // Base for every generated Azure name, built by ToSafeName with maxLength 50. Example:
            // a prefix of shop with environment dev gives shop-rg, shop-dev-asp, shop-dev-swa and
            // shop-dev-webapp.
            var resourceNamePrefix = App.Local.Utilities.NameNormalizer.ToSafeName(project!.Name, maxLength: 50);

            // Step 5.1: Ensure Azure resource group
            var ensureResourceGroupStep = new EnvironmentOperationStepDto
            {
                StepName = localizer.T(LocalStringKey.Project_StepEnsuringAzureResourceGroup),
                IsCompleted = false,
            };
            // EnvironmentName is set again before each new step, always to the same request value.
            progress.EnvironmentName = request.EnvironmentName;
            progress.Steps.Add(ensureResourceGroupStep);
            yield return progress;

            // An existing resource group name on the project is reused; otherwise the name is the
            // prefix plus -rg. The create call is made in both cases.
            string resourceGroupName =
                !string.IsNullOrWhiteSpace(project.AzureResourceGroupName)
                    ? project.AzureResourceGroupName!
                    : resourceNamePrefix + "-rg";

            try
            {
                // Region is fixed to Central US here, and also for the static web app and web app
                // below.
                ResourceGroupDto resourceGroup = await _azureResourceEngine.CreateResourceGroupAsync(
                    provisioningInfo.AzureSubscriptionId!,
                    resourceGroupName,
                    "Central US",
                    provisioningInfo.AzureTenantId!
                );

                // Later Azure calls read project.AzureResourceGroupName, so the returned name must
                // be written back before them.
                project.AzureResourceGroupName = resourceGroup.ResourceGroupName;
                // The step is marked complete before the persist call. If UpdateProjectInfo
                // throws, the step ends with IsCompleted true and an ErrorMessage, and
                // IsStepFailed decides whether that counts as failed.
                ensureResourceGroupStep.IsCompleted = true;

                OperationResultDto updateProjectResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                    "ProjectManager",
                    "UpdateProjectInfo",
                    project
                );
            }
            catch (Exception ex)
            {
                ensureResourceGroupStep.ErrorMessage = string.Format(
                    localizer.T(LocalStringKey.Project_FailedToEnsureAzureResourceGroup),
                    ex.Message
                );
                // Case-insensitive substring checks on the exception text decide whether the
                // failure is an Azure sign-in problem. For example, a message containing
                // AADSTS50079 or MFA anywhere sets AzureReauthRequired, which forces the abort
                // below.
                if (
                    ex.Message?.IndexOf("invalid_grant", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex.Message?.IndexOf("AADSTS50079", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex.Message?.IndexOf("Azure OAuth refresh error", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex.Message?.IndexOf("MFA", StringComparison.OrdinalIgnoreCase) >= 0
                    )
                {
                    progress.AzureReauthRequired = true;
                }
            }

            yield return progress;
            // AzureReauthRequired can only be true here because of the catch above, since the
            // earlier reauth path already ended the stream.
            if (progress.AzureReauthRequired || IsStepFailed(ensureResourceGroupStep))
            {
                // The step's own message is used when present. The generic reauth text is the
                // fallback when it is null.
                string abortMessage =
                    ensureResourceGroupStep.ErrorMessage ?? localizer.T(LocalStringKey.Project_AzureAuthRequiredToCreateResourceGroup);
                yield return progress.Abort(abortMessage);
                yield break;
            }
            else
            {
                ensureResourceGroupStep = null!;
            }


            // Ensure environment
            var environment = project.Environments.FirstOrDefault(e => e.MatchesEnvironment(request.EnvironmentName));
            // The environment is the first one for which MatchesEnvironment returns true for the
            // requested name. When none matches, a record holding only the name is added and
            // persisted at once, so later steps update an existing environment.
            if (environment == null)
            {
                environment = new ProjectEnvironmentDto()
                {
                    Name = request.EnvironmentName,
                };
                project.Environments.Add(environment);

                string? initializeEnvironmentError = null;
                try
                {
                    // Persisted before any Supabase or Azure resource is created for the
                    // environment. A failure aborts without yielding the plain progress first.
                    await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                        "ProjectManager",
                        "UpdateProjectInfo",
                        project
                    );
                }
                catch (Exception ex)
                {
                    initializeEnvironmentError = string.Format(
                        localizer.T(LocalStringKey.Project_FailedToInitializeEnvironmentRecord),
                        ex.Message
                    );
                }

                if (!string.IsNullOrWhiteSpace(initializeEnvironmentError))
                {
                    yield return progress.Abort(initializeEnvironmentError);
                    yield break;
                }

                initializeEnvironmentError = null;
            }

            bool isElectronDesktopProject = project?.Flavor?.IsDesktopElectron == true;

            // A missing ref or a missing name triggers creation, so an environment that has a ref
            // but no name gets a new Supabase project.
            if (
                string.IsNullOrWhiteSpace(environment.SupabaseProjectRef) ||
                string.IsNullOrWhiteSpace(environment.SupabaseProjectName)
            )
            {
                var createSupabaseProjectStep = new EnvironmentOperationStepDto
                {
                    StepName = localizer.T(LocalStringKey.Project_StepCreatingSupabaseProject),
                    IsCompleted = false,
                };
                progress.EnvironmentName = request.EnvironmentName;
                progress.Steps.Add(createSupabaseProjectStep);
                yield return progress;

                try
                {
                    // Passes region us-east-1 and the request's DatabasePassword. The returned
                    // ref, name and host are copied onto the environment.
                    SupabaseProjectDto supabaseProject = await _supabaseEngine.CreateProjectAsync(
                        new CreateSupabaseProjectArgs
                        {
                            UserId = userId,
                            ProjectName = project.Name,
                            Environment = request.EnvironmentName,
                            DatabasePassword = request.DatabasePassword,
                            OrganizationId = provisioningInfo.SupabaseOrganizationId!,
                            Region = "us-east-1",
                        }
                    );

                    environment.SupabaseProjectRef = supabaseProject.ProjectRef;
                    environment.SupabaseProjectName = supabaseProject.ProjectName;
                    environment.SupabaseHost = supabaseProject.Host;
                    // The port is fixed at 5432 rather than taken from the created project.
                    environment.SupabasePort = "5432";

                    // These four server config values are set before the project is persisted
                    // below. Only the database password is marked secret, and a null password
                    // becomes an empty string.
                    await environment.SetConfigValueAsync(
                        configName: "SupabaseId",
                        configType: ConfigType.Server,
                        configValue: environment.SupabaseProjectRef,
                        isSecret: false
                    );
                    await environment.SetConfigValueAsync(
                        configName: "SupabaseHost",
                        configType: ConfigType.Server,
                        configValue: environment.SupabaseHost,
                        isSecret: false
                    );
                    await environment.SetConfigValueAsync(
                        configName: "SupabasePort",
                        configType: ConfigType.Server,
                        configValue: environment.SupabasePort,
                        isSecret: false
                    );
                    await environment.SetConfigValueAsync(
                        configName: "SupabaseDatabasePassword",
                        configType: ConfigType.Server,
                        configValue: request.DatabasePassword ?? string.Empty,
                        isSecret: true
                    );

                    // Persists the Supabase fields and config values, so a later run finds the ref
                    // and name and skips this block.
                    OperationResultDto updateProjectResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                        "ProjectManager",
                        "UpdateProjectInfo",
                        project
                    );

                    createSupabaseProjectStep.IsCompleted = true;
                }
                catch (Exception ex)
                {
                    createSupabaseProjectStep.ErrorMessage = string.Format(
                        localizer.T(LocalStringKey.Project_FailedToCreateSupabaseProject),
                        ex.Message
                    );
                }

                yield return progress;
                // Supabase failures do not set AzureReauthRequired; only IsStepFailed decides the
                // abort here.
                if (IsStepFailed(createSupabaseProjectStep))
                {
                    string abortMessage =
                        createSupabaseProjectStep.ErrorMessage ?? localizer.T(
                            LocalStringKey.Project_FailedToCreateSupabaseProjectGeneric
                        );
                    yield return progress.Abort(abortMessage);
                    yield break;
                }
                else
                {
                    createSupabaseProjectStep = null!;
                }
            }


            // ✅ App Service Plan - STILL REQUIRED EVEN FOR DESKTOP
            if (string.IsNullOrWhiteSpace(environment.AzureAppServicePlanName))
            {
                // Runs whenever the plan name is empty, for desktop and web projects alike. The
                // plan Id it stores gates both the static web app and the web app steps below.
                var createAppServicePlanStep = new EnvironmentOperationStepDto
                {
                    StepName = localizer.T(LocalStringKey.Project_StepCreatingAzureAppServicePlan),
                    IsCompleted = false,
                };
                progress.EnvironmentName = request.EnvironmentName;
                progress.Steps.Add(createAppServicePlanStep);
                yield return progress;

                try
                {
                    // The plan is named prefix-env-asp and goes into the resource group the
                    // earlier step wrote onto the project.
                    AppServicePlanDto appServicePlan =
                        await _azureResourceEngine.CreateLinuxAppServicePlanAsync(
                            provisioningInfo.AzureSubscriptionId!,
                            project.AzureResourceGroupName!,
                            resourceNamePrefix + "-" + request.EnvironmentName + "-asp",
                            provisioningInfo.AzureTenantId!
                        );

                    // Name, SKU and Id are stored. Later steps check and pass the Id, not the
                    // name.
                    environment.AzureAppServicePlanName = appServicePlan.Name;
                    environment.AzureAppServicePlanSku = appServicePlan.SkuName;
                    environment.AzureAppServicePlanId = appServicePlan.Id;

                    OperationResultDto updateProjectResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                        "ProjectManager",
                        "UpdateProjectInfo",
                        project
                    );

                    createAppServicePlanStep.IsCompleted = true;
                }
                catch (Exception ex)
                {
                    createAppServicePlanStep.ErrorMessage = string.Format(
                        localizer.T(LocalStringKey.Project_FailedToCreateAzureAppServicePlan),
                        ex.Message
                    );
                    // Same sign-in detection as the resource group step. A match aborts even if
                    // the step would otherwise pass.
                    if (
                        ex.Message?.IndexOf("invalid_grant", StringComparison.OrdinalIgnoreCase) >= 0
                        || ex.Message?.IndexOf("AADSTS50079", StringComparison.OrdinalIgnoreCase) >= 0
                        || ex.Message?.IndexOf("Azure OAuth refresh error", StringComparison.OrdinalIgnoreCase) >= 0
                        || ex.Message?.IndexOf("MFA", StringComparison.OrdinalIgnoreCase) >= 0
                        )
                    {
                        progress.AzureReauthRequired = true;
                    }
                }

                yield return progress;
                if (progress.AzureReauthRequired || IsStepFailed(createAppServicePlanStep))
                {
                    string abortMessage =
                        createAppServicePlanStep.ErrorMessage ?? localizer.T(
                            LocalStringKey.Project_AzureAuthRequiredToCreateAppServicePlan
                        );
                    yield return progress.Abort(abortMessage);
                    yield break;
                }
                else
                {
                    createAppServicePlanStep = null!;
                }
            }

            // Gated on the plan Id, so when there is no plan this step is skipped as well, with no
            // error.
            if (
                !isElectronDesktopProject &&
                string.IsNullOrWhiteSpace(environment.AzureStaticWebAppName) &&
                !string.IsNullOrWhiteSpace(environment.AzureAppServicePlanId)
            )
            {
                var createStaticWebAppStep = new EnvironmentOperationStepDto
                {
                    StepName = localizer.T(LocalStringKey.Project_StepCreatingAzureStaticWebApp),
                    IsCompleted = false,
                };
                progress.EnvironmentName = request.EnvironmentName;
                progress.Steps.Add(createStaticWebAppStep);
                yield return progress;

                try
                {
                    StaticWebAppInfoDto staticWebApp = await _azureResourceEngine.CreateStaticWebAppAsync(
                        provisioningInfo.AzureSubscriptionId!,
                        project.AzureResourceGroupName!,
                        resourceNamePrefix + "-" + request.EnvironmentName + "-swa",
                        location: "Central US",
                        tenantId: provisioningInfo.AzureTenantId!
                    );

                    // The Url later feeds the web app's CORS origin and the Supabase site URL.
                    environment.AzureStaticWebAppName = staticWebApp.Name;
                    environment.AzureStaticWebAppUrl = staticWebApp.Url;
                    environment.AzureStaticWebAppSku = staticWebApp.Sku;

                    OperationResultDto updateProjectResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                        "ProjectManager",
                        "UpdateProjectInfo",
                        project
                    );

                    createStaticWebAppStep.IsCompleted = true;
                }
                catch (Exception ex)
                {
                    createStaticWebAppStep.ErrorMessage = string.Format(
                        localizer.T(LocalStringKey.Project_FailedToCreateAzureStaticWebApp),
                        ex.Message
                    );
                    if (
                        ex.Message?.IndexOf("invalid_grant", StringComparison.OrdinalIgnoreCase) >= 0
                        || ex.Message?.IndexOf("AADSTS50079", StringComparison.OrdinalIgnoreCase) >= 0
                        || ex.Message?.IndexOf("Azure OAuth refresh error", StringComparison.OrdinalIgnoreCase) >= 0
                        || ex.Message?.IndexOf("MFA", StringComparison.OrdinalIgnoreCase) >= 0
                        )
                    {
                        progress.AzureReauthRequired = true;
                    }
                }

                yield return progress;
                if (progress.AzureReauthRequired || IsStepFailed(createStaticWebAppStep))
                {
                    string abortMessage =
                        createStaticWebAppStep.ErrorMessage ?? localizer.T(
                            LocalStringKey.Project_AzureAuthRequiredToCreateStaticWebApp
                        );
                    yield return progress.Abort(abortMessage);
                    yield break;
                }
                else
                {
                    createStaticWebAppStep = null!;
                }
            }

            // Needs a plan Id and, for web projects, a static web app URL. A web project with no
            // stored URL skips the web app, and with it the Supabase auth step nested inside.
            if (
                string.IsNullOrWhiteSpace(environment.AzureAppServiceName) &&
                !string.IsNullOrWhiteSpace(environment.AzureAppServicePlanId) &&
                (!string.IsNullOrWhiteSpace(environment.AzureStaticWebAppUrl) ||
                isElectronDesktopProject
                ))
            {
                var createAppServiceStep = new EnvironmentOperationStepDto
                {
                    StepName = localizer.T(LocalStringKey.Project_StepCreatingAzureWebApp),
                    IsCompleted = false,
                };
                progress.EnvironmentName = request.EnvironmentName;
                progress.Steps.Add(createAppServiceStep);
                yield return progress;

                try
                {
                    WebAppDto webApp = await _azureResourceEngine.CreateLinuxWebAppAsync(
                        new AzureWebAppRequest
                        {
                            AppServiceName = resourceNamePrefix + "-" + request.EnvironmentName + "-webapp",
                            AppServicePlanId = environment.AzureAppServicePlanId,
                            SubscriptionId = provisioningInfo.AzureSubscriptionId!,
                            ResourceGroupName = project.AzureResourceGroupName!,
                            Location = "Central US",
                            CorsAllowedOrigin = isElectronDesktopProject
                                ? "http://localhost"
                                : UrlUtility.EnsureHttpsUrl(environment.AzureStaticWebAppUrl!),
                            TenantId = provisioningInfo.AzureTenantId!,
                        }
                    );

                    environment.AzureAppServiceName = webApp.Name;
                    environment.AzureAppServiceUrl = webApp.Url;

                    // Persists the web app name and URL. The token and publish-profile blocks
                    // below key off AzureAppServiceName and AzureStaticWebAppName.
                    OperationResultDto updateProjectResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                        "ProjectManager",
                        "UpdateProjectInfo",
                        project
                    );

                    createAppServiceStep.IsCompleted = true;
                }
                catch (Exception ex)
                {
                    createAppServiceStep.ErrorMessage = string.Format(
                        localizer.T(LocalStringKey.Project_FailedToCreateAzureWebApp),
                        ex.Message
                    );
                    if (
                        ex.Message?.IndexOf("invalid_grant", StringComparison.OrdinalIgnoreCase) >= 0
                        || ex.Message?.IndexOf("AADSTS50079", StringComparison.OrdinalIgnoreCase) >= 0
                        || ex.Message?.IndexOf("Azure OAuth refresh error", StringComparison.OrdinalIgnoreCase) >= 0
                        || ex.Message?.IndexOf("MFA", StringComparison.OrdinalIgnoreCase) >= 0
                        )
                    {
                        progress.AzureReauthRequired = true;
                    }
                }

                yield return progress;
                if (progress.AzureReauthRequired || IsStepFailed(createAppServiceStep))
                {
                    string abortMessage =
                        createAppServiceStep.ErrorMessage ?? localizer.T(
                            LocalStringKey.Project_AzureAuthRequiredToCreateWebApp
                        );
                    yield return progress.Abort(abortMessage);
                    yield break;
                }
                else
                {
                    createAppServiceStep = null!;

                    // Auth URLs are configured only in the run that creates the web app. A rerun
                    // against an existing web app never reaches this block.
                    if (!string.IsNullOrWhiteSpace(environment.SupabaseProjectRef))
                    {
                        var configureAuthStep = new EnvironmentOperationStepDto
                        {
                            StepName = localizer.T(LocalStringKey.Project_StepConfiguringSupabaseAuthUrls),
                            IsCompleted = false,
                        };
                        progress.Steps.Add(configureAuthStep);
                        yield return progress;

                        try
                        {
                            string siteUrl = isElectronDesktopProject
                                ? "http://localhost"
                                : UrlUtility.EnsureHttpsUrl(environment.AzureStaticWebAppUrl!);
                            // The redirect list holds only the site URL.
                            string[] redirectUrls = [siteUrl];

                            await _supabaseEngine.ConfigureAuthUrlsAsync(new UpdateSupabaseAuthArgs
                            {
                                UserId = userId,
                                ProjectRef = environment.SupabaseProjectRef!,
                                SiteUrl = siteUrl,
                                RedirectUrls = redirectUrls
                            });

                            configureAuthStep.IsCompleted = true;
                        }
                        catch (Exception ex)
                        {
                            configureAuthStep.ErrorMessage = string.Format(
                                localizer.T(LocalStringKey.Project_FailedToConfigureSupabaseAuth),
                                ex.Message
                            );
                        }

                        yield return progress;
                        // Auth configuration failures abort without the Azure sign-in check.
                        if (IsStepFailed(configureAuthStep))
                        {
                            string abortMessage =
                            configureAuthStep.ErrorMessage ?? localizer.T(
                                LocalStringKey.Project_FailedToConfigureSupabaseAuthGeneric
                            );
                            yield return progress.Abort(abortMessage);
                            yield break;
                        }
                        else
                        {
                            configureAuthStep = null!;
                        }
                    }
                }
            }

            // Generate the Deployment Token
            if (!string.IsNullOrWhiteSpace(environment.AzureStaticWebAppName))
            {
                // Runs on every call where the environment has a static web app name, including
                // one created on an earlier run. Whenever a token is fetched, StoreProjectSecret
                // is called again.
                string? staticWebAppError = null;
                try
                {
                    StaticWebAppInfoDto staticWebAppInfo = await _azureSdkAccessor.GetStaticWebAppInfoAsync(
                        provisioningInfo.AzureSubscriptionId!,
                        project.AzureResourceGroupName!,
                        environment.AzureStaticWebAppName,
                        provisioningInfo.AzureTenantId!
                    );

                    string deploymentToken = staticWebAppInfo?.DeploymentToken ?? string.Empty;

                    // The token can be empty right after creation. Up to three retries one second
                    // apart follow the first fetch, giving at most four fetches and about three
                    // seconds of waiting.
                    int fetchTokenAttempts = 0;
                    while (string.IsNullOrWhiteSpace(deploymentToken) && fetchTokenAttempts < 3)
                    {
                        await Task.Delay(1000);
                        staticWebAppInfo = await _azureSdkAccessor.GetStaticWebAppInfoAsync(
                            provisioningInfo.AzureSubscriptionId!,
                            project.AzureResourceGroupName!,
                            environment.AzureStaticWebAppName,
                            provisioningInfo.AzureTenantId!
                        );

                        deploymentToken = staticWebAppInfo?.DeploymentToken ?? string.Empty;
                        fetchTokenAttempts++;
                    }

                    if (!string.IsNullOrWhiteSpace(deploymentToken))
                    {
                        // Store the deployment token as a project secret and link it to the environment.
                        Guid storedTokenId = Guid.Empty;
                        int storeTokenAttempts = 0;

                        // Up to three store attempts with 750 ms between them. Success needs a
                        // non-null response with Success true and a non-empty SecretId. If every
                        // attempt fails, the environment stays unlinked and provisioning continues
                        // without an error.
                        while (storeTokenAttempts < 3 && storedTokenId == Guid.Empty)
                        {
                            var storeTokenResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<StoreProjectSecretResponseDto?>(
                                "ProjectManager",
                                "StoreProjectSecret",
                                new StoreProjectSecretRequestDto
                                {
                                    ProjectId = project.Id,
                                    SecretValue = deploymentToken,
                                    Name = $"{environment.AzureStaticWebAppName} Deployment Token",
                                    Description = $"Azure Static Web App Deployment Token for {environment.AzureStaticWebAppName} in {project.AzureResourceGroupName}."
                                }
                            );

                            if (storeTokenResult != null && storeTokenResult.Success && storeTokenResult.SecretId != Guid.Empty)
                            {
                                storedTokenId = storeTokenResult.SecretId;
                                break;
                            }

                            await Task.Delay(750);
                            storeTokenAttempts++;
                        }

                        if (storedTokenId != Guid.Empty)
                        {
                            // Only the secret's id is kept on the environment; the token value
                            // itself goes to the project secret store.
                            environment.AzureStaticWebAppDeploymentTokenId = storedTokenId;

                            // Ensure the env row is persisted
                            OperationResultDto updateProjectLinkResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                                "ProjectManager",
                                "UpdateProjectInfo",
                                project
                            );
                        }

                        deploymentToken = null!; // Free memory manually
                    }
                }
                catch (Exception ex)
                {
                    // This check matches any AADSTS code, not the two specific markers used for
                    // the creation steps, and it does not look for MFA.
                    if (
                        ex.Message?.IndexOf("invalid_grant", StringComparison.OrdinalIgnoreCase) >= 0
                        || ex.Message?.IndexOf("AADSTS", StringComparison.OrdinalIgnoreCase) >= 0
                        || ex.Message?.IndexOf("Azure OAuth refresh error", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        progress.AzureReauthRequired = true;
                    }
                    staticWebAppError = string.Format(
                        localizer.T(LocalStringKey.Project_FailedToBackfillStaticWebAppToken),
                        ex.Message
                    );
                }

                if (!string.IsNullOrWhiteSpace(staticWebAppError))
                {
                    yield return progress.Abort(staticWebAppError);
                    yield break;
                }

                staticWebAppError = null;
            }

            // Like the token block, this runs whenever a web app name exists, whether created now
            // or earlier. It stores the publish profile and then writes the environment's config
            // values.
            if (!string.IsNullOrWhiteSpace(environment.AzureAppServiceName))
            {
                string? appServiceError = null;
                try
                {
                    AppServiceInfoDto appServiceInfo = await _azureSdkAccessor.GetAppServiceInfoAsync(
                        provisioningInfo.AzureSubscriptionId!,
                        project.AzureResourceGroupName!,
                        environment.AzureAppServiceName!,
                        slotName: null,
                        provisioningInfo.AzureTenantId!
                    );

                    string? publishProfileXml = appServiceInfo.PublishProfileXml ?? string.Empty;

                    int appServiceTokenAttempts = 0;
                    // Same retry shape as the deployment token: one fetch plus up to three more,
                    // one second apart.
                    while (string.IsNullOrWhiteSpace(publishProfileXml) && appServiceTokenAttempts < 3)
                    {
                        await Task.Delay(1000);
                        AppServiceInfoDto refreshedAppServiceInfo = await _azureSdkAccessor.GetAppServiceInfoAsync(
                            provisioningInfo.AzureSubscriptionId!,
                            project.AzureResourceGroupName!,
                            environment.AzureAppServiceName!,
                            slotName: null,
                            provisioningInfo.AzureTenantId!
                        );

                        publishProfileXml = refreshedAppServiceInfo.PublishProfileXml ?? string.Empty;
                        appServiceTokenAttempts++;
                    }

                    if (!string.IsNullOrWhiteSpace(publishProfileXml))
                    {
                        Guid storedPublishProfileId = Guid.Empty;
                        int storeTokenAttempts = 0;

                        // Same store loop as the deployment token. If all three attempts fail, no
                        // publish profile id is linked and no error is raised.
                        while (storeTokenAttempts < 3 && storedPublishProfileId == Guid.Empty)
                        {
                            StoreProjectSecretResponseDto? storeResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<StoreProjectSecretResponseDto?>(
                                "ProjectManager",
                                "StoreProjectSecret",
                                new StoreProjectSecretRequestDto
                                {
                                    ProjectId = project.Id,
                                    SecretValue = publishProfileXml,
                                    Name = $"{environment.AzureAppServiceName} Publish Profile",
                                    Description = $"App Service Publish Profile XML for {environment.AzureAppServiceName} in {project.AzureResourceGroupName}."
                                }
                            );

                            if (storeResult != null && storeResult.Success && storeResult.SecretId != Guid.Empty)
                            {
                                storedPublishProfileId = storeResult.SecretId;
                                break;
                            }

                            await Task.Delay(750);
                            storeTokenAttempts++;
                        }

                        if (storedPublishProfileId != Guid.Empty)
                        {
                            environment.AzureAppServicePublishProfileId = storedPublishProfileId;
                            OperationResultDto updateProjectLinkResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                                "ProjectManager",
                                "UpdateProjectInfo",
                                project
                            );
                        }

                        publishProfileXml = null!; // Free memory manually
                    }


                    // The Supabase values are written again from the environment's current fields.
                    // This also covers environments whose Supabase project was created on an
                    // earlier run and skipped the creation block.
                    await environment.SetConfigValueAsync(configName: "SupabaseId", configType: ConfigType.Server, configValue: environment.SupabaseProjectRef!, isSecret: false);
                    await environment.SetConfigValueAsync(configName: "SupabaseHost", configType: ConfigType.Server, configValue: environment.SupabaseHost!, isSecret: false);
                    await environment.SetConfigValueAsync(configName: "SupabasePort", configType: ConfigType.Server, configValue: environment.SupabasePort!, isSecret: false);
                    await environment.SetConfigValueAsync(configName: "SupabaseDatabasePassword", configType: ConfigType.Server, configValue: request.DatabasePassword ?? string.Empty, isSecret: true);

                    // Keys are fetched only when a project ref exists and a local PAT is stored
                    // for the user. Otherwise the key config values are left untouched.
                    var orgPat = SecureLocalStorage.GetSupabaseToken(_userContextService.UserId!.Value.ToString());
                    if (!string.IsNullOrWhiteSpace(environment.SupabaseProjectRef) && orgPat is not null && !string.IsNullOrWhiteSpace(orgPat.Pat))
                    {
                        SupabaseKeysDto keysDto = await _supabaseEngine.GetSupabaseKeysAsync(
                            _userContextService.UserId.ToString(),
                            environment.SupabaseProjectRef
                        );

                        // Key values are written only under names the project already holds as
                        // server config. The SupabaseAnonKey/SupabaseServiceRoleKey pair and the
                        // SupabasePublishableKey/SupabaseSecretKey pair are checked separately, so
                        // an environment may receive either set, both or neither.
                        bool supabaseKeysExist = project.ConfigValues?.Any(
                            c => (string.Equals(c.Name, "SupabaseAnonKey", StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(c.Name, "SupabaseServiceRoleKey", StringComparison.OrdinalIgnoreCase))
                                  && c.Type == ConfigType.Server
                        ) ?? false;

                        bool supabaseKeysLegacyExist = project.ConfigValues?.Any(
                            c => (string.Equals(c.Name, "SupabasePublishableKey", StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(c.Name, "SupabaseSecretKey", StringComparison.OrdinalIgnoreCase))
                                  && c.Type == ConfigType.Server
                        ) ?? false;

                        if (supabaseKeysLegacyExist)
                        {
                            // The publishable key comes from keysDto, falling back to empty.
                            // SupabaseSecretKey is written as an empty secret value.
                            await environment.SetConfigValueAsync(
                                configName: "SupabasePublishableKey",
                                configType: ConfigType.Server,
                                configValue: keysDto?.PublishableKey ?? string.Empty,
                                isSecret: false
                            );
                            await environment.SetConfigValueAsync(
                                configName: "SupabaseSecretKey",
                                configType: ConfigType.Server,
                                configValue: string.Empty,
                                isSecret: true
                            );
                        }

                        if (supabaseKeysExist)
                        {
                            await environment.SetConfigValueAsync(
                                configName: "SupabaseAnonKey",
                                configType: ConfigType.Server,
                                configValue: keysDto?.AnonKey ?? string.Empty,
                                isSecret: false
                            );
                            await environment.SetConfigValueAsync(
                                configName: "SupabaseServiceRoleKey",
                                configType: ConfigType.Server,
                                configValue: keysDto?.ServiceRoleKey ?? string.Empty,
                                isSecret: true
                            );
                        }

                        // The JWT key is written if either the environment or the project already
                        // has it as server config. A null keysDto gives an empty value.
                        bool supabaseJwtKeyExists =
                            (
                                environment.ConfigValues?.Any(
                                    c => string.Equals(c.Name, "SupabaseJwtKey", StringComparison.OrdinalIgnoreCase) && c.Type == ConfigType.Server
                                ) ?? false
                            )
                            ||
                            (
                                project.ConfigValues?.Any(
                                    c => string.Equals(c.Name, "SupabaseJwtKey", StringComparison.OrdinalIgnoreCase) && c.Type == ConfigType.Server
                                ) ?? false
                            );

                        if (supabaseJwtKeyExists)
                        {
                            await environment.SetConfigValueAsync(
                                configName: "SupabaseJwtKey",
                                configType: ConfigType.Server,
                                configValue: keysDto?.JwtKey ?? "",
                                isSecret: true
                            );
                        }
                    }

                    // AppName and VITE_APP_NAME fall back to the project Name when
                    // UserFriendlyName is null.
                    await environment.SetConfigValueAsync(
                        configName: "AppName",
                        configType: ConfigType.Server,
                        configValue: project.UserFriendlyName ?? project.Name,
                        isSecret: false
                    );

                    // These client config values point the front end at the web app URL.
                    // VITE_ALLOW_SIGNUP is set to true on every run that reaches here.
                    await environment.SetConfigValueAsync(
                        configName: "VITE_API_URL",
                        configType: ConfigType.Client,
                        configValue: environment.AzureAppServiceUrl!,
                        isSecret: false
                    );

                    await environment.SetConfigValueAsync(
                        configName: "VITE_ALLOW_SIGNUP",
                        configType: ConfigType.Client,
                        configValue: "true",
                        isSecret: false
                    );

                    await environment.SetConfigValueAsync(
                        configName: "VITE_APP_NAME",
                        configType: ConfigType.Client,
                        configValue: project.UserFriendlyName ?? project.Name,
                        isSecret: false
                    );

                    await environment.SetConfigValueAsync(
                        configName: "VITE_APP_DESCRIPTION",
                        configType: ConfigType.Client,
                        configValue: project.Description ?? string.Empty,
                        isSecret: false
                    );
                }
                catch (Exception ex)
                {
                    // Any failure in this block, including the config writes, becomes one
                    // finalize-settings error. The sign-in flag is set only when the text matches
                    // one of these markers.
                    if (
                        ex.Message?.IndexOf("invalid_grant", StringComparison.OrdinalIgnoreCase) >= 0
                        || ex.Message?.IndexOf("AADSTS", StringComparison.OrdinalIgnoreCase) >= 0
                        || ex.Message?.IndexOf("Azure OAuth refresh error", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        progress.AzureReauthRequired = true;
                    }
                    appServiceError = string.Format(
                        localizer.T(LocalStringKey.Project_FailedToFinalizeAzureAppServiceSettings),
                        ex.Message
                    );
                }

                if (!string.IsNullOrWhiteSpace(appServiceError))
                {
                    yield return progress.Abort(appServiceError);
                    yield break;
                }

                appServiceError = null;
            }

            string? persistEnvironmentConfigError = null;
            try
            {
                // The final persist sends the project with every config value set above. It runs
                // even when no resource was created on this call.
                OperationResultDto updateProjectResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                    "ProjectManager",
                    "UpdateProjectInfo",
                    project
                );
            }
            catch (Exception ex)
            {
                persistEnvironmentConfigError = string.Format(
                    localizer.T(LocalStringKey.Project_FailedToPersistEnvironmentConfig),
                    ex.Message
                );
            }

            if (!string.IsNullOrWhiteSpace(persistEnvironmentConfigError))
            {
                yield return progress.Abort(persistEnvironmentConfigError);
                yield break;
            }

            // The persist step is created already complete and is added only after the save
            // succeeds, so a failed save never shows this step.
            EnvironmentOperationStepDto persistEnvironmentConfigStep = new()
            {
                StepName = localizer.T(LocalStringKey.Project_StepPersistEnvironmentConfig),
                IsCompleted = true,
            };

            progress.Steps.Add(persistEnvironmentConfigStep);

            yield return progress;

            // GetCompleted supplies the closing success item after the last plain progress item.
            yield return progress.GetCompleted();
        }
    }
}
