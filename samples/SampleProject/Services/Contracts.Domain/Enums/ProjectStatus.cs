/*
 * Lifecycle states of a project. Draft, as value 0, is the default.
 */
namespace Contracts.Domain.Enums;

public enum ProjectStatus
{
    Draft,
    Active,
    Archived
}
