/*
 * Holds one task implementation session's state: its owning ids, current phase, the semantic model
 * and evolving task, message history, and a tool call awaiting an outside result.
 */
namespace Contracts.Domain.Logic.TaskPlanning;

using System;
using System.Collections.Generic;
using Contracts.Domain.Database;
using Contracts.Domain.Database.ChatMessages;
using Contracts.Domain.Logic.SemanticModel;
using Contracts.Domain.Logic.SystemContext;
using Enums;

public class TaskImplementationSessionContext : BaseEntity
{
    public Guid SystemContextId { get; set; }
    public Guid WorkflowId { get; set; }
    public Guid DevelopmentTaskId { get; set; }
    public string ProjectName { get; set; }
    public TaskImplementationPhase CurrentPhase { get; set; }
    public SemanticArchitectureModel SemanticModel { get; set; }
    public DevelopmentTask EvolvingTask { get; set; }
    /// <summary>
    /// Starts as an empty list, so messages can be appended without a null check.
    /// </summary>
    public List<BaseMessage> ConversationHistory { get; set; } = new List<BaseMessage>();
    public ToolCallMessage PendingExternalToolCall { get; set; }
    /// <summary>
    /// Defaults to the UTC time at construction unless a caller sets it.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
