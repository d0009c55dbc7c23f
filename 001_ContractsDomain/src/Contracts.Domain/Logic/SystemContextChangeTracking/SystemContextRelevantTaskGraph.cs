/*
 * Collects, for one active task id, linked workflow summaries, a task lookup keyed by id and a
 * list of dependent task depths.
 */
namespace Contracts.Domain.Logic.SystemContextChangeTracking
{
    public record SystemContextRelevantTaskGraph
    {
        /// <summary>
        /// Every collection starts empty, so callers can add entries directly without null checks.
        /// </summary>
        public SystemContextRelevantTaskGraph(Guid ActiveTaskId)
        {
            this.ActiveTaskId = ActiveTaskId;
            LinkedWorkflows = new List<LinkedWorkflowGraph>();
            TasksById = new Dictionary<Guid, PlanningTaskBase>();
            DependentsWithDepth = new List<DependentTaskGraph>();
        }

        public Guid ActiveTaskId { get; init; }
        public List<LinkedWorkflowGraph> LinkedWorkflows { get; init; }
        public Dictionary<Guid, PlanningTaskBase> TasksById { get; init; }
        public List<DependentTaskGraph> DependentsWithDepth { get; init; }

        /// <summary>
        /// Only ActiveTaskId is deconstructed; the collections are left out.
        /// </summary>
        public void Deconstruct(out Guid ActiveTaskId)
        {
            ActiveTaskId = this.ActiveTaskId;
        }
    }


}
