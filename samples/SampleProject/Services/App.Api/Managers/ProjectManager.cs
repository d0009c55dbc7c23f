using App.Api.Engines;
using App.ServiceInvoker.Interfaces;
using Contracts.Dto;

namespace App.Api.Managers;

public class ProjectManager(ProjectEngine engine) : IManagerService
{
    public Task<ListProjectsResponseDto> ListProjects(ListProjectsRequestDto request) =>
        Task.FromResult(new ListProjectsResponseDto { Projects = engine.Filter(request.NameFilter) });
}
