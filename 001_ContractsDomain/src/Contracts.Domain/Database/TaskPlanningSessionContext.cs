/*
 * Holds one planning session's state: project identity, workflow, conversation messages, system
 * context, development tasks, current phase and an optional semantic model. Every property except
 * SemanticModel starts non-null, so a new instance can be read without null checks.
 */
using System;
using System.Collections.Generic;
using Contracts.Domain.Logic.SystemContext;
using Contracts.Domain.Enums;
using Contracts.Domain.Database.ChatMessages;
using Contracts.Domain.Logic.SemanticModel;

namespace Contracts.Domain.Database
{
    /// <summary>
    /// Represents the context and state of task planning sessions
    /// </summary>
    public class TaskPlanningSessionContext : BaseEntity
    {
        // Default empty values
        public string ProjectName { get; set; } = string.Empty;
        public Guid ProjectId { get; set; } = Guid.Empty;
        public Workflow Workflow { get; set; } = new Workflow();
        public List<BaseMessage> ConversationHistory { get; set; } = new List<BaseMessage>();
        public SystemContext SystemContext { get; set; } = new SystemContext();
        public List<DevelopmentTask> DevelopmentTasks { get; set; } = new List<DevelopmentTask>();
        /// <summary>
        /// Without an initializer it starts at the enum's zero value, NotStarted.
        /// </summary>
        public PlanningPhase CurrentPhase { get; set; }
        
        public SemanticArchitectureModel? SemanticModel { get; set; }
    }
}
