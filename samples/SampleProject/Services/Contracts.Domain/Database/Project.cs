/*
 * Stored form of a project: its id, name and status.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Database;

public class Project
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public ProjectStatus Status { get; set; }
}
