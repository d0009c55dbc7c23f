namespace Contracts.Domain.Enums;

/// <summary>
/// Status of a RunningApp subsystem.
/// </summary>
public enum RunningStatus
{
    Off,            // Not running
    Initializing,   // Starting
    Building,       // Starting (first build)
    Ready,          // Running, ready
    Starting,       // Starting
    Running,        // Running, ready
    Errors,         // Errors
    RunningWithErrors, // Running but also with errors
    Failed        // Failed
}
