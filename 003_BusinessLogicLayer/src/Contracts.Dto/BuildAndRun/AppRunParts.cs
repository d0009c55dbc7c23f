/*
 * Status pieces for a running app: the overall state and each subsystem's state, a restart count,
 * suggested next steps, and problems located in backend or frontend files.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.BuildAndRun;

public enum AppOverallState
{
    Off,
    Booting,
    Healthy,
    Partial,
    Error,
    SwitchingOff
}

public enum ProblemKind
{
    BuildError,
    RuntimeError,
    SetupRequired,
    Warning
}

public enum ProblemTarget
{
    Backend,
    Frontend
}

public class SubsystemSummaryDto
{
    public SubsystemState State { get; set; }
    public int RestartCount { get; set; }
    public string? LastEvent { get; set; }
}

public class NextStepDto
{
    public string Label { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    /// <summary>
    /// Args is nullable; a step may carry no arguments.
    /// </summary>
    public Dictionary<string, string>? Args { get; set; }
}

public class ProblemDto
{
    public ProblemKind Kind { get; set; }
    public ProblemTarget Target { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? File { get; set; }
    /// <summary>
    /// Location fields are nullable, for problems not tied to a file.
    /// </summary>
    public int? Line { get; set; }
    public int? Column { get; set; }
    public string? Code { get; set; }
}
