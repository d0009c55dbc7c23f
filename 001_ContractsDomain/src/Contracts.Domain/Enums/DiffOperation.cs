/*
 * Kind of one DiffLine: unchanged context, added or deleted.
 */
namespace Contracts.Domain.Enums;

public enum DiffOperation
{
    Context,
    Add,
    Delete
}
