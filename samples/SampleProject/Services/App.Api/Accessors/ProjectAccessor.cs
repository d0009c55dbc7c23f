/*
 * Serves two fixed sample projects from memory. All returns the list itself, in insertion order,
 * with no filtering.
 */
using Contracts.Domain.Database;
using Contracts.Domain.Enums;

namespace App.Api.Accessors;

public class ProjectAccessor
{
    private readonly List<Project> _projects =
    [
        new() { Id = Guid.Parse("11111111-1111-1111-1111-111111111111"), Name = "Garden planner", Status = ProjectStatus.Active },
        new() { Id = Guid.Parse("22222222-2222-2222-2222-222222222222"), Name = "Book club", Status = ProjectStatus.Draft }
    ];

    public IReadOnlyList<Project> All() => _projects;
}
