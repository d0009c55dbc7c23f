/*
 * Summarizes a project: identity, workspace, names, optional flavor, descriptive text, review
 * mode, a workflow count, initial-planning state and the task in progress.
 */
using System;
using Contracts.Domain;

namespace Contracts.Dto
{
    public class ProjectOverviewDto
    {
        public Guid Id { get; set; }
        public Guid WorkspaceId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? UserFriendlyName { get; set; }
        public ProjectFlavorDto? Flavor { get; set; }
        public string Description { get; set; } = string.Empty;
        public string Overview { get; set; } = string.Empty;
        public bool ReviewModeEnabled { get; set; }
        public int WorkflowCount { get; set; }
        public bool InitialPlanningComplete { get; set; }
        /// <summary>
        /// Nullable, like the in-progress task's id and title below, so each can be absent.
        /// </summary>
        public Guid? InitialPlanningThreadId { get; set; }
        public Guid? InProgressTaskId { get; set; }
        public string? InProgressTaskTitle { get; set; }
    }
}
