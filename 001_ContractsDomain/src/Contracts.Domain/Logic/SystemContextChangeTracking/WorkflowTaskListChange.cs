/*
 * Immutable record of one workflow's id, name, and added and removed task ids.
 */
namespace Contracts.Domain.Logic.SystemContextChangeTracking
{
    public record WorkflowTaskListChange(
        Guid WorkflowId,
        string WorkflowName,
        List<Guid> AddedTaskIds,
        List<Guid> RemovedTaskIds);
}
