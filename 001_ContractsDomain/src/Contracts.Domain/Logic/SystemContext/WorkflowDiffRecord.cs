using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.SystemContext
{
    public class WorkflowDiffRecord
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// What kind of workflow change this diff represents.
        /// </summary>
        public PendingChangeStatus DiffType { get; set; }

        /// <summary>
        /// Whether this change is planned for future implementation.
        /// </summary>
        public bool IsPlanned { get; set; }

        /// <summary>
        /// Optional short description for UI/history/debugging.
        /// </summary>
        public string? ChangeSummary { get; set; }

        /// <summary>
        /// Proposed name for rename-like changes.
        /// </summary>
        public string? ProposedName { get; set; }

        /// <summary>
        /// Proposed description for rename-like changes.
        /// </summary>
        public string? ProposedDescription { get; set; }

        /// <summary>
        /// Task Ids affected by this diff:
        /// - NewTaskIds for Added
        /// - RemovedTaskIds for Removed
        /// - RenamedTaskIds for Renamed
        /// </summary>
        public List<Guid> TaskIds { get; set; } = new();

        /// <summary>
        /// When this diff was promoted into CompletedDiffHistory.
        /// Null while pending.
        /// </summary>
        public DateTime? PromotedAtUtc { get; set; }
    }
}
