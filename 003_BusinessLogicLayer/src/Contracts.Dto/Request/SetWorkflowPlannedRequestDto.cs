using System;
using System.Collections.Generic;

namespace Contracts.Dto
{
    /// <summary>
    /// Request to update whether a workflow is planned prior to execution.
    /// </summary>
    public class SetWorkflowPlannedRequestDto
    {
        public Guid ProjectId { get; set; }
        public Guid WorkflowId { get; set; }
        public bool IsPlanned { get; set; }

        /// <summary>
        /// Starts empty, so a request that omits completion tasks carries an empty list, not null.
        /// </summary>
        public List<Guid> CompletionTaskIds { get; set; } = new();
    }
}
