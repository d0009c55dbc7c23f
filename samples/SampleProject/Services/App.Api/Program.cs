/*
 * Registers the configuration object as a singleton, falling back to defaults when its section is
 * missing, along with the sample's accessor, engine and manager. It then maps one POST route that
 * passes the JSON body to ProjectManager.ListProjects. GetScopedServices has an empty body, so it
 * registers nothing.
 */
using App.Api;
using App.Api.Accessors;
using App.Api.Engines;
using App.Api.Managers;
using Contracts.Dto;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton(builder.Configuration.GetSection(nameof(AppConfiguration)).Get<AppConfiguration>() ?? new AppConfiguration());
builder.Services.AddSingleton<ProjectAccessor>();
builder.Services.AddSingleton<ProjectEngine>();
builder.Services.AddSingleton<ProjectManager>();
ServiceRegistration.GetScopedServices(builder.Services);

var app = builder.Build();
app.MapPost("/api/ProjectManager/ListProjects", (ListProjectsRequestDto request, ProjectManager manager) => manager.ListProjects(request));
app.Run();

/// <summary>
/// Where Ride's ArtifactManager registers each manager, engine and accessor it creates (services.AddScoped&lt;T&gt;()).
/// </summary>
static class ServiceRegistration
{
    public static void GetScopedServices(IServiceCollection services)
    {
    }
}
