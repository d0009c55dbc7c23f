/*
 * Wire shapes for listing projects: a request with an optional name filter, and a response whose
 * Projects list starts empty.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class ProjectDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public ProjectStatus Status { get; set; }
}

public class ListProjectsRequestDto
{
    public string? NameFilter { get; set; }
}

public class ListProjectsResponseDto
{
    public List<ProjectDto> Projects { get; set; } = new();
}
