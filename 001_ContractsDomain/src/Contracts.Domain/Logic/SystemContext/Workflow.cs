using Contracts.Domain.Enums;
using System;
using System.Collections.Generic;

namespace Contracts.Domain.Logic.SystemContext
{
    public class Workflow
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Active workflow user stories.
        /// </summary>
        public List<UserStory> UserStories { get; set; } = new List<UserStory>();

        /// <summary>
        /// Legacy proposed rename field.
        /// Will be removed after migration to WorkflowDiffRecord.
        /// </summary>
        [Obsolete("Legacy workflow diff fields. Use PendingDiff/CompletedDiffHistory instead.")]
        public string? NewName { get; set; }

        /// <summary>
        /// Legacy proposed description field.
        /// Will be removed after migration to WorkflowDiffRecord.
        /// </summary>
        [Obsolete("Legacy workflow diff fields. Use PendingDiff/CompletedDiffHistory instead.")]
        public string? NewDescription { get; set; }

        /// <summary>
        /// Legacy proposed/planned user stories.
        /// Will be removed after migration to PendingDiff/CompletedDiffHistory.
        /// </summary>
        public List<UserStory>? NewUserStories { get; set; }

        /// <summary>
        /// Legacy lifecycle state for pending diff.
        /// Will be removed after migration.
        /// </summary>
        [Obsolete("Legacy workflow diff fields. Use PendingDiff/CompletedDiffHistory instead.")]
        public PendingChangeStatus PendingChange { get; set; } = PendingChangeStatus.None;

        /// <summary>
        /// Legacy planned-state marker.
        /// Will be removed after migration.
        /// </summary>
        [Obsolete("Legacy workflow diff fields. Use PendingDiff/CompletedDiffHistory instead.")]
        public bool IsPlanned { get; set; } = false;

        [Obsolete("Legacy workflow diff fields. Use PendingDiff/CompletedDiffHistory instead.")]
        public bool HasPendingChange => PendingChange != PendingChangeStatus.None;

        public List<DevelopmentTask> DevelopmentTasks { get; set; } = new List<DevelopmentTask>();
        public List<BugFixTask> BugFixTasks { get; set; } = new List<BugFixTask>();
        public List<UiTask> UiTasks { get; set; } = new List<UiTask>();
        public List<RefactorTask> RefactorTasks { get; set; } = new List<RefactorTask>();

        /// <summary>
        /// Legacy tracking of tasks moved to workflow completion.
        /// Will be removed after migration to WorkflowDiffRecord.
        /// </summary>
        [Obsolete("Legacy workflow diff fields. Use PendingDiff/CompletedDiffHistory instead.")]
        public List<Guid> CompletionTaskIds { get; set; } = new();

        /// <summary>
        /// The single active pending diff for this workflow.
        /// </summary>
        public WorkflowDiffRecord? PendingDiff { get; set; }

        /// <summary>
        /// Historical promoted diffs.
        /// </summary>
        public List<WorkflowDiffRecord> CompletedDiffHistory { get; set; } = new();
    }

}
