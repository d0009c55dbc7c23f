/*
 * Manages Supabase projects for the signed-in user through the local Supabase API accessor. Most
 * operations use the personal access token that SecureLocalStorage keeps for the user id. The
 * async methods perform single operations and throw on failure. CreateSupabaseProject and
 * DeleteSupabaseProject wrap them as environment steps: they block on the async calls, catch any
 * exception, record it with IssueCentral, and return a step result whose progress entry says
 * Running, Succeeded or Failed. Both step methods need the user context to hold a UserId; without
 * one, the lookup throws and the step is reported as failed.
 */
using System;
using System.Threading.Tasks;
using Contracts.Dto;
using App.Local.Accessors;
using Contracts.Domain.Logic;
using App.Local.Utilities.I18n;
using System.Text.Json;
using System.Security.Cryptography;
using App.Local.Utilities;
using Contracts.Dto.Environments;
using Contracts.Issues;
using Contracts.Domain.Database;

namespace App.Local.Engines
{
     public class SupabaseEngine
     {
          private readonly LocalSupabaseApiAccessor _supabaseAccessor;
          /// <summary>
          /// Used in this class only to push the updated project record after a deletion.
          /// </summary>
          private readonly CloudServiceAccessor _cloudAccessor;
          private readonly LocalizerFactory _localizerFactory;
          /// <summary>
          /// Supplies the UserId for the two step methods; the async methods take the user id from
          /// their arguments instead.
          /// </summary>
          private readonly LocalUserContextService _userContextService;

          /// <summary>The IssueCentral code that a failed CreateSupabaseProject records, with the error as its message.</summary>
          public const string CreateSupabaseProjectIssueCode = "CreateSupabaseProjectFailed";

          public SupabaseEngine(LocalSupabaseApiAccessor supabaseAccessor, CloudServiceAccessor cloudAccessor, LocalizerFactory localizerFactory, LocalUserContextService userContextService)
          {
               _supabaseAccessor = supabaseAccessor;
               _cloudAccessor = cloudAccessor;
               _localizerFactory = localizerFactory;
               _userContextService = userContextService;
          }

          /// <summary>
          /// Checks if the Supabase personal access token is valid.
          /// </summary>
          public async Task<bool> IsPatValidAsync(string pat)
          {
               return await _supabaseAccessor.IsPatValidAsync(pat);
          }

          /// <summary>
          /// Creates the project, waits until the accessor reports it ready, then reads its
          /// database host and API keys, all with the caller's stored token.
          /// </summary>
          public async Task<SupabaseProjectDto> CreateProjectAsync(CreateSupabaseProjectArgs args)
          {
               var localizer = await _localizerFactory.CreateAsync();

               // Create project
               var tokens = SecureLocalStorage.GetSupabaseToken(args.UserId.ToString());
               // The project name joins ProjectName and Environment with a hyphen, so "shop" and
               // "dev" give "shop-dev".
               var createRes = await _supabaseAccessor.CreateProjectAsync(args.ProjectName + "-" + args.Environment, args.DatabasePassword, args.OrganizationId, args.Region, tokens.Pat);
               // A failed create throws with the accessor's error inserted into the localized
               // template, and none of the later calls are made.
               if (!createRes.Success)
               {
                    throw new InvalidOperationException(string.Format(localizer.T(LocalStringKey.Supabase_ProjectCreationFailed), createRes.ErrorMessage));
               }

               // Wait for project to be ready
               await _supabaseAccessor.WaitForProjectToBeReady(createRes.ProjectId, tokens.Pat, 300, 5);

               // Get database connection info
               var databaseHost = await _supabaseAccessor.GetDatabaseHostAsync(createRes.ProjectId, tokens.Pat);

               // Fetch API keys
               var apiKeys = await _supabaseAccessor.GetApiKeysAsync(createRes.ProjectId, tokens.Pat);

               // The DTO carries the host but no password; CreateSupabaseProject builds its
               // connection string from the ref and this host.
               return new SupabaseProjectDto
               {
                    ProjectRef = createRes.ProjectId,
                    ProjectName = createRes.ProjectName,
                    Host = databaseHost,
                    PublishableKey = apiKeys.PublishableKey,
                    SecretKey = apiKeys.SecretKey,
                    AnonKey = apiKeys.AnonKey,
                    ServiceRoleKey = apiKeys.ServiceRoleKey,
                    JwtKey = apiKeys.JwtKey
               };
          }

