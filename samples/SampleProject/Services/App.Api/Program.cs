using App.Api;
using App.Api.Accessors;
using App.Api.Engines;
using App.Api.Managers;
using Contracts.Dto;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton(builder.Configuration.GetSection(nameof(AppConfiguration)).Get<AppConfiguration>() ?? new AppConfiguration());
Program.GetScopedServices(builder.Services);

var app = builder.Build();
app.MapPost("/api/ProjectManager/ListProjects", (ListProjectsRequestDto request, ProjectManager manager) => manager.ListProjects(request));
app.Run();

public partial class Program
{
    public static void GetScopedServices(IServiceCollection services)
    {
        services.AddScoped<ProjectAccessor>();
        services.AddScoped<ProjectEngine>();
        services.AddScoped<ProjectManager>();
    }
}
