/*
 * Serves a coding workspace on the local machine. Authenticated endpoints read and change files in
 * a project's working tree, report git changes and diffs, commit and push, manage config values,
 * search code and add packages. Most endpoints map a project name to a root folder through
 * ProjectPathHelper, check that relative paths stay under that root, and act on disk. After C#
 * sources change, they rebuild Enums.ts, AppDtos.ts or the *Manager.ts files from Roslyn models.
 * The single GlobalSystemContext in _global is shared across calls: code that reads layout paths
 * from it first sets RootDir, calls AddOptionalLocalProjectIfExists and, where Roslyn is used,
 * EnsureWorkspaceForRoot. Task data such as config diffs and chat threads goes through named cloud
 * manager calls.
 */
using System.Collections.Concurrent;
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities;
using App.Local.Utilities.Helpers;
using Contracts.Domain.Logic.CodeSystemContext;
using App.ServiceInvoker.Attributes;
using Contracts.Domain.Database;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Domain.Logic.CSharp;
using Contracts.Dto;
using Contracts.Dto.RepoFs;
using Contracts.Dto.Tasks;
using Services.Contracts.Dto;
using Microsoft.AspNetCore.Http;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using App.Local.Utilities.I18n;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Editing;
using System.Linq.Expressions;
using LibGit2Sharp;

namespace App.Local.Managers
{
    /// <summary>
    /// Holds no per-request state apart from the shared _global context. Each public method marked
    /// RequireAuthenticated is an endpoint. GenerateForFileAsync is public without that attribute,
    /// and it is also called internally after every single-file change so the generated TypeScript
    /// follows the C# sources.
    /// </summary>
    public class CodingManager : App.ServiceInvoker.Interfaces.IManagerService
    {
        private readonly App.Local.Engines.CodeGenEngine _codeGen;
        private readonly App.Local.Engines.DirectoryEngine _directoryEngine;
        /// <summary>
        /// Roslyn access. EnsureWorkspaceForRoot is called with the solution path before project
        /// files are read for code generation or for the architecture model.
        /// </summary>
        private readonly RoslynProjectAccessor _roslyn;
        /// <summary>
        /// The solution layout shared by every call on this instance. Each method that needs it
        /// overwrites RootDir, and its Services list only grows, so code that reads it must set
        /// RootDir first.
        /// </summary>
        private readonly Contracts.Domain.Logic.CodeSystemContext.GlobalSystemContext _global;
        private readonly ArchitectureEngine _architectureEngine;
        private readonly FileSystemAccessor _fileSystemAccessor;
        /// <summary>
        /// Calls named manager methods remotely. Projects, tasks, users, chat threads and task
        /// config diffs are all read or written through it.
        /// </summary>
        private readonly CloudServiceAccessor _cloudServiceAccessor;
        /// <summary>
        /// Supplies the current user id; CommitAndPushChanges refuses to run without one.
        /// </summary>
        private readonly App.Local.Utilities.LocalUserContextService _userContext;
        /// <summary>
        /// Git operations on the project folder: change maps, diffs, staging, commit, push and
        /// discarding back to the fork point from main.
        /// </summary>
        private readonly LocalGitRepositoryAccessor _gitAccessor;
        private readonly FileTextEngine _fileTextEngine;
        private readonly SourceControlEngine _sourceControlEngine;
        private readonly PackageManagementEngine _packageEngine;
        /// <summary>
        /// Reads and writes config keys and values in the project's files for UpdateConfigAsync.
        /// </summary>
        private readonly ConfigEngine _configEngine;
        /// <summary>
        /// Applies unified-diff text to file content. UpdateFile and both batched file paths use
        /// it, and any exception it throws surfaces as that operation's error message.
        /// </summary>
        private readonly Engines.UnifiedDiffEngine _diffEngine;
        private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Creates the localizer for user-facing messages; most endpoints create one per call
        /// before building their result.
        /// </summary>
        private readonly App.Local.Utilities.I18n.LocalizerFactory _localizerFactory;

        /// <summary>
        /// Stores the injected collaborators and builds the default layout. Every layout path is
        /// relative to a project root that is not known yet, so _global starts with an empty root
        /// and each request fills RootDir in later.
        /// </summary>
        public CodingManager(
            App.Local.Engines.CodeGenEngine codeGen,
            App.Local.Engines.DirectoryEngine directoryEngine,
            RoslynProjectAccessor roslyn,
            App.Local.Engines.ArchitectureEngine architectureEngine,
            App.Local.Accessors.FileSystemAccessor fileSystemAccessor,
            App.Local.Accessors.CloudServiceAccessor cloudServiceAccessor,
            App.Local.Utilities.LocalUserContextService userContext,
            App.Local.Accessors.LocalGitRepositoryAccessor gitAccessor,
            App.Local.Engines.FileTextEngine fileTextEngine,
            App.Local.Engines.SourceControlEngine sourceControlEngine,
            App.Local.Engines.ConfigEngine configEngine,
            App.Local.Engines.UnifiedDiffEngine diffEngine,
            App.Local.Engines.PackageManagementEngine packageEngine,
            Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor,
            App.Local.Utilities.I18n.LocalizerFactory localizerFactory)
        {
            _codeGen = codeGen;
            _directoryEngine = directoryEngine;
            _roslyn = roslyn;
            _architectureEngine = architectureEngine;
            _fileSystemAccessor = fileSystemAccessor;
            _cloudServiceAccessor = cloudServiceAccessor;
            _fileTextEngine = fileTextEngine;
            // PathUtility.CombineAndNormalize joins the segments of each layout path. For example,
            // the TS output folder is react-app, src and api joined, which IsGeneratedTsFile later
            // compares request paths against.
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
            _userContext = userContext;
            _gitAccessor = gitAccessor;
            _packageEngine = packageEngine;

            // Registers the Api service so that its Managers, Engines, Accessors and Utilities
            // folders under Services/App.Api are known to change grouping and TypeScript
            // regeneration. The Local service is added later, and only when its csproj exists.
            _global.Services.Add(new ServiceContext(
                name: "Api",
                csProjRelative: PathUtility.CombineAndNormalize("Services", "App.Api", "App.Api.csproj"))
            {
                ManagersRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Managers"),
                EnginesRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Engines"),
                AccessorsRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Accessors"),
                UtilitiesRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Utilities")
            });
            _sourceControlEngine = sourceControlEngine;
            _configEngine = configEngine;
            _diffEngine = diffEngine;
            _httpContextAccessor = httpContextAccessor;
            _localizerFactory = localizerFactory;
        }

        #region Chat

        /// <summary>
        /// Starts a coding chat thread in the cloud and, when a task id is given, links the new
        /// thread to that task. The chat response is returned unchanged.
        /// </summary>
        [RequireAuthenticated]
        public async Task<InitiateChatResponseDto> InitiateChat(InitiateCodingChatDto request)
        {
            var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);

            // ChatManager creates the thread. AgentType is fixed to Coding whatever the request
            // holds.
            var response = await _cloudServiceAccessor.InvokeCloudMethodAsync<InitiateChatResponseDto>(
                managerName: "ChatManager",
                methodName: "InitiateChat",
                requestPayload: new InitiateChatRequestDto
                {
                    ProjectId = request.ProjectId,
                    AgentType = AgentType.Coding,
                    TaskId = request.TaskId
                });

            // Guid.Parse on the returned ThreadId throws a FormatException if the value is not a
            // GUID. Nothing here catches it, so the caller sees the exception after the thread was
            // already created.
            if (request.TaskId.HasValue)
            {
                await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                    managerName: "TaskManager",
                    methodName: "AddThreadToTask",
                    requestPayload: new Contracts.Dto.AddThreadToTaskRequestDto
                    {
                        ProjectId = request.ProjectId,
                        ThreadId = Guid.Parse(response.ThreadId),
                        TaskId = request.TaskId.Value
                    });
            }

