using App.Api.Engines;
using App.ServiceInvoker.Interfaces;
using Contracts.Dto;

namespace App.Api.Managers;

public class ProjectManager : IManagerService
{
    private readonly ProjectEngine engine;

    public ProjectManager(ProjectEngine engine)
    {
        this.engine = engine;
    }

    public Task<ListProjectsResponseDto> ListProjects(ListProjectsRequestDto request) =>
        Task.FromResult(new ListProjectsResponseDto { Projects = engine.Filter(request.NameFilter) });
}
