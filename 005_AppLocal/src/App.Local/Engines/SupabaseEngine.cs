using System;
using System.Threading.Tasks;
using Contracts.Dto;
using App.Local.Accessors;
using Contracts.Domain.Logic;
using App.Local.Utilities.I18n;
using System.Text.Json;

namespace App.Local.Engines
{
     public class SupabaseEngine
     {
          private readonly LocalSupabaseApiAccessor _supabaseAccessor;
          private readonly CloudServiceAccessor _cloudAccessor;
          private readonly LocalizerFactory _localizerFactory;

          public SupabaseEngine(LocalSupabaseApiAccessor supabaseAccessor, CloudServiceAccessor cloudAccessor, LocalizerFactory localizerFactory)
          {
               _supabaseAccessor = supabaseAccessor;
               _cloudAccessor = cloudAccessor;
               _localizerFactory = localizerFactory;
          }

          /// <summary>
          /// Checks if the Supabase personal access token is valid.
          /// </summary>
          public async Task<bool> IsPatValidAsync(string pat)
          {
               return await _supabaseAccessor.IsPatValidAsync(pat);
          }

          public async Task<SupabaseProjectDto> CreateProjectAsync(CreateSupabaseProjectArgs args)
          {
               var localizer = await _localizerFactory.CreateAsync();

               // Create project
               var tokens = SecureLocalStorage.GetSupabaseToken(args.UserId.ToString());
               var createRes = await _supabaseAccessor.CreateProjectAsync(args.ProjectName + "-" + args.Environment, args.DatabasePassword, args.OrganizationId, args.Region, tokens.Pat);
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
               var deletedJson = await _supabaseAccessor.DeleteProjectAsync(args.ProjectRef, tokens.Pat);

               var deleteResponse = JsonSerializer.Deserialize<DeleteProjectResponseDto>(deletedJson);
               if (deleteResponse == null)
               {
                    throw new InvalidOperationException(localizer.T(LocalStringKey.Supabase_ParseDeleteResponseFailed));
               }

               return deleteResponse;
          }

          public async Task ConfigureAuthUrlsAsync(UpdateSupabaseAuthArgs args)
          {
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
               var token = SecureLocalStorage.GetSupabaseToken(userId);
               return await _supabaseAccessor.GetApiKeysAsync(projectRef, token.Pat);
          }
     }
}
