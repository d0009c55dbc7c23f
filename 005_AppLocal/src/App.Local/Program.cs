using App.Local;
using App.Local.Accessors;
using App.Local.Auth;
using App.Local.Engines;
using App.Local.Managers;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker;
using App.ServiceInvoker.Interfaces;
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

// One user's desktop backend: the request's token and user are shared with the managers it calls.
builder.Services.AddSingleton<TokenStoreService>();
builder.Services.AddSingleton<LocalUserContextService>();
builder.Services.AddSingleton<LocalizerFactory>();
builder.Services.AddSingleton<IAuthHandler, LocalAuthHandler>();

builder.Services.AddSingleton<CloudServiceAccessor>();
builder.Services.AddSingleton<NodeProcessAccessor>();
builder.Services.AddSingleton<DotnetProcessAccessor>();
builder.Services.AddSingleton<ProcessExecutorAccessor>();
builder.Services.AddSingleton<SolutionEngine>();
builder.Services.AddSingleton<LocalSolutionManager>();
builder.Services.AddSingleton<SideEffectJobWorker>();
builder.Services.AddHostedService<ProcessCleanupService>();

// A user's project on disk: files, git, its C# solution and the code generated from it.
builder.Services.AddSingleton<FileSystemAccessor>();
builder.Services.AddSingleton<LocalGitRepositoryAccessor>();
builder.Services.AddSingleton<RoslynProjectAccessor>();
builder.Services.AddSingleton<DirectoryEngine>();
builder.Services.AddSingleton<FileTextEngine>();
builder.Services.AddSingleton<UnifiedDiffEngine>();
builder.Services.AddSingleton<CodeGenEngine>();
builder.Services.AddSingleton<ArchitectureEngine>();

// Tasks: working on a task's branch, completing it, reviewing it and resolving its conflicts with main.
builder.Services.AddSingleton<GitFailureHandlingEngine>();

builder.Services.AddSingleton<LocalInsightsManager>();
builder.Services.AddSingleton<IInsightsLogger>(sp => sp.GetRequiredService<LocalInsightsManager>());

var app = builder.Build();
app.Services.GetRequiredService<SideEffectJobWorker>(); // starts reading the side-effect job queue
app.MapServiceInvoker();
app.Run();

public partial class Program;
