/*
 * Plain data holder for one workflow's planning state: its ID and name, the planned tasks, a
 * session ID, clarification and error text, and an out-of-tokens flag. Strings default to empty
 * and the task list to a new list, so none starts null.
 */
using System;
using System.Collections.Generic;

namespace Contracts.Dto.Tasks;

public class WorkflowPlanningInProcessDto
{
    public Guid WorkflowId { get; set; } = Guid.Empty;
    public string WorkflowName { get; set; } = string.Empty;
    public List<PlannedTaskDto> PlannedTasks { get; set; } = new();
    public Guid SessionId { get; set; } = Guid.Empty;
    public string Clarification { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public bool IsOutOfTokens { get; set; } = false;
}
