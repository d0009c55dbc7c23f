namespace Contracts.Domain.Enums;

/// <summary>
/// Type of message sender
/// </summary>
public enum SenderType
{
    System,
    User,
    AI
}