          public async Task<DeleteProjectResponseDto> DeleteProjectAsync(DeleteSupabaseProjectArgs args)
          {
               var localizer = await _localizerFactory.CreateAsync();
               var tokens = SecureLocalStorage.GetSupabaseToken(args.UserId.ToString());
               // The accessor returns the response as raw JSON text, which is deserialized here.
               var deletedJson = await _supabaseAccessor.DeleteProjectAsync(args.ProjectRef, tokens.Pat);

               var deleteResponse = JsonSerializer.Deserialize<DeleteProjectResponseDto>(deletedJson);
               // Deserialize returns null only for the JSON literal null; malformed JSON throws
               // JsonException instead, which this method does not catch.
               if (deleteResponse == null)
               {
                    throw new InvalidOperationException(localizer.T(LocalStringKey.Supabase_ParseDeleteResponseFailed));
               }

               return deleteResponse;
          }

          public async Task ConfigureAuthUrlsAsync(UpdateSupabaseAuthArgs args)
          {
               // Looks up the stored token for args.UserId and forwards the site URL and redirect
               // URLs to the accessor unchanged.
               var tokens = SecureLocalStorage.GetSupabaseToken(args.UserId.ToString());
               await _supabaseAccessor.ConfigureAuthUrlsAsync(
                    args.ProjectRef,
                    args.SiteUrl,
                    args.RedirectUrls,
                    tokens.Pat
               );
          }

          /// <summary>
          /// Gets the Supabase API keys for a project
          /// </summary>
          public async Task<SupabaseKeysDto> GetSupabaseKeysAsync(string userId, string projectRef)
          {
               // The userId string is used directly as the storage key, so it must match the form
               // the other methods produce with Guid.ToString().
               var token = SecureLocalStorage.GetSupabaseToken(userId);
               return await _supabaseAccessor.GetApiKeysAsync(projectRef, token.Pat);
          }

          /// <summary>
          /// Creates the environment's Supabase project ("project-environment") with a new database password, in the organization
          /// that the user's Supabase token reaches, and reads its IPv4 database connection and its API keys. A failure is recorded
          /// in IssueCentral under CreateSupabaseProjectIssueCode.
          /// </summary>
          public EnvironmentStepResultDto<CreatedSupabaseProjectDto> CreateSupabaseProject(string projectName, string environmentName)
          {
               // The step name is resolved before the try so that both the success and the failure
               // results carry it.
               var localizer = _localizerFactory.Create();
               var stepName = localizer.T(LocalStringKey.Project_StepCreatingSupabaseProject);
               try
               {
                    // Throws InvalidOperationException when no user is set, which the catch turns
                    // into a recorded failure.
                    var userId = _userContextService.UserId!.Value;
                    var pat = SecureLocalStorage.GetSupabaseToken(userId.ToString()).Pat;
                    // Uses the first organization the token can list; an empty list makes First
                    // throw, which is reported as a failure.
                    var organization = _supabaseAccessor.ListOrganizationsAsync(pat).GetAwaiter().GetResult().First();
                    // A 32-character password drawn from upper- and lower-case letters and digits
                    // by the cryptographic random generator.
                    var databasePassword = RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 32);
                    // Blocks on the full create-and-wait sequence of CreateProjectAsync, with a
                    // fixed region.
                    var project = CreateProjectAsync(new CreateSupabaseProjectArgs
                    {
                         UserId = userId,
                         ProjectName = projectName,
                         Environment = environmentName,
                         DatabasePassword = databasePassword,
                         OrganizationId = organization.Id!,
                         Region = "us-east-1"
                    }).GetAwaiter().GetResult();
                    // Fetches the keys again as a list, the shape CreatedSupabaseProjectDto
                    // stores, separate from the individual keys CreateProjectAsync already read.
                    var apiKeys = _supabaseAccessor.GetApiKeyListAsync(project.ProjectRef, pat).GetAwaiter().GetResult();

                    // The connection string names user postgres.<ref> at the project host on port
                    // 5432 with database postgres and no password; the generated password is
                    // returned beside it. The progress description reads like "shop-dev (Team A)".
                    return new EnvironmentStepResultDto<CreatedSupabaseProjectDto>
                    {
                         Success = true,
                         EnvironmentOperationProgressDtos = [new() { StepName = stepName, Status = "Running", Description = $"{project.ProjectName} ({organization.Name})" }],
                         Result = new CreatedSupabaseProjectDto
                         {
                              Project = new SupabaseProjectInfoDto { Ref = project.ProjectRef, Db = new() { V4 = new() { ConnectionString = $"postgresql://postgres.{project.ProjectRef}@{project.Host}:5432/postgres" } } },
                              ApiKeys = apiKeys,
                              DatabasePassword = databasePassword
                         }
                    };
               }
               catch (Exception ex)
               {
                    // The exception message is placed into the localized failure template, and the
                    // same text goes to IssueCentral and to the progress entry.
                    var message = string.Format(localizer.T(LocalStringKey.Project_FailedToCreateSupabaseProject), ex.Message);
                    IssueCentral.Record(new Issue { Code = CreateSupabaseProjectIssueCode, Message = message, SupportingData = { ["ProjectName"] = projectName, ["EnvironmentName"] = environmentName } });
                    // Success and Result are not set here, so the caller receives no project data
                    // after a failure.
                    return new EnvironmentStepResultDto<CreatedSupabaseProjectDto>
                    {
                         EnvironmentOperationProgressDtos = [new() { StepName = stepName, Status = "Failed", Description = message }]
                    };
               }
          }

