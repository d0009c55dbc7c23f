/*
 * Exposes authenticated operations that save and read per-user tokens through SecureLocalStorage
 * and build an architecture model for a local project. The constructor sets up one
 * GlobalSystemContext with fixed relative paths and an "Api" service. GetArchitectureModel then
 * points its RootDir at the requested project, loads the Roslyn workspace, registers a "Local"
 * service if its project file exists, builds the model, adds React files to it and sends the
 * result to the cloud service. The context is held by the instance, so RootDir and the Services
 * list carry over between calls.
 */
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities;
using App.Local.Utilities.Helpers;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Domain.Logic.CodeSystemContext;
using Contracts.Dto;
using LibGit2Sharp;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Channels;

namespace App.Local.Managers
{
    public class OperationsManager : IManagerService
    {
        private readonly ReactParsingEngine _frontEnd;
        private readonly GlobalSystemContext _global;
        private readonly RoslynProjectAccessor _roslyn;
        private readonly CloudServiceAccessor _cloudServiceAccessor;
        private readonly SourceControlEngine _sourceControlEngine;
        private readonly LocalUserContextService _localUserContextService;

        public OperationsManager(
            ReactParsingEngine frontEnd,
            RoslynProjectAccessor roslyn,
            CloudServiceAccessor cloudServiceAccessor,
            SourceControlEngine sourceControlEngine,
            LocalUserContextService localUserContextService)
        {
            _frontEnd = frontEnd;

            _roslyn = roslyn;
            _cloudServiceAccessor = cloudServiceAccessor;
            _sourceControlEngine = sourceControlEngine;
            _localUserContextService = localUserContextService;
            // The root starts empty; GetArchitectureModel assigns RootDir before any path under it
            // is resolved.
            _global = new GlobalSystemContext("")
            {
                SolutionRelative = @"Services/Services.sln",
                ContractsDomainProjRelative = @"Services/Contracts.Domain/Contracts.Domain.csproj",
                ContractsDtoProjRelative = @"Services/Contracts.Dto/Contracts.Dto.csproj",
                EnumsDirRelative = @"Contracts.Domain/Enums",
                DtosDirRelative = @"Contracts.Dto",
                ReactRootRelative = @"react-app",
                TsOutputRelative = @"react-app/src/api",
                ReactViewsRelative = @"react-app/src/views",
                ReactStoresRelative = @"react-app/src/stores"
            };

            // The "Api" service is registered once per instance, so every model build includes it.
            _global.Services.Add(new ServiceContext("Api", @"Services/App.Api/App.Api.csproj")
            {
                ManagersRelative = @"Services/App.Api/Managers",
                EnginesRelative = @"Services/App.Api/Engines",
                AccessorsRelative = @"Services/App.Api/Accessors",
                UtilitiesRelative = @"Services/App.Api/Utilities"
            });

        }

        /// <summary>
        /// Builds a key from the project id and environment name, for example "&lt;guid&gt;_dev"
        /// for envName "dev".
        /// </summary>
        private string GetEnvKey(Guid projectId, string envName) => $"{projectId}_{envName}";

        [RequireAuthenticated]
        public async Task<OperationResultDto> StoreUserGiteaToken(StoreGiteaUserTokenRequestDto request)
        {
            try
            {
                // The user id is passed as its string form, so the token is stored under that text
                // key.
                SecureLocalStorage.SaveGiteaPassword(request.UserId.ToString(), request.Token);
                return new OperationResultDto
                {
                    Success = true,
                    Message = "Gitea token saved successfully."
                };
            }
            catch (Exception ex)
            {
                // Any storage failure is rethrown as a new exception whose message carries the
                // original text.
                throw new Exception($"Error saving Gitea token: {ex.Message}");
            }
        }

        [RequireAuthenticated]
        public async Task<SupabaseTokenDto> GetUserSupabaseToken(UserIdDto dto)
        {
            {
                try
                {
                    var supabaseTokenDto = SecureLocalStorage.GetSupabaseToken(dto.UserId);
                    // A missing entry yields a DTO with a null Token instead of an error, so
                    // callers must check Token.
                    if (supabaseTokenDto == null)
                    {
                        return new SupabaseTokenDto
                        {
                            Token = null
                        };
                    }
                    else
                    {                     
                        // Only the Pat value of the stored entry is returned to the caller.
                        return new SupabaseTokenDto
                        {
                            Token = supabaseTokenDto.Pat
                        };
                    }          
                }
                catch (Exception ex)
                {
                    throw new Exception($"Error retrieving Supabase token: {ex.Message}");
                }
            }
        }

        [RequireAuthenticated]
        public async Task<OperationResultDto> GetArchitectureModel(ReadArchitectureModelRequestDto request)
        {
            try
            {
                // find the root project directory
                _global.RootDir = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                // The workspace has to be ready before the model is built from it.
                await _roslyn.EnsureWorkspaceForRoot(_global.GetSolutionFullPath());
                // Ensure Local service & projects are discoverable (optional)
                AddOptionalLocalProjectIfExists(_global);

                // The Local service is added first so the model built here includes it when
                // present.
                var model = await _roslyn.BuildArchitectureModelAsync(_global);
                var reactRoot = Path.Combine(_global.RootDir, _global.ReactRootRelative, "src");
                // React files are read from react-app/src under the root and added into the same
                // model instance.
                await _frontEnd.CollectReactFilesAsync(reactRoot, model);

                // The model is wrapped in a DTO and sent to
                // SystemContextManager.UpdateArchitectureModel, with the project id as a string;
                // the cloud result is returned as is.
                return await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                    "SystemContextManager",
                    "UpdateArchitectureModel",
                    new UpdateArchitectureModelRequestDto
                    {
                        ProjectId = request.ProjectId.ToString(),
                        ArchitectureModelDto = new ArchitectureModelDto(model)
                    },
                    false);
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception, unlike the token methods.
                throw new Exception($"Failed to build architecture model", ex);
            }
        }

        private void AddOptionalLocalProjectIfExists(GlobalSystemContext global)
        {
            // relative path relative to RootDir
            var localProjRelative = @"Services/App.Local/App.Local.csproj";
            // The path is joined to the RootDir set for the current request.
            var localAbsolute = Path.Combine(global.RootDir, localProjRelative);
            // If App.Local.csproj is absent, the Services list is left unchanged.
            if (File.Exists(localAbsolute))
            {
                // ensure Services list contains final service "Local"
                if (!global.Services.Any(s => s.Name.Equals("Local", StringComparison.OrdinalIgnoreCase)))
                {
                    // The name check is case-insensitive, so repeated calls on the shared context
                    // add at most one "Local" entry.
                    var svcCtx = new ServiceContext("Local", localProjRelative)
                    {
                        ManagersRelative = @"Services/App.Local/Managers",
                        EnginesRelative = @"Services/App.Local/Engines",
                        AccessorsRelative = @"Services/App.Local/Accessors",
                        UtilitiesRelative = @"Services/App.Local/Utilities"
                    };
                    global.Services.Add(svcCtx);
                }
            }
        }

 
    }

}