            return response;
        }

        #endregion

        #region Config Management

        /// <summary>
        /// Returns the project's config values merged with the pending changes of one task, so a
        /// task sees the configs as they would be after its diffs apply.
        /// </summary>
        [RequireAuthenticated]
        public async Task<GetAllConfigsResponseDto> GetAllConfigsAsync(GetAllConfigsRequestDto request)
        {
            var project = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>(
               managerName: "ProjectManager",
               methodName: "GetProjectFull",
               requestPayload: new ProjectIdDto
               {
                   ProjectId = request.ProjectId
               });

            // Keys on the (Name, Type) pair, so one name can exist once per config type.
            // ToDictionary throws ArgumentException if the project returns two entries with the
            // same pair. Secret entries carry their SecretId but a null Value.
            var configMap = project.ConfigValues
                .ToDictionary(
                    c => (c.Name, c.Type),
                    c => new ConfigItemDto
                    {
                        Name = c.Name,
                        Value = c.IsSecret ? null : c.Value,
                        Type = c.Type,
                        IsSecret = c.IsSecret,
                        SecretId = c.SecretId,
                        Description = c.Description
                    });

            // Task diffs are replayed in list order over the project map. Example: the project has
            // (ApiUrl, EnvSettings) = a. Diffs EditConfig ApiUrl = b, then DeleteConfig ApiUrl,
            // leave no ApiUrl entry; AddConfig then EditConfig leave the last value. A TaskId that
            // is not a GUID makes Guid.Parse throw.
            if (!string.IsNullOrWhiteSpace(request.TaskId))
            {
                var task = await _cloudServiceAccessor.InvokeCloudMethodAsync<PlannedTaskDto>(
                    managerName: "TaskManager",
                    methodName: "GetTask",
                    requestPayload: new TaskRequestDto
                    {
                        ProjectId = request.ProjectId,
                        TaskId = Guid.Parse(request.TaskId)
                    });

                if (task.ConfigDiffs != null)
                {
                    foreach (var diff in task.ConfigDiffs)
                    {
                        var key = (diff.Value.Name, diff.Value.Type);
                        // Operations other than add, edit and delete match no case and leave the
                        // map unchanged.
                        switch (diff.Operation)
                        {
                            case ConfigDiffOperation.AddConfig:
                            case ConfigDiffOperation.EditConfig:
                                configMap[key] = new ConfigItemDto
                                {
                                    Name = diff.Value.Name,
                                    Value = diff.Value.IsSecret ? null : diff.Value.Value,
                                    Type = diff.Value.Type,
                                    IsSecret = diff.Value.IsSecret,
                                    SecretId = diff.Value.SecretId,
                                    Description = diff.Value.Description
                                };
                                break;
                            case ConfigDiffOperation.DeleteConfig:
                                configMap.Remove(key);
                                break;
                        }
                    }
                }
            }

            // Dictionary enumeration order is not specified, so callers should not depend on the
            // order of the returned list.
            var configs = configMap.Values.ToList();

            return new GetAllConfigsResponseDto
            {
                Configs = configs
            };
        }

        /// <summary>
        /// Writes one config change into the project's files through ConfigEngine. When a task id
        /// is present, it also records the same change as a task config diff in the cloud. The
        /// response reports success once the files are written; the result of the task diff call is
        /// not read, and its exceptions are caught.
        /// </summary>
        [RequireAuthenticated]
        public async Task<OperationResultDto> UpdateConfigAsync(UpdateConfigRequestDto request)
        {
            var t = await _localizerFactory.CreateAsync();
            var project = await _cloudServiceAccessor.InvokeCloudMethodAsync<Contracts.Domain.Database.Project>(
                managerName: "ProjectManager",
                methodName: "GetProjectFull",
                requestPayload: new ProjectIdDto
                {
                    ProjectId = request.ProjectId
                });

            // The full project is fetched first because the files live under a root derived from
            // the project name, not from the id.
            var projectRoot = ProjectPathHelper.GetProjectRoot(project.Name);

            // The existing entry is looked up only to keep its description when the request omits
            // one. A null ConfigValues list counts as no match.
            var existing = project.ConfigValues?.FirstOrDefault(c => c.Name == request.Name && c.Type == request.Type);
            var description = request.Description ?? existing?.Description;

            // The ConfigValue handed to ConfigEngine carries the key, type, secret flag and
            // description, but its value is always null. The value to write is passed to
            // SetConfigValueInFiles separately.
            var configValue = new ConfigValue(
                name: request.Name,
                type: request.Type,
                value: null,
                isSecret: request.IsSecret,
                secretId: null,
                description: description);

            // Secret text is kept aside only for the cloud diff; no branch below passes it to the
            // file writers.
            var secretValue = request.IsSecret ? request.Value : null;
            var updatedValue = request.Value;
            // EnvSettings values are converted with EnvStringConverter before both the file write
            // and the task diff, so the diff records the converted form.
            if (request.Type == ConfigType.EnvSettings)
            {
                updatedValue = Local.Utilities.EnvStringConverter.ToEnvSafeString(updatedValue);
            }

            // Three branches. Delete removes the key from the files and records a null value. A
            // secret writes a null value into the files and then calls UpsertConfigKeyInFiles. A
            // plain value is written and then upserted. In both write branches, Set runs before
            // Upsert.
            if (request.Operation == ConfigDiffOperation.DeleteConfig)
            {
                _configEngine.DeleteConfigKeyFromFiles(projectRoot, configValue);
                updatedValue = null;
            }
            else if (request.IsSecret)
            {
                _configEngine.SetConfigValueInFiles(projectRoot, configValue, null);
                _configEngine.UpsertConfigKeyInFiles(projectRoot, configValue);
                updatedValue = null;
            }
            else
            {
                _configEngine.SetConfigValueInFiles(projectRoot, configValue, updatedValue);
                _configEngine.UpsertConfigKeyInFiles(projectRoot, configValue);
            }

            // Guid.Empty counts as no task. The diff carries ConfigValue for a plain config or
            // SecretValue for a secret that is not being deleted, never both. For a secret delete,
            // both are null.
            if (request.TaskId.HasValue && request.TaskId.Value != Guid.Empty)
            {
                var diffRequest = new AddConfigDiffToTaskRequestDto
                {
                    ProjectId = request.ProjectId,
                    TaskId = request.TaskId.Value,
                    Operation = request.Operation,
                    ConfigName = request.Name,
                    Description = description,
                    Type = request.Type,
                    ConfigValue = request.IsSecret ? null : updatedValue,
                    SecretValue = request.IsSecret && request.Operation != ConfigDiffOperation.DeleteConfig ? secretValue : null,
                    IsSecret = request.IsSecret
                };

                try
                {
                    var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                        managerName: "TaskManager",
                        methodName: "AddConfigDiffToTask",
                        requestPayload: diffRequest);
                }
                catch(Exception)
                {

                }
            }

            return new OperationResultDto
            {
                Success = true,
                Message = t.T(LocalStringKey.Coding_ConfigUpdated)
            };
        }

        #endregion Config Management

        #region Gitea Repo Integration
        /// <summary>
        /// Stages every change in the project's working tree, commits it with the author named in
        /// the request, and pushes the current branch when the user has a stored git password. Any
        /// exception, including the argument and user checks, becomes a failure result that carries
        /// the exception's message.
        /// </summary>
        [RequireAuthenticated]
        public async Task<OperationResultDto> CommitAndPushChanges(CommitChangesRequestDto request)
        {
            var t = await _localizerFactory.CreateAsync();
            try
            {
                if (request is null)
                {
                    throw new ArgumentNullException(nameof(request));
                }

                var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);

                if (!_userContext.UserId.HasValue)
                {
                    throw new InvalidOperationException(t.T(LocalStringKey.Coding_AuthenticatedUserNotFoundForCommit));
                }

                // The user record is fetched before anything is staged, so a failing lookup leaves
                // the working tree untouched. Its GiteaUsername is the name used for the push.
                var user = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserDto>(
                    managerName: "UserManager",
                    methodName: "GetUserByIdAsync",
                    requestPayload: new UserIdDto
                    {
                        UserId = _userContext.UserId.ToString()
                    });

                // A null or blank password skips the push but still returns success, so the commit
                // stays local.
                var password = await _sourceControlEngine.GetUserGitPassword(_userContext.UserId.Value);

                // Staging runs before the commit, and the commit records whatever is staged at
                // that point.
                _gitAccessor.StageAll(basePath);
                _gitAccessor.Commit(basePath, request.CommitMessage, request.AuthorName, request.AuthorEmail);

                if (!string.IsNullOrWhiteSpace(password))
                {
                    var currentBranch = _gitAccessor.GetCurrentBranch(basePath);
                    _gitAccessor.Push(basePath, currentBranch, user.GiteaUsername, password);
                }

                return new OperationResultDto
                {
                    Success = true,
                    Message = t.T(LocalStringKey.Coding_ChangesCommittedSuccessfully)
                };
            }
            catch (Exception ex)
            {
                return new OperationResultDto
                {
                    Success = false,
                    Message = ex.Message
                };
            }
        }

        #endregion

        #region File Tree
        /// <summary>
        /// Builds the full file tree for a project and marks each file with its git change state.
        /// It also sets the shared RootDir to this project and registers the Local service if
        /// present, although the tree itself is built from basePath alone.
        /// </summary>
        [RequireAuthenticated]
        public async Task<FileTreeDirectoryDto> GetProjectFileTreeAsync(GetProjectFileTreeRequestDto request)
        {
            var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);

            _global.RootDir = basePath;
            AddOptionalLocalProjectIfExists(_global);

            // ParseDirectory takes the folder to scan and the root that paths are made relative
            // to; here both are the project root.
            var rootNode = _directoryEngine.ParseDirectory(basePath, basePath);
            var dtoTree = _architectureEngine.GetDtoFromDirectory(rootNode);

            // The git change map is applied after the DTO tree exists, and MarkChangeFiles returns
            // the tree that is sent back.
            var changedMap = _gitAccessor.GetChangedFileMap(basePath);
            return _architectureEngine.MarkChangeFiles(dtoTree, changedMap);
        }

        /// <summary>
        /// Works like GetProjectFileTreeAsync but can scan a subfolder. Paths in the result are
        /// still relative to the project root, because basePath is passed as the second argument to
        /// ParseDirectory.
        /// </summary>
        [RequireAuthenticated]
        public async Task<FileTreeDirectoryDto> GetProjectFileTreeAtAsync(GetProjectFileTreeAtRequestDto request)
        {
            var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);

            _global.RootDir = basePath;
            AddOptionalLocalProjectIfExists(_global);

            var scanRoot = basePath;
            // BaseDirectory is used only if it resolves strictly below the project root. Example
            // with root /p: 'src' gives /p/src and is scanned. '../q' gives /q and '.' gives /p
            // itself; both fail the prefix test, so the whole root is scanned instead and no error
            // is raised.
            if (!string.IsNullOrWhiteSpace(request.BaseDirectory))
            {
                var candidate = Path.GetFullPath(Path.Combine(basePath, request.BaseDirectory));
                if (candidate.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    scanRoot = candidate;
                }
            }

            var rootNode = _directoryEngine.ParseDirectory(scanRoot, basePath);
            var dtoTree = _architectureEngine.GetDtoFromDirectory(rootNode);

            var changedMap = _gitAccessor.GetChangedFileMap(basePath);
            return _architectureEngine.MarkChangeFiles(dtoTree, changedMap);
        }

        /// <summary>
        /// Renders a folder tree as indented plain text. It neither touches _global nor reads git
        /// state.
        /// </summary>
        [RequireAuthenticated]
        public async Task<GetStructuredPlainTextFileTreeResponseDto> GetStructuredPlainTextFileTreeAt(GetProjectFileTreeAtRequestDto request)
        {
            var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);

            // Uses the same strictly-below-root rule as GetProjectFileTreeAtAsync; any other
            // BaseDirectory falls back to the project root.
            var scanRoot = basePath;
            if (!string.IsNullOrWhiteSpace(request.BaseDirectory))
            {
                var candidate = Path.GetFullPath(Path.Combine(basePath, request.BaseDirectory));
                if (candidate.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    scanRoot = candidate;
                }
            }

            var rootNode = _directoryEngine.ParseDirectory(scanRoot, basePath);
            var sb = new System.Text.StringBuilder();
            // The first line is always '/', even when a subfolder was scanned, and children start
            // at indent level 1.
            sb.AppendLine("/");
            // At each level, writes subfolders before files, each group sorted ordinal
            // ignore-case, with two spaces per level and a trailing slash on folders. Example: a
            // root holding folder src, which holds b.ts, and file A.md gives '/', '  src/', '
            // b.ts', '  A.md', one per line.
            void Walk(Contracts.Domain.Database.DirectoryNode node, int indentLevel)
            {
                var indent = new string(' ', indentLevel * 2);
                foreach (var sub in node.Subdirectories.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
                {
                    sb.Append(indent).Append(sub.Name).AppendLine("/");
                    Walk(sub, indentLevel + 1);
                }
                foreach (var file in node.Files.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                {
                    sb.Append(indent).AppendLine(file.Name);
                }
            }
            Walk(rootNode, 1);
            // TrimEnd drops the final newline, so the text ends on the last entry.
            return new GetStructuredPlainTextFileTreeResponseDto
            {
                PlainTextTree = sb.ToString().TrimEnd()
            };
        }

        /// <summary>
        /// Builds a tree filtered through the architecture model rather than the raw folders.
        /// RootDir is set before GetSolutionFullPath is called, and the Roslyn workspace is ensured
        /// before the architecture model is built from the parsed folders and _global.
        /// </summary>
        [RequireAuthenticated]
        public async Task<FileTreeDirectoryDto> GetProjectFileTreeFocusedAsync(GetProjectFileTreeRequestDto request)
        {
            var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            _global.RootDir = basePath;
            AddOptionalLocalProjectIfExists(_global);

            await _roslyn.EnsureWorkspaceForRoot(_global.GetSolutionFullPath());

            var rootNode = _directoryEngine.ParseDirectory(basePath, basePath);
            var architecture = _architectureEngine.GetArchitectureModelFromDirectory(rootNode, _global);

            // The focused tree comes from the model and basePath. Git change marks are applied
            // afterwards, just as in the plain tree.
            var focusedTree = _architectureEngine.GetProjectFileTreeFromArchitectureModel(architecture, basePath);

            var changedMap = _gitAccessor.GetChangedFileMap(basePath);
            return _architectureEngine.MarkChangeFiles(focusedTree, changedMap);
        }

        /// <summary>
        /// Decides which changed files are left out of diff and change listings: the root .env,
        /// react-app/.env, and any appsettings*.json under services/. Matching ignores case after
        /// backslashes become slashes and leading slashes are dropped. Examples:
        /// 'Services\App.Api\appsettings.Development.json' gives true; 'react-app/src/.env' gives
        /// false, because only the two exact .env paths count. Null or blank gives false.
        /// </summary>
        private static bool IsGeneratedConfigFileDiff(string? relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return false;
            }

            var normalized = relativePath.Replace('\\', '/').TrimStart('/');
            var lower = normalized.ToLowerInvariant();
            var fileName = lower.Split('/').LastOrDefault() ?? string.Empty;

            if (lower == ".env" || lower == "react-app/.env")
            {
                return true;
            }

            if (lower.StartsWith("services/") &&
                fileName.StartsWith("appsettings") &&
                fileName.EndsWith(".json"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Finds the project folder from a name, or from an id when the name is blank; the name
        /// wins when both are given. The id path costs a GetProjectFull call. A missing or
        /// Guid.Empty id, or a project without a name, ends in ArgumentException.
        /// </summary>
        private async Task<string> ResolveProjectRootAsync(string? projectName, Guid? projectId)
        {
            if (!string.IsNullOrWhiteSpace(projectName))
            {
                return ProjectPathHelper.GetProjectRoot(projectName);
            }

            if (projectId.HasValue && projectId.Value != Guid.Empty)
            {
                var project = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>(
                    managerName: "ProjectManager",
                    methodName: "GetProjectFull",
                    requestPayload: new ProjectIdDto
                    {
                        ProjectId = projectId.Value
                    });

                if (!string.IsNullOrWhiteSpace(project?.Name))
                {
                    return ProjectPathHelper.GetProjectRoot(project.Name);
                }
            }

            throw new ArgumentException("Project name is required.", nameof(projectName));
        }

        /// <summary>
        /// Returns the task's config diffs or an empty list, and never throws. Missing or
        /// Guid.Empty ids, a null task, null ConfigDiffs and any exception from the cloud call all
        /// give an empty list, so the listing endpoints still return their file data.
        /// </summary>
        private async Task<List<ConfigDiffDto>> TryGetTaskConfigDiffsAsync(Guid? projectId, Guid? taskId)
        {
            if (!projectId.HasValue || projectId.Value == Guid.Empty ||
                !taskId.HasValue || taskId.Value == Guid.Empty)
            {
                return new List<ConfigDiffDto>();
            }

            try
            {
                var task = await _cloudServiceAccessor.InvokeCloudMethodAsync<PlannedTaskDto>(
                    managerName: "TaskManager",
                    methodName: "GetTask",
                    requestPayload: new TaskRequestDto
                    {
                        ProjectId = projectId.Value,
                        TaskId = taskId.Value
                    });

                return task?.ConfigDiffs?.ToList() ?? new List<ConfigDiffDto>();
            }
            catch
            {
                return new List<ConfigDiffDto>();
            }
        }

        /// <summary>
        /// Returns the git diff of the whole working tree, minus the generated config files, with
        /// the task's config diffs attached so file and config changes arrive together.
        /// </summary>
        [RequireAuthenticated]
        public async Task<GetDiffsResponseDto> GetCurrentDiffs(GetDiffsRequestDto request)
        {
            var basePath = await ResolveProjectRootAsync(request.ProjectName, request.ProjectId);
            var response = _gitAccessor.GetDiff(basePath);
            response.FileDiffs = response.FileDiffs.Where(d => !IsGeneratedConfigFileDiff(d.RelativePath)).ToList();
            response.ConfigDiffs = await TryGetTaskConfigDiffsAsync(request.ProjectId, request.TaskId);
            return response;
        }

        /// <summary>
        /// Lists changed paths sorted ordinal ignore-case, with generated config files removed,
        /// plus the task's config diffs.
        /// </summary>
        [RequireAuthenticated]
        public async Task<ListChangedFilesResponseDto> ListChangedFiles(ListChangedFilesRequestDto request)
        {
            var basePath = await ResolveProjectRootAsync(request.ProjectName, request.ProjectId);

            var changedMap = _gitAccessor.GetChangedFileMap(basePath);
            var response = new ListChangedFilesResponseDto
            {
                ChangedFiles = changedMap
                    .OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
                    .Where(kvp => !IsGeneratedConfigFileDiff(kvp.Key))
                    .Select(kvp => new ChangedFileDto
                    {
                        RelativePath = kvp.Key,
                        DiffType = kvp.Value
                    })
                    .ToList()
            };

            response.ConfigDiffs = await TryGetTaskConfigDiffsAsync(request.ProjectId, request.TaskId);
            return response;
        }

        /// <summary>
        /// Groups changed files into a two-level tree, 'Front End' and 'Back End', each split into
        /// sections by the folder a file sits under. The folder prefixes come from _global, so
        /// RootDir and the optional Local service are set first. With Local present, its Managers,
        /// Engines, Accessors and Utilities folders are recognised as well.
        /// </summary>
        [RequireAuthenticated]
        public async Task<FileTreeDirectoryDto> GetChangedFilesGroupedTree(GetDiffsRequestDto request)
        {
            var basePath = await ResolveProjectRootAsync(request.ProjectName, request.ProjectId);
            _global.RootDir = basePath;
            AddOptionalLocalProjectIfExists(_global);
            var changedMap = _gitAccessor.GetChangedFileMap(basePath);

            // Prefixes are normalised to forward slashes with no leading slash, so they compare
            // with the normalised git paths. A blank prefix never matches, because
            // PathMatchesDirectory rejects it.
            var viewPrefix = NormalizeRepositoryPath(_global.ReactViewsRelative);
            var componentPrefix = NormalizeRepositoryPath(_global.ReactComponentsRelative);
            var storePrefix = NormalizeRepositoryPath(_global.ReactStoresRelative);
            var managerPrefixes = _global.Services
                .Select(s => NormalizeRepositoryPath(s.ManagersRelative))
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .ToList();
            var enginePrefixes = _global.Services
                .Select(s => NormalizeRepositoryPath(s.EnginesRelative))
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .ToList();
            var accessorPrefixes = _global.Services
                .Select(s => NormalizeRepositoryPath(s.AccessorsRelative))
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .ToList();
            var utilityPrefixes = _global.Services
                .Select(s => NormalizeRepositoryPath(s.UtilitiesRelative))
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .ToList();

            // The constructor places Enums, Logic and Database under Services/Contracts.Domain.
            // Any match among these prefixes gives the same 'Contracts' section, so overlap
            // between them has no effect. Distinct only removes exact repeats.
            var contractPrefixes = new List<string>
            {
                NormalizeRepositoryPath(_global.ContractsDomainDirRelative),
                NormalizeRepositoryPath(_global.DtosDirRelative),
                NormalizeRepositoryPath(_global.EnumsDirRelative),
                NormalizeRepositoryPath(_global.LogicDirRelative),
                NormalizeRepositoryPath(_global.DatabaseDirRelative)
            }.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // Section names double as bucket keys. 'Other' is shared by both sides, and which side
            // it lands on is decided per file.
            const string viewsSection = "Views";
            const string componentsSection = "Components";
            const string storesSection = "Stores";
            const string frontOther = "Other";

            // The order of backSectionOrder is also the display order of the Back End sections.
            var backSectionOrder = new[]
            {
                "Managers",
                "Engines",
                "Accessors",
                "Utilities",
                "Contracts",
                "Other"
            };

            var frontBuckets = new[] { viewsSection, componentsSection, storesSection, frontOther }
                .ToDictionary(b => b, _ => new List<FileTreeFileDto>(), StringComparer.OrdinalIgnoreCase);

            var backBuckets = backSectionOrder.ToDictionary(b => b, _ => new List<FileTreeFileDto>(), StringComparer.OrdinalIgnoreCase);

            // Each file takes the first matching section in ClassifyChangedPath's order. Examples:
            // 'react-app/src/views/Home.tsx' goes to Front End/Views and
            // 'Services/App.Api/Engines/X.cs' to Back End/Engines. 'react-app/package.json'
            // matches no prefix and, being under react-app/, goes to Front End/Other.
            // 'Services/App.Api/Program.cs' goes to Back End/Other.
            foreach (var file in changedMap)
            {
                var filePath = file.Key;
                if (IsGeneratedConfigFileDiff(filePath)) continue;
                var normalizedFile = NormalizeRepositoryPath(filePath);
                var section = ClassifyChangedPath(normalizedFile, viewPrefix, componentPrefix, storePrefix, managerPrefixes, enginePrefixes, accessorPrefixes, utilityPrefixes, contractPrefixes);

                var isFrontendFile = normalizedFile.StartsWith("react-app/", StringComparison.OrdinalIgnoreCase)
                    || normalizedFile.Equals("react-app", StringComparison.OrdinalIgnoreCase);

                Dictionary<string, List<FileTreeFileDto>> targetBuckets;
                if (section is viewsSection or componentsSection or storesSection)
                {
                    targetBuckets = frontBuckets;
                }
                else if (section is "Managers" or "Engines" or "Accessors" or "Utilities" or "Contracts")
                {
                    targetBuckets = backBuckets;
                }
                else
                {
                    targetBuckets = isFrontendFile ? frontBuckets : backBuckets;
                    section = frontOther;
                }

                // Both bucket maps are seeded with every section name this loop can assign, so
                // this branch creates a list only if a new section name is introduced.
                if (!targetBuckets.TryGetValue(section, out var bucketFiles))
                {
                    bucketFiles = new List<FileTreeFileDto>();
                    targetBuckets[section] = bucketFiles;
                }

                // Name is the last path segment; FilePath keeps the git key exactly as it came.
                var fileName = normalizedFile.Split('/').LastOrDefault() ?? normalizedFile;
                bucketFiles.Add(new FileTreeFileDto
                {
                    Name = fileName,
                    FilePath = filePath,
                    DiffState = file.Value
                });
            }

            var root = new FileTreeDirectoryDto
            {
                Name = "Changed Files"
            };

            // Adds one top-level group with its non-empty sections in the given order, files
            // sorted by FilePath ignoring case. A group with no files is left out, so an unchanged
            // tree is just the 'Changed Files' root with no children.
            void AddSection(string sectionName, Dictionary<string, List<FileTreeFileDto>> sectionBucketMap, string[] ordered)
            {
                var directory = new FileTreeDirectoryDto
                {
                    Name = sectionName
                };

                foreach (var b in ordered)
                {
                    if (!sectionBucketMap.TryGetValue(b, out var sectionFiles) || sectionFiles.Count == 0)
                    {
                        continue;
                    }

                    directory.Subdirectories.Add(new FileTreeDirectoryDto
                    {
                        Name = b,
                        Files = sectionFiles.OrderBy(f => f.FilePath, StringComparer.OrdinalIgnoreCase).ToList()
                    });
                }

                if (directory.Subdirectories.Count > 0)
                {
                    root.Subdirectories.Add(directory);
                }
            }

            AddSection("Front End", frontBuckets, new[] { viewsSection, componentsSection, storesSection, frontOther });
            AddSection("Back End", backBuckets, backSectionOrder);

            return root;
        }

        /// <summary>
        /// Returns unified diffs for the requested paths only. Generated config files are filtered
        /// out of request.FilePaths in place before git is asked, so they never produce a diff,
        /// even when named explicitly.
        /// </summary>
        [RequireAuthenticated]
        public async Task<GetDiffsResponseDto> GetFileDiffs(GetFileDiffsRequestDto request)
        {
            var basePath = await ResolveProjectRootAsync(request.ProjectName, request.ProjectId);

            request.FilePaths = request.FilePaths.Where(p => !IsGeneratedConfigFileDiff(p)).ToList();
            var diffs = _gitAccessor.GetUnifiedDiffsForFiles(basePath, request.FilePaths);
            diffs.ConfigDiffs = await TryGetTaskConfigDiffsAsync(request.ProjectId, request.TaskId);
            return diffs;
        }

        private List<string> GetSearchableFiles(string projectRoot)
        {
            var searchRoots = new List<string>();

            var reactSrc = Path.Combine(projectRoot, "react-app", "src");
            if (Directory.Exists(reactSrc))
            {
                searchRoots.Add(reactSrc);
            }

            var services = Path.Combine(projectRoot, "Services");
            if (Directory.Exists(services))
            {
                searchRoots.Add(services);
            }

            return searchRoots
                .SelectMany(root => Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories))
                .Where(path => !path.Contains($"{Path.DirectorySeparatorChar}.git{Path.DirectorySeparatorChar}"))
                .Where(path => !path.Contains($"{Path.DirectorySeparatorChar}node_modules{Path.DirectorySeparatorChar}"))
                .Where(path => AllowedExtensions.Contains(Path.GetExtension(path)))
                .ToList();
        }

        private IEnumerable<(string FilePath, int LineNumber, string Content)> FindMatchesInFiles(
            List<string> files,
            string find)
        {
            foreach (var filePath in files)
            {
                var lineNumber = 0;
                foreach (var line in File.ReadLines(filePath))
                {
                    lineNumber++;
                    if (string.IsNullOrEmpty(find))
                    {
                        continue;
                    }

                    if (line.IndexOf(find, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        yield return (filePath, lineNumber, line);
                    }
                }
            }
        }

        private static string ReplaceAllIgnoreCase(
            string input,
            string find,
            string replace,
            ref int count)
        {
            if (string.IsNullOrEmpty(find))
            {
                return input;
            }

            var startIndex = 0;
            var builder = new System.Text.StringBuilder();
            var remaining = input;

            while (true)
            {
                var index = remaining.IndexOf(find, startIndex, StringComparison.OrdinalIgnoreCase);
                if (index < 0)
                {
                    builder.Append(remaining);
                    break;
                }

                builder.Append(remaining.Substring(0, index));
                builder.Append(replace);
                count++;

                remaining = remaining.Substring(index + find.Length);
                startIndex = 0;
            }

            return builder.ToString();
        }

        /// <summary>
        /// Delegates to FileTextEngine.SearchAsync over the whole project root.
        /// </summary>
        [RequireAuthenticated]
        public async Task<FullTextSearchResponseDto> FullTextSearch(
            FullTextSearchRequestDto request)
        {
            var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            var searchResults = await _fileTextEngine.SearchAsync(projectRoot, request.Query);

            return new FullTextSearchResponseDto
            {
                Results = searchResults
            };
        }

        /// <summary>
        /// Like FullTextSearch, but also passes the request's FilePath to SearchAsync along with
        /// the query.
        /// </summary>
        [RequireAuthenticated]
        public async Task<FindInCodebaseResponseDto> FindInCodebase(
            FindInCodebaseRequestDto request)
        {
            var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            var searchResults = await _fileTextEngine.SearchAsync(projectRoot, request.Query, request.FilePath);

            return new FindInCodebaseResponseDto
            {
                Results = searchResults
            };
        }

        /// <summary>
        /// Dry-runs a batch of file operations. Each operation is validated and, for file writes,
        /// the before and after text is computed, but nothing is written. Every operation is judged
        /// on its own against the disk as it is now, and a failing one is recorded in Failures by
        /// index without stopping the rest. Success is true whenever the request itself is valid,
        /// even if some or all operations failed.
        /// </summary>
        [RequireAuthenticated]

        public async Task<Contracts.Dto.RepoFs.BatchedRepoFsPreviewResponseDto> PreviewBatchedRepoFs(Contracts.Dto.RepoFs.BatchedRepoFsPreviewRequestDto request)
        {
            var t = await _localizerFactory.CreateAsync();
            var response = new Contracts.Dto.RepoFs.BatchedRepoFsPreviewResponseDto { Success = false };

            if (request is null || string.IsNullOrWhiteSpace(request.ProjectName))
            {
                response.Error = t.T(LocalStringKey.Common_ProjectNameRequired);
                return response;
            }

            if (request.Operations == null || request.Operations.Count == 0)
            {
                response.Error = "At least one operation is required.";
                return response;
            }

            var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            var projectRootFull = Path.GetFullPath(projectRoot);

            for (var index = 0; index < request.Operations.Count; index++)
            {
                var op = request.Operations[index];
                // For a null operation, args falls back to an empty object and the null check
                // below throws; the catch then records the failure as '(null op @ index)'.
                var args = op?.Args ?? new Contracts.Dto.RepoFs.BatchedRepoFsToolArgsDto();

                try
                {
                    if (op is null) throw new InvalidOperationException("Operation is null.");

                    // Every file path the operation names is checked against the generated
                    // TypeScript files before anything else, so touching Enums.ts, AppDtos.ts or a
                    // manager file fails with the localized refusal message.
                    if (!string.IsNullOrWhiteSpace(args.FilePath)) EnsureNotGeneratedTsFile(args.FilePath);
                    if (!string.IsNullOrWhiteSpace(args.SourceFilePath)) EnsureNotGeneratedTsFile(args.SourceFilePath);
                    if (!string.IsNullOrWhiteSpace(args.TargetFilePath)) EnsureNotGeneratedTsFile(args.TargetFilePath);

                    var fileName = (string?)null;
                    var pathDisplay = (string?)null;
                    var fullPathTitle = (string?)null;
                    string? filePathForLanguage = null;
                    string? originalContent = null;
                    string? newContent = null;

                    switch (op.Operation)
                    {
                        // AddFile is previewed as a new file: OriginalContent stays null, and
                        // NewContent is the given text or empty.
                        case Contracts.Domain.Enums.BatchedRepoFsOperation.AddFile:
                        {
                            if (string.IsNullOrWhiteSpace(args.FilePath)) throw new InvalidOperationException("AddFile requires filePath.");
                            var rel = NormalizeRelativePath(args.FilePath);
                            var full = ResolvePathAndEnsureInProject(rel);
                            if (File.Exists(full)) throw new InvalidOperationException("File already exists.");

                            fileName = Path.GetFileName(rel);
                            pathDisplay = rel;
                            fullPathTitle = rel;
                            filePathForLanguage = rel;
                            newContent = args.NewContent ?? string.Empty;
                            break;
                        }
                        // Edit and Replace both need the file to exist here. A unified diff is
                        // applied only when NewContent is null, so NewContent wins when both are
                        // sent. Example: UnifiedDiff set with NewContent null gives the patched
                        // text; NewContent '' with a diff gives an empty file.
                        case Contracts.Domain.Enums.BatchedRepoFsOperation.EditFile:
                        case Contracts.Domain.Enums.BatchedRepoFsOperation.ReplaceFile:
                        {
                            if (string.IsNullOrWhiteSpace(args.FilePath)) throw new InvalidOperationException("Edit/Replace requires filePath.");
                            var rel = NormalizeRelativePath(args.FilePath);
                            var full = ResolvePathAndEnsureInProject(rel);
                            if (!File.Exists(full)) throw new InvalidOperationException("File does not exist.");

                            originalContent = File.ReadAllText(full);
                            if (!string.IsNullOrWhiteSpace(args.UnifiedDiff) && args.NewContent == null)
                            {
                                newContent = _diffEngine.ApplyUnifiedDiff(originalContent, args.UnifiedDiff!, rel);
                            }
                            else
                            {
                                newContent = args.NewContent ?? string.Empty;
                            }

                            fileName = Path.GetFileName(rel);
                            pathDisplay = rel;
                            fullPathTitle = rel;
                            filePathForLanguage = rel;
                            break;
                        }
                        // Delete, move, rename and folder operations carry no content; they leave
                        // both contents and FilePathForLanguage null.
                        case Contracts.Domain.Enums.BatchedRepoFsOperation.DeleteFile:
                        {
                            if (string.IsNullOrWhiteSpace(args.FilePath)) throw new InvalidOperationException("DeleteFile requires filePath.");
                            var rel = NormalizeRelativePath(args.FilePath);
                            var full = ResolvePathAndEnsureInProject(rel);
                            if (!File.Exists(full)) throw new InvalidOperationException("File does not exist.");

                            fileName = Path.GetFileName(rel);
                            pathDisplay = rel;
                            fullPathTitle = rel;
                            break;
                        }
                        // Move and rename show 'source -> target' as the path; the source must
                        // exist and the target must not.
                        case Contracts.Domain.Enums.BatchedRepoFsOperation.MoveFile:
                        case Contracts.Domain.Enums.BatchedRepoFsOperation.RenameFile:
                        {
                            if (string.IsNullOrWhiteSpace(args.SourceFilePath) || string.IsNullOrWhiteSpace(args.TargetFilePath))
                                throw new InvalidOperationException("Move/Rename file requires sourceFilePath and targetFilePath.");

                            var srcRel = NormalizeRelativePath(args.SourceFilePath);
                            var dstRel = NormalizeRelativePath(args.TargetFilePath);
                            var srcFull = ResolvePathAndEnsureInProject(srcRel);
                            var dstFull = ResolvePathAndEnsureInProject(dstRel);
                            if (!File.Exists(srcFull)) throw new InvalidOperationException("Source file does not exist.");
                            if (File.Exists(dstFull)) throw new InvalidOperationException("Target file already exists.");

                            fileName = Path.GetFileName(srcRel);
                            pathDisplay = $"{srcRel} -> {dstRel}";
                            fullPathTitle = pathDisplay;
                            break;
                        }
                        case Contracts.Domain.Enums.BatchedRepoFsOperation.AddDirectory:
                        {
                            if (string.IsNullOrWhiteSpace(args.DirectoryPath)) throw new InvalidOperationException("AddDirectory requires directoryPath.");
                            var rel = NormalizeRelativePath(args.DirectoryPath);
                            var full = ResolvePathAndEnsureInProject(rel);
                            if (Directory.Exists(full)) throw new InvalidOperationException("Directory already exists.");

                            fileName = Path.GetFileName(rel.TrimEnd('/'));
                            pathDisplay = rel;
                            fullPathTitle = rel;
                            break;
                        }
                        case Contracts.Domain.Enums.BatchedRepoFsOperation.DeleteDirectory:
                        {
                            if (string.IsNullOrWhiteSpace(args.DirectoryPath)) throw new InvalidOperationException("DeleteDirectory requires directoryPath.");
                            // DeleteDirectory needs ConfirmDelete set to true and an empty folder,
                            // matching the rules BatchedRepoFs applies.
                            if (args.ConfirmDelete != true) throw new InvalidOperationException("DeleteDirectory requires confirmDelete=true.");
                            var rel = NormalizeRelativePath(args.DirectoryPath);
                            var full = ResolvePathAndEnsureInProject(rel);
                            if (!Directory.Exists(full)) throw new InvalidOperationException("Directory does not exist.");
                            if (Directory.EnumerateFileSystemEntries(full).Any()) throw new InvalidOperationException("DeleteDirectory only supports empty directories.");

                            fileName = Path.GetFileName(rel.TrimEnd('/'));
                            pathDisplay = rel;
                            fullPathTitle = rel;
                            break;
                        }
                        case Contracts.Domain.Enums.BatchedRepoFsOperation.MoveDirectory:
                        case Contracts.Domain.Enums.BatchedRepoFsOperation.RenameDirectory:
                        {
                            if (string.IsNullOrWhiteSpace(args.SourceDirectoryPath) || string.IsNullOrWhiteSpace(args.TargetDirectoryPath))
                                throw new InvalidOperationException("Move/Rename directory requires sourceDirectoryPath and targetDirectoryPath.");

                            var srcRel = NormalizeRelativePath(args.SourceDirectoryPath);
                            var dstRel = NormalizeRelativePath(args.TargetDirectoryPath);
                            var srcFull = ResolvePathAndEnsureInProject(srcRel);
                            var dstFull = ResolvePathAndEnsureInProject(dstRel);
                            if (!Directory.Exists(srcFull)) throw new InvalidOperationException("Source directory does not exist.");
                            if (Directory.Exists(dstFull)) throw new InvalidOperationException("Target directory already exists.");

                            fileName = Path.GetFileName(srcRel.TrimEnd('/'));
                            pathDisplay = $"{srcRel} -> {dstRel}";
                            fullPathTitle = pathDisplay;
                            break;
                        }
                        default:
                            throw new InvalidOperationException($"Unsupported operation: {op.Operation}");
                    }

                    // Title falls back to the operation name when no file name was set. ActionTag
                    // folds the ten operations into Add, Edit, Delete, Move and Rename.
                    response.Items.Add(new Contracts.Dto.RepoFs.BatchedRepoFsPreviewItemDto
                    {
                        Index = index,
                        Operation = op.Operation,
                        Title = fileName ?? op.Operation.ToString(),
                        ActionTag = GetActionTag(op.Operation),
                        PathDisplay = pathDisplay ?? string.Empty,
                        FullPathTitle = fullPathTitle,
                        FilePathForLanguage = filePathForLanguage,
                        OriginalContent = originalContent,
                        NewContent = newContent
                    });
                }
                catch (Exception ex)
                {
                    response.Failures.Add(new Contracts.Dto.RepoFs.BatchedRepoFsPreviewFailureDto
                    {
                        Index = index,
                        Summary = op is null ? $"(null op @ {index})" : op.Operation.ToString(),
                        Error = ex.Message
                    });
                }
            }

            response.Success = true;
            return response;

            // Turns a request path into a full path under the project root, rejecting blank,
            // rooted and escaping paths. Unlike ResolveSafeProjectRelativePath, it accepts the
            // root itself. Example with root /p: 'a/b.cs' gives /p/a/b.cs, and '../x' resolves to
            // /x and throws.
            string ResolvePathAndEnsureInProject(string relativePath)
            {
                if (string.IsNullOrWhiteSpace(relativePath))
                {
                    throw new InvalidOperationException("Path is required.");
                }

                var rel = NormalizeRelativePath(relativePath);
                if (Path.IsPathRooted(rel))
                {
                    throw new InvalidOperationException("Absolute paths are not allowed.");
                }

                var full = Path.GetFullPath(Path.Combine(projectRootFull, rel));
                var rootTrimmed = projectRootFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!full.Equals(rootTrimmed, StringComparison.OrdinalIgnoreCase)
                    && !full.StartsWith(rootTrimmed + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Path escapes the repository root.");
                }

                return full;
            }

            void EnsureNotGeneratedTsFile(string relativePath)
            {
                if (IsGeneratedTsFile(relativePath))
                {
                    throw new InvalidOperationException(GetGeneratedFileMessage(t, relativePath));
                }
            }
        }

        /// <summary>
        /// Applies a batch of file and folder operations as one unit, in two passes. The first pass
        /// checks each operation against a simulated file system, so a later step may rely on an
        /// earlier one, and any failure returns before the disk is touched. The second pass
        /// performs the operations, pushing an undo action for each, and on the first failure runs
        /// the undo actions in reverse. Only when every operation succeeds are generated TypeScript
        /// files rebuilt for the changed C# paths.
        /// </summary>
        [RequireAuthenticated]
        public async Task<Contracts.Dto.RepoFs.BatchedRepoFsResponseDto> BatchedRepoFs(Contracts.Dto.RepoFs.BatchedRepoFsRequestDto request)
        {
            var t = await _localizerFactory.CreateAsync();
            var response = new Contracts.Dto.RepoFs.BatchedRepoFsResponseDto { Success = false };

            if (request is null || string.IsNullOrWhiteSpace(request.ProjectName))
            {
                response.Error = t.T(LocalStringKey.Common_ProjectNameRequired);
                return response;
            }

            if (request.Operations == null || request.Operations.Count == 0)
            {
                response.Error = "At least one operation is required.";
                return response;
            }

            // AcceptedOperationIndexes keeps only the listed positions of the original list;
            // results are then numbered by position in the filtered list. Example: operations [A,
            // B, C] with accepted {0, 2} run as [A, C] and report indexes 0 and 1. Null means run
            // everything. A set that keeps nothing is an error.
            if (request.AcceptedOperationIndexes is not null)
            {
                var accepted = new HashSet<int>(request.AcceptedOperationIndexes);
                request.Operations = request.Operations
                    .Select((op, idx) => new { op, idx })
                    .Where(x => accepted.Contains(x.idx))
                    .Select(x => x.op)
                    .ToList();

                if (request.Operations.Count == 0)
                {
                    response.Error = "No operations were accepted.";
                    return response;
                }
            }

            var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            var projectRootFull = Path.GetFullPath(projectRoot);

            // These maps hold the planned existence of paths after the operations validated so
            // far, keyed by full path ignoring case. A path missing from them falls back to the
            // disk.
            var plannedFileExists = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            var plannedDirExists = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            try
            {
                for (var index = 0; index < request.Operations.Count; index++)
                {
                    var op = request.Operations[index];
                    if (op is null)
                    {
                        throw new InvalidOperationException($"Operation at index {index} is null.");
                    }

                    var args = op.Args ?? new Contracts.Dto.RepoFs.BatchedRepoFsToolArgsDto();

                    // Prevent writes to generated/read-only artifacts.
                    var anyPath = GetAnyPath(args);
                    // The generated-file check in this pass uses only the first non-null of
                    // FilePath, SourceFilePath and TargetFilePath, so a file move is checked on
                    // its source alone here; the apply pass checks both ends.
                    if (!string.IsNullOrWhiteSpace(anyPath))
                    {
                        EnsureNotGeneratedTsFile(anyPath);
                    }

                    switch (op.Operation)
                    {
                        // AddDirectory only marks the folder as existing in the plan. Example:
                        // AddDirectory 'src/new' followed by AddFile 'src/new/a.ts' passes,
                        // because the AddFile parent check reads the planned entry.
                        case Contracts.Domain.Enums.BatchedRepoFsOperation.AddDirectory:
                        {
                            if (string.IsNullOrWhiteSpace(args.DirectoryPath))
                                throw new InvalidOperationException($"AddDirectory requires directoryPath (index {index}).");

                            var dirFull = ResolveProjectPath(args.DirectoryPath);
                            if (DirExists(dirFull))
                                throw new InvalidOperationException($"Directory already exists: {args.DirectoryPath} (index {index}).");

                            SetDirExists(dirFull, true);
                            break;
                        }

                        case Contracts.Domain.Enums.BatchedRepoFsOperation.DeleteDirectory:
                        {
                            if (string.IsNullOrWhiteSpace(args.DirectoryPath))
                                throw new InvalidOperationException($"DeleteDirectory requires directoryPath (index {index}).");

                            if (args.ConfirmDelete != true)
                                throw new InvalidOperationException($"DeleteDirectory requires confirmDelete=true (index {index}).");

                            var dirFull = ResolveProjectPath(args.DirectoryPath);
                            if (!DirExists(dirFull))
                                throw new InvalidOperationException($"Directory not found: {args.DirectoryPath} (index {index}).");

                            // Emptiness is read from the disk, not from the plan, so files added
                            // or removed earlier in the same batch are not counted.
                            if (Directory.EnumerateFileSystemEntries(dirFull).Any())
                                throw new InvalidOperationException($"DeleteDirectory only supports empty directories: {args.DirectoryPath} (index {index}).");

                            SetDirExists(dirFull, false);
                            break;
                        }

                        // AddFile needs a file that does not exist yet and a parent folder that
                        // exists, either planned or on disk.
                        case Contracts.Domain.Enums.BatchedRepoFsOperation.AddFile:
                        {
                            if (string.IsNullOrWhiteSpace(args.FilePath))
                                throw new InvalidOperationException($"AddFile requires filePath (index {index}).");

                            var fileFull = ResolveProjectPath(args.FilePath);
                            if (FileExists(fileFull))
                                throw new InvalidOperationException($"File already exists: {args.FilePath} (index {index}).");

                            var parent = Path.GetDirectoryName(fileFull) ?? projectRootFull;
                            if (!DirExists(parent) && !Directory.Exists(parent))
                                throw new InvalidOperationException($"Parent directory does not exist for file: {args.FilePath} (index {index}).");

                            SetFileExists(fileFull, true);
                            break;
                        }

                        case Contracts.Domain.Enums.BatchedRepoFsOperation.EditFile:
                        {
                            if (string.IsNullOrWhiteSpace(args.FilePath))
                                throw new InvalidOperationException($"EditFile requires filePath (index {index}).");

                            var fileFull = ResolveProjectPath(args.FilePath);
                            if (!FileExists(fileFull))
                                throw new InvalidOperationException($"File not found: {args.FilePath} (index {index}).");

                            var parent = Path.GetDirectoryName(fileFull) ?? projectRootFull;
                            if (!DirExists(parent) && !Directory.Exists(parent))
                                throw new InvalidOperationException($"Parent directory does not exist for file: {args.FilePath} (index {index}).");

                            // An edit must carry a diff or new content. The diff itself is neither
                            // applied nor checked until the apply pass.
                            if (string.IsNullOrWhiteSpace(args.UnifiedDiff) && args.NewContent == null)
                                throw new InvalidOperationException($"EditFile requires unifiedDiff or newContent (index {index}).");

                            SetFileExists(fileFull, true);
                            break;
                        }

                        // ReplaceFile checks only the parent folder. Whether a diff can be applied
                        // to a missing file is decided in the apply pass.
                        case Contracts.Domain.Enums.BatchedRepoFsOperation.ReplaceFile:
                        {
                            if (string.IsNullOrWhiteSpace(args.FilePath))
                                throw new InvalidOperationException($"ReplaceFile requires filePath (index {index}).");

                            var fileFull = ResolveProjectPath(args.FilePath);
                            var parent = Path.GetDirectoryName(fileFull) ?? projectRootFull;
                            if (!DirExists(parent) && !Directory.Exists(parent))
                                throw new InvalidOperationException($"Parent directory does not exist for file: {args.FilePath} (index {index}).");

                            // No requirement that the file exists up-front (replace can create it).
                            SetFileExists(fileFull, true);
                            break;
                        }

                        case Contracts.Domain.Enums.BatchedRepoFsOperation.DeleteFile:
                        {
                            if (string.IsNullOrWhiteSpace(args.FilePath))
                                throw new InvalidOperationException($"DeleteFile requires filePath (index {index}).");

                            var fileFull = ResolveProjectPath(args.FilePath);
                            if (!FileExists(fileFull))
                                throw new InvalidOperationException($"File not found: {args.FilePath} (index {index}).");

                            SetFileExists(fileFull, false);
                            break;
                        }

                        // A file move frees the source and occupies the target in the plan, so a
                        // later AddFile of the old path is accepted.
                        case Contracts.Domain.Enums.BatchedRepoFsOperation.MoveFile:
                        case Contracts.Domain.Enums.BatchedRepoFsOperation.RenameFile:
                        {
                            if (string.IsNullOrWhiteSpace(args.SourceFilePath) || string.IsNullOrWhiteSpace(args.TargetFilePath))
                                throw new InvalidOperationException($"{op.Operation} requires sourceFilePath and targetFilePath (index {index}).");

                            var srcFull = ResolveProjectPath(args.SourceFilePath);
                            var dstFull = ResolveProjectPath(args.TargetFilePath);

                            if (!FileExists(srcFull))
                                throw new InvalidOperationException($"Source file not found: {args.SourceFilePath} (index {index}).");
                            if (FileExists(dstFull))
                                throw new InvalidOperationException($"Target file already exists: {args.TargetFilePath} (index {index}).");

                            var dstParent = Path.GetDirectoryName(dstFull) ?? projectRootFull;
                            if (!DirExists(dstParent) && !Directory.Exists(dstParent))
                                throw new InvalidOperationException($"Target directory does not exist for file: {args.TargetFilePath} (index {index}).");

                            SetFileExists(srcFull, false);
                            SetFileExists(dstFull, true);
                            break;
                        }

                        // A folder move updates only the two folder entries; files planned inside
                        // the old folder keep their old keys.
                        case Contracts.Domain.Enums.BatchedRepoFsOperation.MoveDirectory:
                        case Contracts.Domain.Enums.BatchedRepoFsOperation.RenameDirectory:
                        {
                            if (string.IsNullOrWhiteSpace(args.SourceDirectoryPath) || string.IsNullOrWhiteSpace(args.TargetDirectoryPath))
                                throw new InvalidOperationException($"{op.Operation} requires sourceDirectoryPath and targetDirectoryPath (index {index}).");

                            var srcDir = ResolveProjectPath(args.SourceDirectoryPath);
                            var dstDir = ResolveProjectPath(args.TargetDirectoryPath);

                            if (!DirExists(srcDir))
                                throw new InvalidOperationException($"Source directory not found: {args.SourceDirectoryPath} (index {index}).");
                            if (DirExists(dstDir))
                                throw new InvalidOperationException($"Target directory already exists: {args.TargetDirectoryPath} (index {index}).");

                            var dstParent = Path.GetDirectoryName(dstDir) ?? projectRootFull;
                            if (!DirExists(dstParent) && !Directory.Exists(dstParent))
                                throw new InvalidOperationException($"Target parent directory does not exist: {args.TargetDirectoryPath} (index {index}).");

                            SetDirExists(srcDir, false);
                            SetDirExists(dstDir, true);
                            break;
                        }

                        default:
                            throw new InvalidOperationException($"Unsupported operation: {op.Operation} (index {index}).");
                    }
                }
            }
            catch (Exception ex)
            {
                // The first validation error is returned as Error, and Results stays empty because
                // nothing was applied.
                response.Error = ex.Message;
                return response;
            }

            // Apply phase: do the real rollback-on-failure (filesystem restored).
            var undoStack = new Stack<Func<Task>>();
            // Collects (index, operation, relative path) for each file add, edit, replace, delete
            // and file move. Folder operations are not queued.
            var regenRequests = new List<(int Index, Contracts.Domain.Enums.BatchedRepoFsOperation Operation, string RelativeFilePath)>();

            // Backups are stored OUTSIDE the repo to avoid accidentally dirtying git status.
            var tempRoot = Path.Combine(Path.GetTempPath(), "rIDE", "repo-fs-batch", Guid.NewGuid().ToString("N"));
            // A fresh GUID folder per call keeps the backups of separate batches apart. The
            // finally block removes it whether the batch succeeded or not.
            Directory.CreateDirectory(tempRoot);

            try
            {
                for (var index = 0; index < request.Operations.Count; index++)
                {
                    var op = request.Operations[index];
                    var args = op.Args ?? new Contracts.Dto.RepoFs.BatchedRepoFsToolArgsDto();

                    // Each result starts as failed with the operation name and is filled in on
                    // success. A failed operation's result is still added before the rethrow, so
                    // Results ends at the failing index.
                    var result = new Contracts.Dto.RepoFs.BatchedRepoFsOperationResultDto
                    {
                        Index = index,
                        Operation = op.Operation,
                        Success = false,
                        Summary = op.Operation.ToString()
                    };

                    try
                    {
                        switch (op.Operation)
                        {
                            case Contracts.Domain.Enums.BatchedRepoFsOperation.AddDirectory:
                            {
                                var rel = NormalizeRelativePath(args.DirectoryPath);
                                var full = ResolveProjectPath(rel);
                                // The undo for AddDirectory deletes recursively, which also
                                // removes anything later operations put inside the folder. Their
                                // own undos have already run by then, because the stack unwinds in
                                // reverse.
                                Directory.CreateDirectory(full);

                                undoStack.Push(() =>
                                {
                                    if (Directory.Exists(full))
                                    {
                                        Directory.Delete(full, recursive: true);
                                    }
                                    return Task.CompletedTask;
                                });

                                result.Success = true;
                                result.Summary = $"AddDirectory {rel}";
                                break;
                            }

                            case Contracts.Domain.Enums.BatchedRepoFsOperation.DeleteDirectory:
                            {
                                var rel = NormalizeRelativePath(args.DirectoryPath);
                                var full = ResolveProjectPath(rel);

                                // The folder is moved into the temp area rather than deleted, so
                                // undo can move it back intact.
                                var backup = Path.Combine(tempRoot, $"dir-{index}-{Guid.NewGuid():N}");
                                Directory.Move(full, backup);

                                undoStack.Push(() =>
                                {
                                    if (Directory.Exists(backup))
                                    {
                                        Directory.Move(backup, full);
                                    }
                                    return Task.CompletedTask;
                                });

                                result.Success = true;
                                result.Summary = $"DeleteDirectory {rel}";
                                break;
                            }

                            case Contracts.Domain.Enums.BatchedRepoFsOperation.AddFile:
                            {
                                var rel = NormalizeRelativePath(args.FilePath);
                                EnsureNotGeneratedTsFile(rel);
                                var full = ResolveProjectPath(rel);

                                // File.WriteAllText overwrites. The existence check in the
                                // validation pass is what keeps AddFile from replacing an existing
                                // file.
                                File.WriteAllText(full, args.NewContent ?? string.Empty);

                                undoStack.Push(() =>
                                {
                                    if (File.Exists(full))
                                    {
                                        File.Delete(full);
                                    }
                                    return Task.CompletedTask;
                                });

                                // Queue regeneration
                                regenRequests.Add((index, op.Operation, rel));
                                result.Success = true;
                                result.Summary = $"AddFile {rel}";
                                break;
                            }

                            case Contracts.Domain.Enums.BatchedRepoFsOperation.EditFile:
                            {
                                var rel = NormalizeRelativePath(args.FilePath);
                                EnsureNotGeneratedTsFile(rel);
                                var full = ResolveProjectPath(rel);

                                if (!File.Exists(full))
                                    throw new InvalidOperationException($"File not found: {rel}");

                                // The backup copy is taken before any write, and the undo is
                                // pushed before the edit, so a diff that fails to apply still
                                // triggers a restore of the original.
                                var backup = Path.Combine(tempRoot, $"file-{index}-{Guid.NewGuid():N}");
                                File.Copy(full, backup, overwrite: true);

                                undoStack.Push(() =>
                                {
                                    File.Copy(backup, full, overwrite: true);
                                    return Task.CompletedTask;
                                });

                                // Uses the same precedence as the preview: a diff is applied only
                                // when NewContent is null.
                                if (!string.IsNullOrWhiteSpace(args.UnifiedDiff) && args.NewContent == null)
                                {
                                    var original = File.ReadAllText(full);
                                    var patched = _diffEngine.ApplyUnifiedDiff(original, args.UnifiedDiff!, rel);
                                    File.WriteAllText(full, patched);
                                }
                                else if (args.NewContent != null)
                                {
                                    File.WriteAllText(full, args.NewContent);
                                }
                                else
                                {
                                    throw new InvalidOperationException($"EditFile requires unifiedDiff or newContent: {rel}");
                                }

                                // Queue regeneration
                                regenRequests.Add((index, op.Operation, rel));
                                result.Success = true;
                                result.Summary = $"EditFile {rel}";
                                break;
                            }

                            case Contracts.Domain.Enums.BatchedRepoFsOperation.ReplaceFile:
                            {
                                var rel = NormalizeRelativePath(args.FilePath);
                                EnsureNotGeneratedTsFile(rel);
                                var full = ResolveProjectPath(rel);

                                var backup = Path.Combine(tempRoot, $"file-{index}-{Guid.NewGuid():N}");
                                // existed decides the undo: copy the backup back if the file was
                                // there before, otherwise delete whatever this step created.
                                var existed = File.Exists(full);
                                if (existed)
                                {
                                    File.Copy(full, backup, overwrite: true);
                                }

                                undoStack.Push(() =>
                                {
                                    if (existed)
                                    {
                                        File.Copy(backup, full, overwrite: true);
                                    }
                                    else
                                    {
                                        if (File.Exists(full))
                                        {
                                            File.Delete(full);
                                        }
                                    }
                                    return Task.CompletedTask;
                                });

                                if (!string.IsNullOrWhiteSpace(args.UnifiedDiff) && args.NewContent == null)
                                {
                                    // Applying a unified diff to replace requires an existing original.
                                    if (!File.Exists(full))
                                        throw new InvalidOperationException($"Cannot apply unified diff because file does not exist: {rel}");

                                    var original = File.ReadAllText(full);
                                    var patched = _diffEngine.ApplyUnifiedDiff(original, args.UnifiedDiff!, rel);
                                    File.WriteAllText(full, patched);
                                }
                                else
                                {
                                    File.WriteAllText(full, args.NewContent ?? string.Empty);
                                }

                                // Queue regeneration
                                regenRequests.Add((index, op.Operation, rel));
                                result.Success = true;
                                result.Summary = $"ReplaceFile {rel}";
                                break;
                            }

                            case Contracts.Domain.Enums.BatchedRepoFsOperation.DeleteFile:
                            {
                                var rel = NormalizeRelativePath(args.FilePath);
                                EnsureNotGeneratedTsFile(rel);
                                var full = ResolveProjectPath(rel);

                                var backup = Path.Combine(tempRoot, $"file-{index}-{Guid.NewGuid():N}");
                                // Delete moves the file into the temp area, so its undo is a move
                                // back.
                                File.Move(full, backup);

                                undoStack.Push(() =>
                                {
                                    if (File.Exists(backup))
                                    {
                                        File.Move(backup, full);
                                    }
                                    return Task.CompletedTask;
                                });

                                // Queue regeneration
                                regenRequests.Add((index, op.Operation, rel));
                                result.Success = true;
                                result.Summary = $"DeleteFile {rel}";
                                break;
                            }

                            case Contracts.Domain.Enums.BatchedRepoFsOperation.MoveFile:
                            case Contracts.Domain.Enums.BatchedRepoFsOperation.RenameFile:
                            {
                                var srcRel = NormalizeRelativePath(args.SourceFilePath);
                                var dstRel = NormalizeRelativePath(args.TargetFilePath);
                                EnsureNotGeneratedTsFile(srcRel);
                                EnsureNotGeneratedTsFile(dstRel);

                                var srcFull = ResolveProjectPath(srcRel);
                                var dstFull = ResolveProjectPath(dstRel);

                                // File.Move throws if the target exists. Regeneration is queued
                                // under the target path, where the file now lives.
                                File.Move(srcFull, dstFull);

                                undoStack.Push(() =>
                                {
                                    // Reverse move (dst -> src)
                                    if (File.Exists(dstFull))
                                    {
                                        File.Move(dstFull, srcFull);
                                    }
                                    return Task.CompletedTask;
                                });

                                // Queue regeneration (regenerate target path)
                                regenRequests.Add((index, op.Operation, dstRel));
                                result.Success = true;
                                result.Summary = $"{op.Operation} {srcRel} -> {dstRel}";
                                break;
                            }

                            case Contracts.Domain.Enums.BatchedRepoFsOperation.MoveDirectory:
                            case Contracts.Domain.Enums.BatchedRepoFsOperation.RenameDirectory:
                            {
                                var srcRel = NormalizeRelativePath(args.SourceDirectoryPath);
                                var dstRel = NormalizeRelativePath(args.TargetDirectoryPath);

                                var srcFull = ResolveProjectPath(srcRel);
                                var dstFull = ResolveProjectPath(dstRel);

                                // Folder moves are not queued for regeneration, even when the
                                // folder holds C# sources.
                                Directory.Move(srcFull, dstFull);

                                undoStack.Push(() =>
                                {
                                    // Reverse move (dst -> src)
                                    if (Directory.Exists(dstFull))
                                    {
                                        Directory.Move(dstFull, srcFull);
                                    }
                                    return Task.CompletedTask;
                                });

                                result.Success = true;
                                result.Summary = $"{op.Operation} {srcRel} -> {dstRel}";
                                break;
                            }

                            default:
                                throw new InvalidOperationException($"Unsupported operation: {op.Operation} (index {index}).");
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Success = false;
                        result.Error = ex.Message;
                        response.Results.Add(result);
                        throw; // bubble to rollback
                    }

                    response.Results.Add(result);
                }

                // If we made it here, all operations applied. Now regenerate.
                var regenByIndex = await ApplyQueuedRegenerationAsync(request.ProjectName, regenRequests);
                // The regenerated file names are attached to the result of the operation that
                // caused them, with duplicates removed ignoring case.
                foreach (var r in response.Results)
                {
                    if (regenByIndex.TryGetValue(r.Index, out var regen) && regen.Any())
                    {
                        r.RegeneratedFiles.AddRange(regen.Distinct(StringComparer.OrdinalIgnoreCase));
                    }
                }

                response.Success = true;
                response.Error = null;
            }
            catch (Exception ex)
            {
                // Rollback on any failure
                while (undoStack.Count > 0)
                {
                    // Undo actions pop in reverse order of application, each inside its own try,
                    // so one failed undo does not stop the rest. The reported error stays the
                    // original failure.
                    var undoAction = undoStack.Pop();
                    try
                    {
                        await undoAction();
                    }
                    catch
                    {
                        // ignore best-effort rollback failures (we still return an error)
                    }
                }

                response.Success = false;
                response.Error = ex.Message;
            }
            finally
            {
                // Cleanup temp backups (best-effort)
                try
                {
                    if (Directory.Exists(tempRoot))
                    {
                        Directory.Delete(tempRoot, recursive: true);
                    }
                }
                catch
                {
                    // ignore
                }
            }

            return response;

            // Follows the same rules as the preview's ResolvePathAndEnsureInProject: blank, rooted
            // or escaping paths throw, and the root itself is allowed.
            string ResolveProjectPath(string? relativePath)
            {
                if (string.IsNullOrWhiteSpace(relativePath))
                {
                    throw new InvalidOperationException("Path is required.");
                }

                var rel = NormalizeRelativePath(relativePath);
                if (Path.IsPathRooted(rel))
                {
                    throw new InvalidOperationException("Absolute paths are not allowed.");
                }

                var full = Path.GetFullPath(Path.Combine(projectRootFull, rel));
                var rootTrimmed = projectRootFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!full.Equals(rootTrimmed, StringComparison.OrdinalIgnoreCase)
                    && !full.StartsWith(rootTrimmed + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Path escapes the repository root.");
                }

                return full;
            }

            void EnsureNotGeneratedTsFile(string relativePath)
            {
                if (IsGeneratedTsFile(relativePath))
                {
                    throw new InvalidOperationException(GetGeneratedFileMessage(t, relativePath));
                }
            }

            // Reads the plan first and the disk second, so a planned false hides a file that still
            // exists on disk.
            bool FileExists(string fullPath)
            {
                return plannedFileExists.TryGetValue(fullPath, out var exists) ? exists : File.Exists(fullPath);
            }

            bool DirExists(string fullPath)
            {
                return plannedDirExists.TryGetValue(fullPath, out var exists) ? exists : Directory.Exists(fullPath);
            }

            void SetFileExists(string fullPath, bool exists)
            {
                plannedFileExists[fullPath] = exists;
            }

            void SetDirExists(string fullPath, bool exists)
            {
                plannedDirExists[fullPath] = exists;
            }
        }

        /// <summary>
        /// Rebuilds the generated TypeScript files once for a whole batch and reports, per
        /// operation index, which files that operation caused. Three tests decide the work. Any
        /// path containing /enums/ rebuilds Enums.ts and AppDtos.ts. Any path containing
        /// /contracts.dto/ rebuilds AppDtos.ts. Any path under a service's Managers folder rebuilds
        /// all manager files and deletes the ones no longer produced. With an empty or null queue,
        /// an empty map is returned without touching _global.
        /// </summary>
        private async Task<Dictionary<int, List<string>>> ApplyQueuedRegenerationAsync(
            string projectName,
            List<(int Index, Contracts.Domain.Enums.BatchedRepoFsOperation Operation, string RelativeFilePath)> regenRequests)
        {
            var regeneratedByIndex = new Dictionary<int, List<string>>();
            if (regenRequests == null || regenRequests.Count == 0)
            {
                return regeneratedByIndex;
            }

            // Ensure the Local project is registered before regeneration.
            _global.RootDir = ProjectPathHelper.GetProjectRoot(projectName);
            // RootDir is set before GetSolutionFullPath is called. The Local service is registered
            // before the rules below read _global.Services, so its managers take part in the
            // manager rebuild.
            await _roslyn.EnsureWorkspaceForRoot(_global.GetSolutionFullPath());
            AddOptionalLocalProjectIfExists(_global);

            // Determine what needs to be regenerated.
            var touchesEnums = regenRequests.Any(r => NormalizeLowerPath(r.RelativeFilePath).Contains("/enums/"));
            // Each path passes through NormalizePath, leading slashes are trimmed, and the result
            // is lower-cased before the test. For example,
            // 'Services/Contracts.Domain/Enums/Status.cs' is tested in lower case and contains
            // '/enums/'.
            var touchesDtos = regenRequests.Any(r => NormalizeLowerPath(r.RelativeFilePath).Contains("/contracts.dto/"));
            var managerDirPrefixes = _global.Services
                .Select(s => NormalizeLowerPath(s.ManagersRelative))
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .ToList();

            // A manager path equals a Managers folder or starts with it plus '/'. Example:
            // 'services/app.api/managers/usermanager.cs' matches the Api prefix, while
            // 'services/app.api/managersold/x.cs' does not.
            var touchesManagers = regenRequests.Any(r =>
            {
                var lower = NormalizeLowerPath(r.RelativeFilePath);
                return managerDirPrefixes.Any(prefix =>
                    lower.Equals(prefix, StringComparison.OrdinalIgnoreCase) ||
                    lower.StartsWith(prefix.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase));
            });

            var regeneratedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Domain files are loaded at most once; the DTO step reuses them when the enum step
            // has already read them.
            IEnumerable<CSharpFile>? domainFiles = null;
            if (touchesEnums)
            {
                domainFiles = await _roslyn.GetAllProjectFilesByPathAsync(_global.GetDomainProjFullPath());
                var content = _codeGen.BuildEnumsFile(domainFiles);
                var path = Path.Combine(_global.GetTsOutputDir(), "Enums.ts");
                File.WriteAllText(path, content);
                regeneratedFiles.Add("Enums.ts");
            }

            if (touchesDtos || touchesEnums)
            {
                var dtoFiles = await _roslyn.GetAllProjectFilesByPathAsync(_global.GetDtoProjFullPath());
                domainFiles ??= await _roslyn.GetAllProjectFilesByPathAsync(_global.GetDomainProjFullPath());
                // The names of all enums in the domain project are passed to BuildDtosFile
                // together with the DTO project files.
                var domainEnumNames = domainFiles.SelectMany(f => f.Enums).Select(e => e.Name).ToHashSet();

                var content = _codeGen.BuildDtosFile(dtoFiles, domainEnumNames);
                var path = Path.Combine(_global.GetTsOutputDir(), "AppDtos.ts");
                File.WriteAllText(path, content);
                regeneratedFiles.Add("AppDtos.ts");
            }

            if (touchesManagers)
            {
                // Regenerate managers for every service context and clean up obsolete ones.
                var expectedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Every service's managers are rebuilt, not only the service whose file changed,
                // and each produced file name goes into expectedNames.
                foreach (var svc in _global.Services)
                {
                    var svcFiles = await _roslyn.GetAllProjectFilesByPathAsync(svc.GetCsprojFullPath(_global));
                    var managers = _codeGen.BuildManagers(svcFiles, svc.Name);
                    foreach (var (fileName, content) in managers)
                    {
                        expectedNames.Add(fileName);
                        var path = Path.Combine(_global.GetTsOutputDir(), fileName);
                        File.WriteAllText(path, content);
                        regeneratedFiles.Add(fileName);
                    }
                }

                var cleanupResult = new CSharpApiGenerationResultDto();
                // Any *Manager.ts in the output folder that was not produced above is deleted. Its
                // name is added to the regenerated set, so it is reported like a written file.
                DeleteObsoleteTsManagers(_global.GetTsOutputDir(), expectedNames, cleanupResult);
                foreach (var deleted in cleanupResult.ChangedFiles)
                {
                    regeneratedFiles.Add(Path.GetFileName(deleted));
                }
            }

            // Attribution is per request, and only the first matching rule applies. Example: a
            // batch that edits an enum file (index 0) and a DTO file (index 1) rebuilds each
            // output once; index 0 then gets Enums.ts and AppDtos.ts, and index 1 gets AppDtos.ts.
            // A manager change gets every name in the set that ends in Manager.ts, including
            // deleted ones.
            foreach (var r in regenRequests)
            {
                var rel = NormalizeLowerPath(r.RelativeFilePath);
                var effective = new List<string>();

                if (touchesEnums && rel.Contains("/enums/"))
                {
                    if (regeneratedFiles.Contains("Enums.ts")) effective.Add("Enums.ts");
                    if (regeneratedFiles.Contains("AppDtos.ts")) effective.Add("AppDtos.ts");
                }
                else if (touchesDtos && rel.Contains("/contracts.dto/"))
                {
                    if (regeneratedFiles.Contains("AppDtos.ts")) effective.Add("AppDtos.ts");
                }
                else if (touchesManagers && managerDirPrefixes.Any(prefix =>
                             rel.Equals(prefix, StringComparison.OrdinalIgnoreCase) ||
                             rel.StartsWith(prefix.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)))
                {
                    effective.AddRange(regeneratedFiles.Where(f => f.EndsWith("Manager.ts", StringComparison.OrdinalIgnoreCase)));
                }

                if (effective.Count > 0)
                {
                    if (!regeneratedByIndex.TryGetValue(r.Index, out var list))
                    {
                        list = new List<string>();
                        regeneratedByIndex[r.Index] = list;
                    }
                    list.AddRange(effective);
                }
            }

            return regeneratedByIndex;

            static string NormalizeLowerPath(string? p)
            {
                return (p ?? string.Empty).NormalizePath().TrimStart('/').ToLowerInvariant();
            }
        }

        /// <summary>
        /// Maps each operation to a UI action tag; values outside the ten listed fall back to
        /// 'Edit'.
        /// </summary>
        private static string GetActionTag(Contracts.Domain.Enums.BatchedRepoFsOperation op)
        {
            return op switch
            {
                Contracts.Domain.Enums.BatchedRepoFsOperation.AddFile => "Add",
                Contracts.Domain.Enums.BatchedRepoFsOperation.AddDirectory => "Add",
                Contracts.Domain.Enums.BatchedRepoFsOperation.EditFile => "Edit",
                Contracts.Domain.Enums.BatchedRepoFsOperation.ReplaceFile => "Edit",
                Contracts.Domain.Enums.BatchedRepoFsOperation.DeleteFile => "Delete",
                Contracts.Domain.Enums.BatchedRepoFsOperation.DeleteDirectory => "Delete",
                Contracts.Domain.Enums.BatchedRepoFsOperation.MoveFile => "Move",
                Contracts.Domain.Enums.BatchedRepoFsOperation.MoveDirectory => "Move",
                Contracts.Domain.Enums.BatchedRepoFsOperation.RenameFile => "Rename",
                Contracts.Domain.Enums.BatchedRepoFsOperation.RenameDirectory => "Rename",
                _ => "Edit"
            };
        }

        /// <summary>
        /// Treats null as empty, applies the shared NormalizePath extension, and strips leading '/'
        /// so the result can be combined under the project root.
        /// </summary>
        private static string NormalizeRelativePath(string? rel)
        {
            var p = (rel ?? string.Empty).NormalizePath();
            return p.TrimStart('/');
        }

        /// <summary>
        /// Directory paths are not considered, so folder operations skip the generated-file check
        /// in the validation pass.
        /// </summary>
        private static string? GetAnyPath(Contracts.Dto.RepoFs.BatchedRepoFsToolArgsDto args)
        {
            return args.FilePath ?? args.SourceFilePath ?? args.TargetFilePath;
        }
        #endregion

        #region File Management

        /// <summary>
        /// Renames a file inside the project and regenerates TypeScript for the new path. Both
        /// paths go through ResolveSafeProjectRelativePath first, so a path outside the root fails
        /// before the generated-file check. Every error comes back as Success false with the
        /// exception message.
        /// </summary>
        [RequireAuthenticated]
        public async Task<CSharpApiGenerationResultDto> RenameFile(RenameFileRequestDto request)
        {
            var t = await _localizerFactory.CreateAsync();
            var result = new CSharpApiGenerationResultDto();
            try
            {
                var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                var sourcePath = ResolveSafeProjectRelativePath(basePath, request.SourceRelativeFilePath).FullPath;
                var targetPath = ResolveSafeProjectRelativePath(basePath, request.TargetRelativeFilePath).FullPath;

                if (IsGeneratedTsFile(request.SourceRelativeFilePath) || IsGeneratedTsFile(request.TargetRelativeFilePath))
                {
                    var generatedPath = IsGeneratedTsFile(request.SourceRelativeFilePath)
                        ? request.SourceRelativeFilePath
                        : request.TargetRelativeFilePath;
                    throw new InvalidOperationException(GetGeneratedFileMessage(t, generatedPath));
                }

                if (!File.Exists(sourcePath))
                {
                    throw new FileNotFoundException(string.Format(t.T(LocalStringKey.File_SourceFileNotFound), request.SourceRelativeFilePath));
                }

                if (File.Exists(targetPath))
                {
                    throw new InvalidOperationException(string.Format(t.T(LocalStringKey.File_TargetFileAlreadyExists), request.TargetRelativeFilePath));
                }

                File.Move(sourcePath, targetPath);

                // Regeneration is driven by the target path only. Unless the target is an enum or
                // DTO path, GenerateForFileAsync also deletes *Manager.ts files that the current
                // C# managers no longer produce.
                var genResult = await GenerateForFileAsync(new GenerateFrontEndFileFromBackendRequestDto
                {
                    ProjectName = request.ProjectName,
                    RelativeFilePath = request.TargetRelativeFilePath
                });
                result.ChangedFiles.AddRange(genResult.ChangedFiles);

                // The files changed by generation are appended to the message, comma-separated.
                var message = string.Format(t.T(LocalStringKey.File_Renamed), request.SourceRelativeFilePath, request.TargetRelativeFilePath);
                if (genResult.ChangedFiles.Any())
                {
                    message += " " + string.Format(t.T(LocalStringKey.Coding_RegeneratedFiles), string.Join(", ", genResult.ChangedFiles));
                }

                result.Success = true;
                result.Message = message;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Follows the same steps as RenameFile: resolve both paths, refuse generated files,
        /// require a source and no target, move the file, then regenerate for the target path.
        /// </summary>
        [RequireAuthenticated]
        public async Task<CSharpApiGenerationResultDto> MoveFile(MoveFileRequestDto request)
        {
            var t = await _localizerFactory.CreateAsync();
            var result = new CSharpApiGenerationResultDto();
            try
            {
                var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                var sourcePath = ResolveSafeProjectRelativePath(basePath, request.SourceRelativeFilePath).FullPath;
                var targetPath = ResolveSafeProjectRelativePath(basePath, request.TargetRelativeFilePath).FullPath;

                if (IsGeneratedTsFile(request.SourceRelativeFilePath) || IsGeneratedTsFile(request.TargetRelativeFilePath))
                {
                    var generatedPath = IsGeneratedTsFile(request.SourceRelativeFilePath)
                        ? request.SourceRelativeFilePath
                        : request.TargetRelativeFilePath;
                    throw new InvalidOperationException(GetGeneratedFileMessage(t, generatedPath));
                }

                if (!File.Exists(sourcePath))
                {
                    throw new FileNotFoundException(string.Format(t.T(LocalStringKey.File_SourceFileNotFound), request.SourceRelativeFilePath));
                }

                if (File.Exists(targetPath))
                {
                    throw new InvalidOperationException(string.Format(t.T(LocalStringKey.File_TargetFileAlreadyExists), request.TargetRelativeFilePath));
                }

                File.Move(sourcePath, targetPath);

                var genResult = await GenerateForFileAsync(new GenerateFrontEndFileFromBackendRequestDto
                {
                    ProjectName = request.ProjectName,
                    RelativeFilePath = request.TargetRelativeFilePath
                });
                result.ChangedFiles.AddRange(genResult.ChangedFiles);

                var message = string.Format(t.T(LocalStringKey.Directory_Moved), request.SourceRelativeFilePath, request.TargetRelativeFilePath);
                if (genResult.ChangedFiles.Any())
                {
                    message += " " + string.Format(t.T(LocalStringKey.Coding_RegeneratedFiles), string.Join(", ", genResult.ChangedFiles));
                }

                result.Success = true;
                result.Message = message;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Creates a folder under the project root. An existing folder is reported as a failure
        /// rather than thrown, and CreateDirectory also creates any missing parent folders.
        /// </summary>
        [RequireAuthenticated]
        public async Task<OperationResultDto> AddDirectory(AddDirectoryRequestDto request)
        {
            var t = await _localizerFactory.CreateAsync();
            var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            var directoryPath = Path.Combine(basePath, request.RelativeDirectoryPath);

            try
            {
                if (Directory.Exists(directoryPath))
                {
                    return new OperationResultDto
                    {
                        Success = false,
                        Message = string.Format(t.T(LocalStringKey.Directory_AlreadyExists), request.RelativeDirectoryPath)
                    };
                }

                Directory.CreateDirectory(directoryPath);

                return new OperationResultDto
                {
                    Success = true,
                    Message = string.Format(t.T(LocalStringKey.Directory_Added), request.RelativeDirectoryPath)
                };
            }
            catch (Exception ex)
            {
                return new OperationResultDto { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Deletes a folder and everything in it. The path is resolved before the try, so an
        /// escaping path throws to the caller instead of returning a result. A missing folder is
        /// reported before the confirmation flag is checked.
        /// </summary>
        [RequireAuthenticated]
        public async Task<OperationResultDto> DeleteDirectory(DeleteDirectoryRequestDto request)
        {
            var t = await _localizerFactory.CreateAsync();
            var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            var directoryPath = ResolveSafeProjectRelativePath(basePath, request.RelativeDirectoryPath).FullPath;

            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    return new OperationResultDto
                    {
                        Success = false,
                        Message = string.Format(t.T(LocalStringKey.Directory_NotFound), request.RelativeDirectoryPath)
                    };
                }

                if (!request.ConfirmDelete)
                {
                    return new OperationResultDto
                    {
                        Success = false,
                        Message = t.T(LocalStringKey.Directory_DeleteConfirmationRequired)
                    };
                }

                Directory.Delete(directoryPath, recursive: true);

                return new OperationResultDto
                {
                    Success = true,
                    Message = string.Format(t.T(LocalStringKey.Directory_Deleted), request.RelativeDirectoryPath)
                };
            }
            catch (Exception ex)
            {
                return new OperationResultDto { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Moves a folder after checking that the source exists and the target does not. No
        /// TypeScript regeneration runs, even for folders of C# sources.
        /// </summary>
        [RequireAuthenticated]
        public async Task<OperationResultDto> MoveDirectory(MoveDirectoryRequestDto request)
        {
            var t = await _localizerFactory.CreateAsync();
            var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            var sourcePath = ResolveSafeProjectRelativePath(basePath, request.SourceRelativeDirectoryPath).FullPath;
            var targetPath = ResolveSafeProjectRelativePath(basePath, request.TargetRelativeDirectoryPath).FullPath;

            try
            {
                if (!Directory.Exists(sourcePath))
                {
                    return new OperationResultDto
                    {
                        Success = false,
                        Message = string.Format(t.T(LocalStringKey.Directory_SourceNotFound), request.SourceRelativeDirectoryPath)
                    };
                }

                if (Directory.Exists(targetPath))
                {
                    return new OperationResultDto
                    {
                        Success = false,
                        Message = string.Format(t.T(LocalStringKey.Directory_TargetAlreadyExists), request.TargetRelativeDirectoryPath)
                    };
                }

                Directory.Move(sourcePath, targetPath);

                return new OperationResultDto
                {
                    Success = true,
                    Message = string.Format(t.T(LocalStringKey.Directory_Moved), request.SourceRelativeDirectoryPath, request.TargetRelativeDirectoryPath)
                };
            }
            catch (Exception ex)
            {
                return new OperationResultDto { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Has the same body as MoveDirectory and takes the same request type.
        /// </summary>
        [RequireAuthenticated]
        public async Task<OperationResultDto> RenameDirectory(MoveDirectoryRequestDto request)
        {
            var t = await _localizerFactory.CreateAsync();
            var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            var sourcePath = ResolveSafeProjectRelativePath(basePath, request.SourceRelativeDirectoryPath).FullPath;
            var targetPath = ResolveSafeProjectRelativePath(basePath, request.TargetRelativeDirectoryPath).FullPath;

            try
            {
                if (!Directory.Exists(sourcePath))
                {
                    return new OperationResultDto
                    {
                        Success = false,
                        Message = string.Format(t.T(LocalStringKey.Directory_SourceNotFound), request.SourceRelativeDirectoryPath)
                    };
                }

                if (Directory.Exists(targetPath))
                {
                    return new OperationResultDto
                    {
                        Success = false,
                        Message = string.Format(t.T(LocalStringKey.Directory_TargetAlreadyExists), request.TargetRelativeDirectoryPath)
                    };
                }

                Directory.Move(sourcePath, targetPath);

                return new OperationResultDto
                {
                    Success = true,
                    Message = string.Format(t.T(LocalStringKey.Directory_Moved), request.SourceRelativeDirectoryPath, request.TargetRelativeDirectoryPath)
                };
            }
            catch (Exception ex)
            {
                return new OperationResultDto { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Regenerates the TypeScript output affected by one C# file path and returns the files it
        /// wrote or deleted. The first matching rule wins. An /enums/ path rebuilds Enums.ts and
        /// AppDtos.ts, and a /contracts.dto/ path rebuilds AppDtos.ts; both return at once. Any
        /// other path rebuilds the managers of that one file if it sits in a service's Managers
        /// folder, then removes *Manager.ts files that no service produces any more.
        /// </summary>
        public async Task<CSharpApiGenerationResultDto> GenerateForFileAsync(GenerateFrontEndFileFromBackendRequestDto request)
        {
            // Sets the shared context for this project before any path is read from it, so callers
            // need not do so.
            _global.RootDir = ProjectPathHelper.GetProjectRoot(request.ProjectName);

            await _roslyn.EnsureWorkspaceForRoot(_global.GetSolutionFullPath());

            AddOptionalLocalProjectIfExists(_global);
            var result = new CSharpApiGenerationResultDto();

            // targetRaw is used only to derive the lower-case copy that the rules test. The
            // absolute path below is built from the request's own RelativeFilePath.
            var targetRaw = request.RelativeFilePath.NormalizePath();
            var filePath  = targetRaw.ToLowerInvariant();

            // -------------------------
            // Enums.ts
            // -------------------------
            if (filePath.Contains("/enums/"))
            {
                var domainFiles = await _roslyn.GetAllProjectFilesByPathAsync(_global.GetDomainProjFullPath());
                var enumContent = _codeGen.BuildEnumsFile(domainFiles);
                var enumPath = Path.Combine(_global.GetTsOutputDir(), "Enums.ts");
                File.WriteAllText(enumPath, enumContent);
                result.ChangedFiles.Add("Enums.ts");

                // The DTO file is rewritten here too, and the domain enum names are passed to
                // BuildDtosFile along with the DTO files.
                var dtoFiles = await _roslyn.GetAllProjectFilesByPathAsync(_global.GetDtoProjFullPath());
                var domainEnumNames = domainFiles.SelectMany(f => f.Enums).Select(e => e.Name).ToHashSet();

                var dtoContent = _codeGen.BuildDtosFile(dtoFiles, domainEnumNames);
                var dtoPath = Path.Combine(_global.GetTsOutputDir(), "AppDtos.ts");
                File.WriteAllText(dtoPath, dtoContent);
                result.ChangedFiles.Add("AppDtos.ts");

                result.Success = true;
                return result;
            }

            // -------------------------
            // AppDtos.ts
            // -------------------------
            if (filePath.Contains("/contracts.dto/"))
            {
                var domainFiles = await _roslyn.GetAllProjectFilesByPathAsync(_global.GetDomainProjFullPath());

                var dtoFiles = await _roslyn.GetAllProjectFilesByPathAsync(_global.GetDtoProjFullPath());
                var domainEnumNames = domainFiles.SelectMany(f => f.Enums).Select(e => e.Name).ToHashSet();

                var dtoContent = _codeGen.BuildDtosFile(dtoFiles, domainEnumNames);
                var dtoPath = Path.Combine(_global.GetTsOutputDir(), "AppDtos.ts");
                File.WriteAllText(dtoPath, dtoContent);
                result.ChangedFiles.Add("AppDtos.ts");

                result.Success = true;
                return result;
            }

            // Try to find which service this file belongs to
            var matchingService = _global.Services
                .FirstOrDefault(s =>
                    !string.IsNullOrEmpty(s.ManagersRelative) &&
                    filePath.Contains(s.ManagersRelative.NormalizePath().ToLowerInvariant()));

            // matchingService is the first service whose Managers folder, lower-cased, appears
            // anywhere in the path. Api is tested before Local because it was registered first.
            if (matchingService is not null)
            {
                var absolutePath = Path.Combine(_global.RootDir, request.RelativeFilePath);
                var cs           = await _roslyn.GetFileByPathAsync(absolutePath);
                if (cs is not null)
                {
                    // Only public, non-abstract classes whose name ends in 'Manager' (ignoring
                    // case) and that implement IManagerService get a TS file, named after the
                    // class. ChangedFiles records the full path here, unlike the bare names used
                    // for Enums.ts and AppDtos.ts.
                    var managerClasses = cs.Classes.Where(c =>
                        c.Accessibility == AccessibilityEnum.Public &&
                        c.Name.EndsWith("Manager", StringComparison.OrdinalIgnoreCase) &&
                        c.IsAbstract == false &&
                        c.ImplementsIManagerService);

                    foreach (var managerClass in managerClasses)
                    {
                        var tsCode = _codeGen.BuildManagerForClass(managerClass, matchingService.Name);
                        var tsFilePath = Path.Combine(_global.GetTsOutputDir(), managerClass.Name + ".ts");
                        File.WriteAllText(tsFilePath, tsCode);
                        result.ChangedFiles.Add(tsFilePath);
                    }
                }
            }

            // Delete obsolete TS manager files
            var currentManagerNames = await GetAllManagerFileNamesAsync();
            // The expected names come from rebuilding every service's managers, so this step runs
            // a full manager generation even when the file was not a manager.
            DeleteObsoleteTsManagers(_global.GetTsOutputDir(), currentManagerNames, result);

            result.Success = true;
            return result;
        }

        /// <summary>
        /// Runs each query in order and returns one entry per query in the same order. An exception
        /// from any search ends the whole batch.
        /// </summary>
        [RequireAuthenticated]
        public async Task<FindInCodebaseBatchResponseDto> FindInCodebaseBatch(FindInCodebaseBatchRequestDto request)
        {
            var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            var batchResponse = new FindInCodebaseBatchResponseDto();

            foreach (var query in request.Requests)
            {
                var searchResults = await _fileTextEngine.SearchAsync(projectRoot, query.Query, query.FilePath);
                batchResponse.Results.Add(new FindInCodebaseResponseDto
                {
                    Results = searchResults.ToList()
                });
            }

            return batchResponse;
        }

        /// <summary>
        /// Reads several files, copying the shared ProjectName onto each item. A failure for one
        /// item, such as a path that ResolveSafeProjectRelativePath rejects, becomes an entry with
        /// FileExists false and the message, and the remaining items still run.
        /// </summary>
        [RequireAuthenticated]
        public async Task<ReadFilesResponseDto> ReadFiles(ReadFilesRequestDto request)
        {
            var response = new ReadFilesResponseDto();

            foreach (var item in request.Requests)
            {
                item.ProjectName = request.ProjectName;
                try
                {
                    var fileContent = await ReadFile(item);
                    response.Results.Add(fileContent);
                }
                catch (Exception ex)
                {
                    response.Results.Add(new FileContentDto
                    {
                        Name             = Path.GetFileName(item.RelativeFilePath),
                        RelativeFilePath = item.RelativeFilePath,
                        Content          = null,
                        StartLine        = null,
                        EndLine          = null,
                        TotalLineCount   = 0,
                        IsTruncated      = false,
                        FileExists       = false,
                        ErrorMessage     = ex.Message
                    });
                }
            }

            return response;
        }

        /// <summary>
        /// Reads a whole file or a line range, optionally prefixing line numbers. Path resolution
        /// happens outside the try, so a path outside the root throws to the caller. A missing file
        /// returns FileExists false with a localized hint; any other error returns FileExists true
        /// with the exception message and the raw request path.
        /// </summary>
        [RequireAuthenticated]
        public async Task<FileContentDto> ReadFile(ReadFileRequestDto request)
        {
            var t = await _localizerFactory.CreateAsync();

            var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            var (filePath, normalizedRel) = ResolveSafeProjectRelativePath(basePath, request.RelativeFilePath);

            try
            {
                // Line bounds arrive as long values and are clamped into int. Example: a StartLine
                // of 0 or below becomes 1, an EndLine of 0 or below is ignored, and 5000000000
                // becomes int.MaxValue.
                var requestedStartLine = request.StartLine ?? 1L;
                if (requestedStartLine < 1)
                {
                    requestedStartLine = 1;
                }

                var startLine = requestedStartLine > int.MaxValue
                    ? int.MaxValue
                    : (int)requestedStartLine;

                int? endLine = null;
                if (request.EndLine.HasValue && request.EndLine.Value >= 1L)
                {
                    endLine = request.EndLine.Value > int.MaxValue
                        ? int.MaxValue
                        : (int)request.EndLine.Value;
                }

                var usesLineSlice = startLine > 1 || endLine.HasValue;

                if (usesLineSlice)
                {
                    var slice = _fileSystemAccessor.ReadFileSlice(filePath, startLine, endLine);
                    var contentToReturn = slice.Content;
                    if (request.IncludeLineNumber)
                    {
                        // Numbering starts at the slice's own StartLine as reported by
                        // ReadFileSlice, so the numbers match positions in the file.
                        contentToReturn = AddLineNumbers(contentToReturn ?? string.Empty, slice.StartLine);
                    }

                    return new FileContentDto
                    {
                        Name             = Path.GetFileName(filePath),
                        RelativeFilePath = normalizedRel,
                        Content          = contentToReturn,
                        StartLine        = slice.StartLine,
                        EndLine          = slice.EndLine,
                        TotalLineCount   = slice.TotalLines,
                        IsTruncated      = slice.IsTruncated,
                        FileExists       = true
                    };
                }

                var simpleFile = _fileSystemAccessor.ReadFile(filePath);
                // CountLines counts a trailing newline as starting one more line. For example, the
                // text a, newline, b, newline reports EndLine and TotalLineCount 3.
                var contentLineCount = CountLines(simpleFile.Content);
                var returnedContent = simpleFile.Content;
                if (request.IncludeLineNumber)
                {
                    returnedContent = AddLineNumbers(returnedContent ?? string.Empty, 1);
                }

                return new FileContentDto
                {
                    Name             = simpleFile.Name,
                    RelativeFilePath = normalizedRel,
                    Content          = returnedContent,
                    StartLine        = 1,
                    EndLine          = contentLineCount,
                    TotalLineCount   = contentLineCount,
                    IsTruncated      = false,
                    FileExists       = true
                };
            }
            catch (FileNotFoundException)
            {
                return new FileContentDto
                {
                    Name             = Path.GetFileName(filePath),
                    RelativeFilePath = normalizedRel,
                    Content          = null,
                    StartLine        = null,
                    EndLine          = null,
                    TotalLineCount   = 0,
                    IsTruncated      = false,
                    FileExists       = false,
                    ErrorMessage     = string.Format(t.T(LocalStringKey.Coding_FileNotFoundVerifyPath), normalizedRel)
                };
            }
            catch (Exception ex)
            {
                return new FileContentDto
                {
                    Name             = Path.GetFileName(filePath),
                    RelativeFilePath = request.RelativeFilePath,
                    Content          = null,
                    StartLine        = null,
                    EndLine          = null,
                    TotalLineCount   = 0,
                    IsTruncated      = false,
                    FileExists       = true,
                    ErrorMessage     = ex.Message
                };
            }
        }

        /// <summary>
        /// Resolves and validates a user-supplied relative path so the result stays under the project root.
        /// </summary>
        internal static (string FullPath, string NormalizedRel) ResolveSafeProjectRelativePath(string projectRoot, string? relativeFilePath)
        {
            // Backslashes and slashes both become the platform separator. Then a leading './' and
            // any leading separators are dropped, and the rest is combined with the full root.
            var trimmed = (relativeFilePath ?? string.Empty).Trim();
            trimmed = trimmed.Replace('\\', Path.DirectorySeparatorChar)
                             .Replace('/', Path.DirectorySeparatorChar);

            string prefix = "." + Path.DirectorySeparatorChar;
            if (trimmed.StartsWith(prefix, StringComparison.Ordinal))
            {
                trimmed = trimmed.Substring(prefix.Length);
            }

            trimmed = trimmed.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var rootFull = Path.GetFullPath(projectRoot);
            var full = Path.GetFullPath(Path.Combine(rootFull, trimmed));
            var rootWithSep = rootFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;

            // The result must lie strictly below the root, so the root plus a separator must
            // prefix it. Example with root /p: 'src/a.cs' gives (/p/src/a.cs, 'src/a.cs').
            // '../q/a.cs' resolves to /q/a.cs and throws. '/etc/x' is trimmed to 'etc/x' and stays
            // inside the root. An empty path resolves to the root itself, which fails the test
            // when the root has no trailing separator.
            if (!full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Invalid relative file path.");
            }

            // normalizedRel is built from the trimmed input, not from the resolved path, so '..'
            // segments that stay inside the root are kept; 'a/../b.cs' is returned as given.
            var normalizedRel = trimmed.Replace(Path.DirectorySeparatorChar, '/');
            return (full, normalizedRel);
        }

        /// <summary>
        /// Prefixes each line with its line number followed by a space.
        /// </summary>
        internal static string AddLineNumbers(string text, int startingAt)
        {
            // Null or empty input gives an empty string. Lines are split on LF, a CR before the LF
            // is dropped, and the output is joined with LF. Example: 'x' CRLF 'y' with startingAt
            // 10 gives '10 x' LF '11 y'. A trailing LF adds no extra numbered line.
            if (string.IsNullOrEmpty(text))
            {
                return text ?? string.Empty;
            }

            var sb = new System.Text.StringBuilder();
            var lineNumber = startingAt;
            var i = 0;

            while (i < text.Length)
            {
                var lineStart = i;
                while (i < text.Length && text[i] != '\n')
                {
                    i++;
                }

                var lineEnd = i;
                var line = text.Substring(lineStart, lineEnd - lineStart);
                if (line.EndsWith("\r"))
                {
                    line = line[..^1];
                }

                if (sb.Length > 0)
                {
                    sb.Append('\n');
                }

                sb.Append(lineNumber.ToString());
                sb.Append(' ');
                sb.Append(line);
                lineNumber++;

                if (i < text.Length && text[i] == '\n')
                {
                    i++;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Changes an existing, non-generated file from a unified diff or from full new content,
        /// optionally as a dry run. A dry run returns PreviewContent, writes nothing and
        /// regenerates nothing. Otherwise the file is written and TypeScript is regenerated for its
        /// path.
        /// </summary>
        [RequireAuthenticated]
        public async Task<UpdateFileResponseDto> UpdateFile(UpdateFileRequestDto request)
        {
            var t = await _localizerFactory.CreateAsync();
            var response = new UpdateFileResponseDto { DryRun = request.DryRun };
            try
            {
                var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                var filePath = ResolveSafeProjectRelativePath(basePath, request.RelativeFilePath).FullPath;

                // The existence check runs before the generated-file check, so a missing generated
                // file is reported as missing.
                if (!File.Exists(filePath))
                {
                    throw new FileNotFoundException(t.T(LocalStringKey.Coding_SpecifiedFileDoesNotExist));
                }

                if (IsGeneratedTsFile(request.RelativeFilePath))
                {
                    throw new InvalidOperationException(GetGeneratedFileMessage(t, request.RelativeFilePath));
                }

                var originalContent = _fileSystemAccessor.ReadFile(filePath).Content;
                string newContent;

                // A diff wins over NewContent when both are sent. An empty NewContent is rejected,
                // unlike in BatchedRepoFs, where an empty replacement is written.
                if (!string.IsNullOrWhiteSpace(request.UnifiedDiff))
                {
                    // Accept unified diff, apply/validate using engine
                    newContent = _diffEngine.ApplyUnifiedDiff(originalContent, request.UnifiedDiff!, request.RelativeFilePath);
                }
                else if (!string.IsNullOrEmpty(request.NewContent))
                {
                    newContent = request.NewContent;
                }
                else
                {
                    throw new InvalidOperationException(t.T(LocalStringKey.Coding_UpdateFileRequiresDiffOrContent));
                }

                // If we're dry-running, return the preview without writing.
                if (request.DryRun == true)
                {
                    response.Success = true;
                    response.PreviewContent = newContent;
                    response.Message = string.Format(t.T(LocalStringKey.Coding_ValidatedDiff), request.RelativeFilePath);
                    return response;
                }

                // If the user edited the tentative diff before approving,
                // write the edited content instead of the generated one so the file-system
                // matches exactly what was displayed and approved in the UI.
                var finalContent = request.UserEditedContent ?? newContent;
                _fileSystemAccessor.WriteFile(filePath, finalContent);

                // Regenerate affected TypeScript files
                var result = await GenerateForFileAsync(new GenerateFrontEndFileFromBackendRequestDto
                {
                    ProjectName = request.ProjectName,
                    RelativeFilePath = request.RelativeFilePath
                });
                response.ChangedFiles.AddRange(result.ChangedFiles);
                response.Success = true;
                response.Message = string.Format(t.T(LocalStringKey.Coding_FileUpdatedSuccessfully), request.RelativeFilePath);
                if (result.ChangedFiles.Any())
                {
                    response.Message += " " + string.Format(t.T(LocalStringKey.Coding_RegeneratedFiles), string.Join(", ", result.ChangedFiles));
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Creates a file with the given content through FileSystemAccessor and regenerates
        /// TypeScript for its path. An existing file or a generated TS path is refused before
        /// anything is written.
        /// </summary>
        [RequireAuthenticated]
        public async Task<CSharpApiGenerationResultDto> AddNewFile(AddFileRequestDto request)
        {
            var t = await _localizerFactory.CreateAsync();
            var result = new CSharpApiGenerationResultDto();
            try
            {
                var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                var filePath = ResolveSafeProjectRelativePath(basePath, request.RelativeFilePath).FullPath;

                if (File.Exists(filePath))
                {
                    throw new InvalidOperationException(t.T(LocalStringKey.Coding_FileAlreadyExists));
                }

                if (IsGeneratedTsFile(request.RelativeFilePath))
                {
                    throw new InvalidOperationException(GetGeneratedFileMessage(t, request.RelativeFilePath));
                }

                _fileSystemAccessor.WriteFile(filePath, request.Content);

                var genResult = await GenerateForFileAsync(new GenerateFrontEndFileFromBackendRequestDto
                {
                    ProjectName = request.ProjectName,
                    RelativeFilePath = request.RelativeFilePath
                });
                result.ChangedFiles.AddRange(genResult.ChangedFiles);
                result.Message = string.Format(t.T(LocalStringKey.Coding_FileAddedSuccessfully), request.RelativeFilePath);
                if (genResult.ChangedFiles.Any())
                {
                    result.Message += " " + string.Format(t.T(LocalStringKey.Coding_RegeneratedFiles), string.Join(", ", genResult.ChangedFiles));
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Deletes a file and updates the generated TypeScript without calling
        /// GenerateForFileAsync. A missing file is not an error. Enum paths rebuild Enums.ts only
        /// and DTO paths rebuild AppDtos.ts. A file in a service's Managers folder removes the TS
        /// file named after the C# file's stem, so Managers/UserManager.cs removes UserManager.ts;
        /// no other manager cleanup runs.
        /// </summary>
        [RequireAuthenticated]
        public async Task<OperationResultDto> DeleteFile(DeleteFileRequestDto request)
        {
            var t = await _localizerFactory.CreateAsync();
            try
            {
                var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                var filePath = ResolveSafeProjectRelativePath(basePath, request.RelativeFilePath).FullPath;

                if (IsGeneratedTsFile(request.RelativeFilePath))
                {
                    throw new InvalidOperationException(GetGeneratedFileMessage(t, request.RelativeFilePath));
                }

                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                // Re-run backend → frontend generation
                _global.RootDir = basePath;
                await _roslyn.EnsureWorkspaceForRoot(_global.GetSolutionFullPath());
                AddOptionalLocalProjectIfExists(_global);

                // The rules test this lower-case path, while the TS file name below is taken from
                // the resolved full path.
                var lower = request.RelativeFilePath.NormalizePath().ToLowerInvariant();

                if (lower.Contains("/enums/"))
                {
                    var domainFiles = await _roslyn.GetAllProjectFilesByPathAsync(_global.GetDomainProjFullPath());
                    var enumContent = _codeGen.BuildEnumsFile(domainFiles);
                    var enumPath = Path.Combine(_global.GetTsOutputDir(), "Enums.ts");
                    File.WriteAllText(enumPath, enumContent);
                }
                else if (lower.Contains("/contracts.dto/"))
                {
                    var domainFiles = await _roslyn.GetAllProjectFilesByPathAsync(_global.GetDomainProjFullPath());
                    var dtoFiles = await _roslyn.GetAllProjectFilesByPathAsync(_global.GetDtoProjFullPath());
                    var domainEnumNames = domainFiles.SelectMany(f => f.Enums).Select(e => e.Name).ToHashSet();
                    var dtoContent = _codeGen.BuildDtosFile(dtoFiles, domainEnumNames);
                    var dtoPath = Path.Combine(_global.GetTsOutputDir(), "AppDtos.ts");
                    File.WriteAllText(dtoPath, dtoContent);
                }
                else
                {
                    var matchingService = _global.Services.FirstOrDefault(s =>
                        !string.IsNullOrEmpty(s.ManagersRelative) &&
                        lower.Contains(s.ManagersRelative.NormalizePath().ToLowerInvariant()));
                    if (matchingService is not null)
                    {
                        var tsPath = Path.Combine(_global.GetTsOutputDir(), Path.GetFileNameWithoutExtension(filePath) + ".ts");
                        if (File.Exists(tsPath))
                        {
                            File.Delete(tsPath);
                        }
                    }
                }

                var message = string.Format(t.T(LocalStringKey.Coding_FileDeletedUpdatedTypescript), request.RelativeFilePath);
                return new OperationResultDto
                {
                    Success = true,
                    Message = message
                };
            }
            catch (Exception ex)
            {
                return new OperationResultDto
                {
                    Success = false,
                    Message = ex.Message
                };
            }
        }

        /// <summary>
        /// Restores one file to its fork-point state from main through the git accessor, then
        /// regenerates TypeScript for that path. The files changed by regeneration are listed in
        /// the message.
        /// </summary>
        [RequireAuthenticated]
        public async Task<OperationResultDto> UndoFileChanges(Services.Contracts.Dto.UndoFileChangesRequestDto request)
        {
            var t = await _localizerFactory.CreateAsync();
            if (request is null || string.IsNullOrWhiteSpace(request.ProjectName) || string.IsNullOrWhiteSpace(request.RelativeFilePath))
            {
                return new OperationResultDto { Success = false, Message = t.T(LocalStringKey.Coding_InvalidUndoFileRequest) };
            }

            try
            {
                var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);

                // Revert this file back to the session's fork point state
                _gitAccessor.DiscardFileChangesBackToForkPointFromMain(basePath, request.RelativeFilePath);

                // Regenerate frontend files to match the reverted backend file
                var genResult = await GenerateForFileAsync(new GenerateFrontEndFileFromBackendRequestDto
                {
                    ProjectName = request.ProjectName,
                    RelativeFilePath = request.RelativeFilePath
                });

                var msg = string.Format(t.T(LocalStringKey.Coding_RevertedFileChanges), request.RelativeFilePath);
                if (genResult.ChangedFiles.Any())
                {
                    msg += " " + string.Format(t.T(LocalStringKey.Coding_RegeneratedFiles), string.Join(", ", genResult.ChangedFiles));
                }

                return new OperationResultDto { Success = true, Message = msg };
            }
            catch (Exception ex)
            {
                return new OperationResultDto { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Discards every change back to the fork point, then clears the task's config diffs in the
        /// cloud when both ids are non-empty. Success reflects only the config reset: it is true
        /// when the ids are empty, and false when the cloud call throws or reports failure, even
        /// though the files were already reverted. TypeScript files are not regenerated here.
        /// </summary>
        [RequireAuthenticated]
        public async Task<OperationResultDto> UndoAllTaskChanges(Services.Contracts.Dto.UndoAllTaskChangesRequestDto request)
        {
            var t = await _localizerFactory.CreateAsync();
            try
            {
                var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                _gitAccessor.DiscardAllChangesBackToForkPointFromMain(basePath);

                // Also reset task config diffs (best-effort)
                var configReset = true;
                if (request.ProjectId != Guid.Empty && request.TaskId != Guid.Empty)
                {
                    try
                    {
                        var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                            managerName: "TaskManager",
                            methodName: "ClearTaskConfigDiffs",
                            requestPayload: new Contracts.Dto.Tasks.ClearTaskConfigDiffsRequestDto
                            {
                                ProjectId = request.ProjectId,
                                TaskId = request.TaskId
                            });

                        configReset = result.Success;
                    }
                    catch
                    {
                        configReset = false;
                    }
                }

                return new OperationResultDto
                {
                    Success = configReset,
                    Message = string.Format(t.T(LocalStringKey.Coding_AllUncommittedChangesReverted), request.ProjectName)
                };
            }
            catch (Exception ex)
            {
                return new OperationResultDto { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Passes the request through to PackageManagementEngine; no project path is involved.
        /// </summary>
        [RequireAuthenticated]

        public async Task<NugetPackageSearchResultDto> SearchNugetPackages(NugetPackageSearchRequestDto request)
        {
            var result = await _packageEngine.SearchNugetPackagesAsync(request);
            return result;
        }

        [RequireAuthenticated]
        public async Task<NpmPackageSearchResultDto> SearchNpmPackages(NpmPackageSearchRequestDto request)
        {
            var result = await _packageEngine.SearchNpmPackagesAsync(request);
            return result;
        }

        /// <summary>
        /// Adds the package to the first .csproj that Directory.GetFiles returns anywhere below the
        /// project root, which may be any of several. When there is none, FileNotFoundException is
        /// thrown to the caller rather than returned as a result.
        /// </summary>
        [RequireAuthenticated]

        public async Task<AddNugetPackageResultDto> AddNugetPackage(AddNugetPackageRequestDto request)
        {
            var t = await _localizerFactory.CreateAsync();
            
            var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);

            var csproj = Directory
                .GetFiles(basePath, "*.csproj", SearchOption.AllDirectories)
                .FirstOrDefault();

            if (csproj is null)
            {
                throw new FileNotFoundException(
                    string.Format(t.T(LocalStringKey.Coding_CouldNotFindCsproj), request.ProjectName, basePath));
            }

            var result = await _packageEngine.AddNugetPackageAsync(request, csproj);
            return result;
        }

        /// <summary>
        /// Uses react-app/package.json when it exists, otherwise the first package.json found that
        /// is not inside node_modules. When neither exists, FileNotFoundException is thrown.
        /// </summary>
        [RequireAuthenticated]
        public async Task<AddNpmPackageResultDto> AddNpmPackage(AddNpmPackageRequestDto request)
        {
            var t = await _localizerFactory.CreateAsync();
            
            var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);

            // Prefer react-app, but fall back to the first package.json we can find.
            var preferred = Path.Combine(basePath, "react-app", "package.json");
            var packageJsonPath = File.Exists(preferred) ? preferred : null;

            packageJsonPath ??= Directory
                .GetFiles(basePath, "package.json", SearchOption.AllDirectories)
                .FirstOrDefault(p => !p.Contains($"{Path.DirectorySeparatorChar}node_modules{Path.DirectorySeparatorChar}"));

            if (packageJsonPath is null)
            {
                throw new FileNotFoundException(
                    string.Format(t.T(LocalStringKey.Coding_CouldNotFindPackageJson), request.ProjectName, basePath));
            }

            var result = await _packageEngine.AddNpmPackageAsync(request, packageJsonPath);
            return result;
        }

        /// <summary>
        /// Collects the file names that every service's managers would generate. The generated
        /// content is discarded and only the names are kept, compared ignoring case.
        /// </summary>
        private async Task<HashSet<string>> GetAllManagerFileNamesAsync()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var svc in _global.Services)
            {
                var svcFiles = await _roslyn.GetAllProjectFilesByPathAsync(svc.GetCsprojFullPath(_global));
                var managers = _codeGen.BuildManagers(svcFiles, svc.Name);

                foreach (var (fileName, _) in managers)
                {
                    names.Add(fileName);
                }
            }

            return names;
        }

        /// <summary>
        /// Deletes files at the top level of tsDir whose name ends in Manager.ts and is not
        /// expected, recording each full path in result.ChangedFiles. Example: with expected
        /// {UserManager.ts} and a folder holding UserManager.ts and OldManager.ts, only
        /// OldManager.ts is deleted.
        /// </summary>
        private void DeleteObsoleteTsManagers(
            string tsDir,
            HashSet<string> expectedNames,
            CSharpApiGenerationResultDto result)
        {
            foreach (var file in Directory.GetFiles(tsDir, "*Manager.ts"))
            {
                var fileName = Path.GetFileName(file);
                if (!expectedNames.Contains(fileName))
                {
                    File.Delete(file);
                    result.ChangedFiles.Add(file);
                }
            }
        }

        /// <summary>
        /// Registers the Local service when Services/App.Local/App.Local.csproj exists under the
        /// current RootDir. The name check keeps it from being added twice. Once added, it stays in
        /// the shared list for every later project this instance handles.
        /// </summary>
        private void AddOptionalLocalProjectIfExists(GlobalSystemContext global)
        {
            var localCsproj = PathUtility.CombineAndNormalize("Services", "App.Local", "App.Local.csproj");
            var localCsprojAbs = Path.Combine(global.RootDir, localCsproj);

            if (File.Exists(localCsprojAbs))
            {
                if (!global.Services.Any(s => s.Name.Equals("Local", StringComparison.OrdinalIgnoreCase)))
                {
                    global.Services.Add(new ServiceContext("Local", localCsproj)
                    {
                        ManagersRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Managers"),
                        EnginesRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Engines"),
                        AccessorsRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Accessors"),
                        UtilitiesRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Utilities")
                    });
                }
            }
        }

        /// <summary>
        /// Treats a path as generated when, lower-cased, it starts with the TS output folder and
        /// its file name is enums.ts or appdtos.ts, or contains 'manager'. Examples:
        /// 'react-app/src/api/UserManager.ts' and 'react-app/src/api/managerUtils.ts' count as
        /// generated; 'react-app/src/views/UserManager.tsx' does not, being outside the folder.
        /// </summary>
        private bool IsGeneratedTsFile(string relativePath)
        {
            var normalized = relativePath.NormalizePath().ToLowerInvariant();
            var tsOutputRel = _global.TsOutputRelative.NormalizePath().ToLowerInvariant();

            // Must be inside TS output folder
            if (!normalized.StartsWith(tsOutputRel))
                return false;

            // Exact generated files
            var fileName = Path.GetFileName(normalized);

            return fileName == "enums.ts"
                   || fileName == "appdtos.ts"
                   || fileName.Contains("manager");   // generated Manager TS files
        }

        /// <summary>
        /// Picks a localized refusal message by file name. A name flagged for containing 'manager'
        /// that does not end in manager.ts gets the generic message.
        /// </summary>
        private string GetGeneratedFileMessage(ILocalizer t, string relativePath)
        {
            var normalized = relativePath.NormalizePath().ToLowerInvariant();
            var fileName = Path.GetFileName(normalized);

            if (fileName == "enums.ts")
            {
                return t.T(LocalStringKey.Coding_GeneratedFileEnumsCannotModify);
            }

            if (fileName == "appdtos.ts")
            {
                return t.T(LocalStringKey.Coding_GeneratedFileDtosCannotModify);
            }

            if (fileName != null && fileName.EndsWith("manager.ts"))
            {
                return t.T(LocalStringKey.Coding_GeneratedFileManagersCannotModify);
            }

            return t.T(LocalStringKey.Coding_GeneratedFileGenericCannotModify);
        }

        /// <summary>
        /// Counts one line plus one per LF, and null or empty text gives 0. Example: 'a' is 1, 'a'
        /// LF 'b' is 2, and 'a' LF is also 2.
        /// </summary>
        private static int CountLines(string content)
        {
            if (string.IsNullOrEmpty(content)) return 0;

            int lines = 1;
            int index = 0;

            while ((index = content.IndexOf('\n', index)) != -1)
            {
                lines++;
                index++;   // move past the newline
            }

            return lines;
        }

        private DirectoryNodeDto ConvertDirectoryNodeToDto(
            Contracts.Domain.Database.DirectoryNode node)
        {
            return new DirectoryNodeDto
            {
                Name = node.Name,
                Subdirectories = node.Subdirectories
                    .Select(ConvertDirectoryNodeToDto)
                    .ToList(),
                Files = node.Files.Select(file => new FileEntryDto
                {
                    FileName = file.Name,
                    FilePath = file.RelativePath
                }).ToList()
            };
        }

        private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".ts",
            ".tsx",
            ".js",
            ".jsx",
            ".css",
            ".html",
            ".json",
            ".cs"
        };

        /// <summary>
        /// Turns backslashes into slashes and drops leading slashes, keeping case; null becomes
        /// empty. Example: '\Services\App.Api' becomes 'Services/App.Api'.
        /// </summary>
        internal static string NormalizeRepositoryPath(string? path)
        {
            return (path ?? string.Empty)
                .Replace('\\', '/')
                .TrimStart('/');
        }

        /// <summary>
        /// True when the file is the folder itself or lies under it, ignoring case; the added '/'
        /// stops partial names from matching. Example with 'react-app/src/views':
        /// 'react-app/src/views/Home.tsx' matches and 'react-app/src/viewsOld/a.tsx' does not. A
        /// blank folder never matches.
        /// </summary>
        internal static bool PathMatchesDirectory(string normalizedFile, string normalizedDir)
        {
            if (string.IsNullOrWhiteSpace(normalizedDir)) return false;
            if (normalizedFile.Equals(normalizedDir, StringComparison.OrdinalIgnoreCase)) return true;
            return normalizedFile.StartsWith(normalizedDir.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first section whose prefix contains the file, in the fixed order Views,
        /// Components, Stores, Managers, Engines, Accessors, Utilities, Contracts, and 'Other'
        /// otherwise. The order only decides the outcome where prefixes nest.
        /// </summary>
        private static string ClassifyChangedPath(
            string normalizedFile,
            string viewPrefix,
            string componentPrefix,
            string storePrefix,
            List<string> managerPrefixes,
            List<string> enginePrefixes,
            List<string> accessorPrefixes,
            List<string> utilityPrefixes,
            List<string> contractPrefixes)
        {
            if (PathMatchesDirectory(normalizedFile, viewPrefix)) return "Views";
            if (PathMatchesDirectory(normalizedFile, componentPrefix)) return "Components";
            if (PathMatchesDirectory(normalizedFile, storePrefix)) return "Stores";

            if (managerPrefixes.Any(p => PathMatchesDirectory(normalizedFile, p))) return "Managers";
            if (enginePrefixes.Any(p => PathMatchesDirectory(normalizedFile, p))) return "Engines";
            if (accessorPrefixes.Any(p => PathMatchesDirectory(normalizedFile, p))) return "Accessors";
            if (utilityPrefixes.Any(p => PathMatchesDirectory(normalizedFile, p))) return "Utilities";
            if (contractPrefixes.Any(p => PathMatchesDirectory(normalizedFile, p))) return "Contracts";

            return "Other";
        }

        /// <summary>
        /// Writes base64-encoded files into an existing folder under the project root. Checks run
        /// in this order: request fields, target inside the root (the root itself is allowed),
        /// target folder exists, and no file name already present. Any conflict returns before
        /// anything is written, listing every clashing name. Files are then decoded and written one
        /// by one.
        /// </summary>
        [RequireAuthenticated]
        public async Task<OperationResultDto> UploadAttachments(UploadAttachmentsRequestDto request)
        {
            var t = await _localizerFactory.CreateAsync();
            try
            {
                if (request is null) throw new ArgumentNullException(nameof(request));
                if (string.IsNullOrWhiteSpace(request.ProjectName)) throw new ArgumentException(t.T(LocalStringKey.Upload_ProjectNameRequired));
                if (string.IsNullOrWhiteSpace(request.TargetDirectory)) throw new ArgumentException(t.T(LocalStringKey.Upload_TargetDirectoryRequired));
                if (request.Files == null || request.Files.Count == 0) throw new ArgumentException(t.T(LocalStringKey.Upload_NoFilesProvided));

                var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                var targetDirFull = Path.GetFullPath(Path.Combine(basePath, request.TargetDirectory));
                var baseFull = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!targetDirFull.Equals(baseFull, StringComparison.OrdinalIgnoreCase)
                    && !targetDirFull.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(t.T(LocalStringKey.Upload_TargetOutsideProjectRoot));
                }

                if (!Directory.Exists(targetDirFull))
                {
                    throw new DirectoryNotFoundException(string.Format(t.T(LocalStringKey.Upload_TargetDirectoryNotFound), request.TargetDirectory));
                }

                var conflicts = new List<string>();
                foreach (var f in request.Files)
                {
                    var destPath = Path.Combine(targetDirFull, f.FileName);
                    if (File.Exists(destPath))
                    {
                        conflicts.Add(f.FileName);
                    }
                }

                if (conflicts.Count > 0)
                {
                    return new OperationResultDto
                    {
                        Success = false,
                        Message = string.Format(t.T(LocalStringKey.Upload_ConflictsAlreadyExist), string.Join(", ", conflicts), request.TargetDirectory)
                    };
                }

                foreach (var file in request.Files)
                {
                    // Invalid base64 throws FormatException, which the outer catch returns as the
                    // result message.
                    var bytes = Convert.FromBase64String(file.Base64Content ?? string.Empty);
                    // A name is accepted only when it has no folder part: 'logo.png' passes and
                    // 'img/logo.png' fails.
                    if (Path.GetFileName(file.FileName) != file.FileName)
                    {
                        throw new InvalidOperationException("Invalid file name.");
                    }
                    var destPath = Path.Combine(targetDirFull, file.FileName);
                    await File.WriteAllBytesAsync(destPath, bytes);
                }

                return new OperationResultDto
                {
                    Success = true,
                    Message = string.Format(t.T(LocalStringKey.Upload_UploadedFilesToDirectory), request.Files.Count, request.TargetDirectory)
                };
            }
            catch (Exception ex)
            {
                return new OperationResultDto
                {
                    Success = false,
                    Message = ex.Message
                };
            }
        }

        #endregion
    }
}