          /// <summary>
          /// Deletes the environment's Supabase project and clears it from the environment's record. A failure is recorded in
          /// IssueCentral as "SupabaseDeleteProjectFailed" with the project's "Id" and the "ErrorMessage".
          /// </summary>
          public EnvironmentStepResultDto<string> DeleteSupabaseProject(ProjectFullDto project, ProjectEnvironmentDto env)
          {
               var stepName = _localizerFactory.Create().T(LocalStringKey.Cleanup_DeleteSupabaseProjectStep);
               try
               {
                    // CreateEnvironmentAsync records the project's ref as the config value SupabaseRef, ProvisionEnvironmentAsync on the environment
                    var projectRef = !string.IsNullOrWhiteSpace(env.SupabaseProjectRef) ? env.SupabaseProjectRef : env.ConfigValues.FirstOrDefault(c => c.Name == nameof(WellKnownConfigValue.SupabaseRef))?.Value ?? string.Empty;
                    // Prefers the environment's own SupabaseProjectRef and falls back to the
                    // SupabaseRef config value; with neither, an empty ref is sent to the delete
                    // call.
                    var deleted = DeleteProjectAsync(new DeleteSupabaseProjectArgs { UserId = _userContextService.UserId!.Value, ProjectRef = projectRef }).GetAwaiter().GetResult();
                    // Runs only after the delete returned, so a failed delete leaves these
                    // environment fields as they were.
                    env.SupabaseProjectRef = env.SupabaseProjectName = env.SupabaseHost = env.SupabasePort = string.Empty;
                    // Sends the whole project to the cloud ProjectManager.UpdateProjectInfo
                    // method. The returned OperationResultDto is not inspected, so only an
                    // exception counts as failure; in that case the fields above are already
                    // cleared in memory.
                    _cloudAccessor.InvokeCloudMethodAsync<OperationResultDto>("ProjectManager", "UpdateProjectInfo", project).GetAwaiter().GetResult();
                    // Result holds the Name taken from the delete response.
                    return new EnvironmentStepResultDto<string> { Success = true, Result = deleted.Name, EnvironmentOperationProgressDtos = [new() { StepName = stepName, Status = "Succeeded" }] };
               }
               catch (Exception ex)
               {
                    // The exception text is recorded both as Message and as ErrorMessage
                    // supporting data, and is also returned as Result.
                    IssueCentral.Record(new Issue { Code = "SupabaseDeleteProjectFailed", Message = ex.Message, SupportingData = { ["Id"] = project.Id.ToString(), ["ErrorMessage"] = ex.Message } });
                    return new EnvironmentStepResultDto<string> { Result = ex.Message, EnvironmentOperationProgressDtos = [new() { StepName = stepName, Status = "Failed", Description = ex.Message }] };
               }
          }
     }
}
