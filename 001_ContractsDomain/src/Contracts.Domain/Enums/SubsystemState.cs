namespace Contracts.Domain.Enums;

/// <summary>
/// Represents the operational state of a subsystem.
/// </summary>
public enum SubsystemState
{
    Idle,      // No app running
    Starting,
    Running,
    Error,
    Stopped
}
