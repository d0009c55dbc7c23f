using App.Local;
using App.Local.Accessors;
using App.Local.Auth;
using App.Local.Engines;
using App.Local.Managers;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker;
using App.ServiceInvoker.Interfaces;
using Azure.Core.Pipeline;
using Azure.ResourceManager;
using Jering.Javascript.NodeJS;
using Microsoft.Build.Locator;
using Services.App.Local.Engines;
using Services.App.Local.Managers;
using Serilog;
using Services.App.Local.Accessors;
using Services.App.Local.Engines.ArtifactEditing;
using Services.App.Local.Managers;

Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

// RoslynProjectAccessor and CSharpSolutionAccessor open user solutions with MSBuildWorkspace: find this machine's MSBuild once, before its first use.
if (!MSBuildLocator.IsRegistered) MSBuildLocator.RegisterDefaults();

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSerilog();

var configuration = builder.Configuration.GetSection(nameof(LocalAppConfiguration)).Get<LocalAppConfiguration>() ?? new LocalAppConfiguration();
var outsideHosts = builder.Configuration.GetSection("OutsideHosts").Get<Dictionary<string, string>>() ?? new();
builder.Services.AddSingleton(configuration);

builder.Services.AddHttpContextAccessor();
builder.Services.ConfigureHttpClientDefaults(http => http.AddHttpMessageHandler(() => new OutsideHostRedirectHandler(outsideHosts)));
builder.Services.AddHttpClient();
builder.Services.AddHttpClient("LongRunning", c => c.Timeout = TimeSpan.FromMinutes(30));
builder.Services.AddHttpClient("Arm");
// The ARM pipeline keeps https (its bearer-token policy needs it); the "Arm" client's handler points the host at its stand-in below it.
builder.Services.AddSingleton(sp => new ArmClientOptions { Transport = new HttpClientTransport(sp.GetRequiredService<IHttpClientFactory>().CreateClient("Arm")) });

// One user's desktop backend: the request's token and user are shared with the managers it calls.
builder.Services.AddSingleton<TokenStoreService>();
builder.Services.AddSingleton<LocalUserContextService>();
builder.Services.AddSingleton<LocalizerFactory>();
builder.Services.AddSingleton<IAuthHandler, LocalAuthHandler>();

builder.Services.AddSingleton<CloudServiceAccessor>();
builder.Services.AddSingleton<AzureSdkAccessor>();
builder.Services.AddSingleton<LocalSupabaseApiAccessor>();
builder.Services.AddSingleton<TokenEngine>();
builder.Services.AddSingleton<SupabaseEngine>();

// A user's project on disk: files, git, its C# solution and the code generated from it.
builder.Services.AddSingleton<FileSystemAccessor>();
builder.Services.AddSingleton<LocalGitRepositoryAccessor>();
builder.Services.AddSingleton<RoslynProjectAccessor>();
builder.Services.AddSingleton<DirectoryEngine>();
builder.Services.AddSingleton<FileTextEngine>();
builder.Services.AddSingleton<UnifiedDiffEngine>();
builder.Services.AddSingleton<CodeGenEngine>();
builder.Services.AddSingleton<ArchitectureEngine>();
builder.Services.AddSingleton<SourceControlEngine>();
builder.Services.AddSingleton<ConfigEngine>();
builder.Services.AddSingleton<PackageManagementEngine>();
// CodingManager keeps the project it is working on (its GlobalSystemContext) in its fields: one per call.
builder.Services.AddTransient<CodingManager>();
builder.Services.AddSingleton<NodeProcessAccessor>();
builder.Services.AddSingleton<DotnetProcessAccessor>();
builder.Services.AddSingleton<ProcessExecutorAccessor>();
builder.Services.AddSingleton<SolutionEngine>();
builder.Services.AddSingleton<LocalSolutionManager>();
builder.Services.AddSingleton<AppRunManager>();
builder.Services.AddSingleton<SideEffectJobWorker>();
builder.Services.AddHostedService<ProcessCleanupService>();

// The semantic model of a user's code; TypeScriptAnalysisInvoker runs ../../Javascript/analyze.js from src/App.Local.
StaticNodeJSService.Configure<NodeJSProcessOptions>(o => o.ProjectPath = Path.Combine(builder.Environment.ContentRootPath, "src", "App.Local"));
builder.Services.AddSingleton<CSharpParsingAccessor>();
builder.Services.AddSingleton<TypeScriptParsingEngine>();
builder.Services.AddSingleton<SemanticCompositionEngine>();
builder.Services.AddSingleton<CallStackEngine>();
builder.Services.AddSingleton<SemanticModelManager>();
builder.Services.AddSingleton<ReactParsingEngine>();
builder.Services.AddSingleton<OperationsManager>();

// Tasks: working on a task's branch, completing it, reviewing it and resolving its conflicts with main.
builder.Services.AddSingleton<GitFailureHandlingEngine>();
// Like CodingManager, they keep the project they work on (their GlobalSystemContext) in their fields: one per call.
builder.Services.AddTransient<LocalReviewManager>();
builder.Services.AddTransient<LocalTaskManager>();

builder.Services.AddSingleton<LocalInsightsManager>();
builder.Services.AddSingleton<IInsightsLogger>(sp => sp.GetRequiredService<LocalInsightsManager>());
builder.Services.AddSingleton<LocalUserManager>();
// LocalMigrationManager keeps the run's Azure re-auth and notice flags in its fields: one per call.
builder.Services.AddTransient<LocalMigrationManager>();

// Projects and their cloud environments.
builder.Services.AddSingleton<AzureResourceEngine>();
builder.Services.AddSingleton<EnvironmentCleanupEngine>();
builder.Services.AddSingleton<LocalProjectManager>();

// Artifacts: the accessor holds the open solution, so everything here is one per app.
builder.Services.AddSingleton<CSharpSolutionAccessor>();
builder.Services.AddSingleton<ManagerEditingEngine>();
builder.Services.AddSingleton<EngineEditingEngine>();
builder.Services.AddSingleton<AccessorEditingEngine>();
builder.Services.AddSingleton<BackendUtilityEditingEngine>();
builder.Services.AddSingleton<EnumEditingEngine>();
builder.Services.AddSingleton<DtoEditingEngine>();
builder.Services.AddSingleton<DatabaseContractEditingEngine>();
builder.Services.AddSingleton<LogicContractEditingEngine>();
builder.Services.AddSingleton<ViewEditingEngine>();
builder.Services.AddSingleton<ComponentEditingEngine>();
builder.Services.AddSingleton<StoreEditingEngine>();
builder.Services.AddSingleton<FrontendUtilityEditingEngine>();
builder.Services.AddSingleton<ArtifactManager>();

var app = builder.Build();
app.Services.GetRequiredService<SideEffectJobWorker>(); // starts reading the side-effect job queue
app.MapServiceInvoker();
app.Run();

public partial class Program;
