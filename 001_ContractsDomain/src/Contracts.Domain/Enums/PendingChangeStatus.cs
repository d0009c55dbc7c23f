/*
 * Pending change state of an item; None, zero, is default.
 */
namespace Contracts.Domain.Enums
{
    public enum PendingChangeStatus
    {
        None,
        Added,
        Modified,
        Deleted
    }
}
