/*
 * Immutable record of a workflow's id, current and proposed names, and task id lists.
 */
namespace Contracts.Domain.Logic.SystemContextChangeTracking
{
    public record LinkedWorkflowGraph(Guid WorkflowId, string Name, string ProposedName, List<Guid> TaskIds, List<Guid> CompletedTaskIds);

}
