/*
 * Plain data carrier holding project and workflow IDs, chat response text (empty by default) and
 * an optional session ID.
 */
using System;

namespace Contracts.Dto.Tasks;

public class PlanWorkflowsRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid WorkflowId { get; set; }
    public string ChatResponse { get; set; } = string.Empty;
    public Guid? SessionId { get; set; }
}
