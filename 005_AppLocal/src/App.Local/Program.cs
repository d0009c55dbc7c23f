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
using Microsoft.Build.Locator;
using Serilog;

Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

// RoslynProjectAccessor opens user solutions with MSBuildWorkspace: find this machine's MSBuild once, before its first use.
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
builder.Services.AddSingleton<SideEffectJobWorker>();
builder.Services.AddHostedService<ProcessCleanupService>();

builder.Services.AddSingleton<NodeProcessAccessor>();
builder.Services.AddSingleton<DotnetProcessAccessor>();
builder.Services.AddSingleton<ProcessExecutorAccessor>();
builder.Services.AddSingleton<SolutionEngine>();
builder.Services.AddSingleton<LocalSolutionManager>();
builder.Services.AddSingleton<SideEffectJobWorker>();
builder.Services.AddHostedService<ProcessCleanupService>();

builder.Services.AddSingleton<LocalInsightsManager>();
builder.Services.AddSingleton<IInsightsLogger>(sp => sp.GetRequiredService<LocalInsightsManager>());
builder.Services.AddSingleton<LocalUserManager>();

// Projects and their cloud environments.
builder.Services.AddSingleton<AzureResourceEngine>();
builder.Services.AddSingleton<EnvironmentCleanupEngine>();
builder.Services.AddSingleton<LocalProjectManager>();

var app = builder.Build();
app.Services.GetRequiredService<SideEffectJobWorker>(); // starts reading the side-effect job queue
app.MapServiceInvoker();
app.Run();

public partial class Program;
