/*
 * Change state of a compared item; None is the zero default.
 */
namespace Contracts.Domain.Enums;

public enum DiffType
{
    None,
    Unchanged,
    Added,
    Modified,
    Deleted,
    Renamed
}
