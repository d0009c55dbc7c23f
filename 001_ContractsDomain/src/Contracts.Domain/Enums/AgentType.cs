namespace Contracts.Domain.Enums;

/// <summary>The kind of agent a chat thread talks to.</summary>
public enum AgentType
{
    Coding
}
