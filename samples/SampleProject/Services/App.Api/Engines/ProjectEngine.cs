using App.Api.Accessors;
using Contracts.Dto;

namespace App.Api.Engines;

public class ProjectEngine
{
    private readonly ProjectAccessor accessor;

    public ProjectEngine(ProjectAccessor accessor)
    {
        this.accessor = accessor;
    }

    public List<ProjectDto> Filter(string? nameFilter) =>
        accessor.All()
            .Where(p => string.IsNullOrWhiteSpace(nameFilter) || p.Name.Contains(nameFilter, StringComparison.OrdinalIgnoreCase))
            .Select(p => new ProjectDto { Id = p.Id, Name = p.Name, Status = p.Status })
            .ToList();
}
