/*
 * Groups a message history that starts empty, an optional semantic architecture model and a
 * current phase for implementing a development task.
 */
using Contracts.Domain.Database.ChatMessages;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic.SemanticModel;
using System.Collections.Generic;

namespace Contracts.Domain.Logic.TaskPlanning
{
    public class DevelopmentTaskImplementationContext
    {
        public List<BaseMessage> ConversationHistory { get; set; } = new List<BaseMessage>();

        public SemanticArchitectureModel? SemanticModel { get; set; }

        public TaskImplementationPhase CurrentPhase { get; set; }
    }
}
