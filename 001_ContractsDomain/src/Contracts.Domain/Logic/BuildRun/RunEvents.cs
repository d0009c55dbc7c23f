/*
 * Event records that a backend run and a frontend run emit. Both abstract bases carry no members,
 * so a reader learns an event's data only by testing for its concrete record. The two hierarchies
 * share no base, so a handler takes one or the other. Records compare by value, so two events with
 * equal fields are equal.
 */
namespace Contracts.Domain.Logic;

// What a running backend (dotnet watch of Services/App.Api) reports, in order.
public abstract record RunBackendOutputEvent;

public record ToolsNotInstalledEvent(string Details) : RunBackendOutputEvent;
public record UserDeniedCertificateEvent(string Details) : RunBackendOutputEvent;
public record DotnetRestoreFailedEvent(string Details) : RunBackendOutputEvent;
public record PortSelectedEvent(int Port) : RunBackendOutputEvent;
public record BackendProcessStartedEvent(int ProcessId) : RunBackendOutputEvent;
/// <summary>
/// Location fields are optional and default to null when the output gives no file, line, column or
/// code.
/// </summary>
public record BuildErrorEvent(string Message, string? FilePath = null, int? LineNumber = null, int? ColumnNumber = null, string? ErrorCode = null) : RunBackendOutputEvent;
public record BuildWarningEvent(string Message, string? FilePath = null, int? LineNumber = null, int? ColumnNumber = null, string? ErrorCode = null) : RunBackendOutputEvent;
/// <summary>
/// Message may be null here, unlike ProcessRestartedEvent's.
/// </summary>
public record BackendBuildClearedEvent(string? Message) : RunBackendOutputEvent;
public record ProcessRestartedEvent(string Message) : RunBackendOutputEvent;
/// <summary>
/// ListeningUrl is nullable, so a start can be reported without an address.
/// </summary>
public record ApplicationStartedEvent(string? ListeningUrl) : RunBackendOutputEvent;
public record RunningLogEvent(string Message) : RunBackendOutputEvent;
public record ApplicationTerminatedEvent(int ExitCode, string? Reason) : RunBackendOutputEvent;

// What the frontend runner (Scripts/frontend-runner.cjs in react-app) reports.
public abstract record RunFrontendOutputEvent;

public record FrontendToolsNotInstalledEvent(string Details) : RunFrontendOutputEvent;
public record FrontendDependenciesInstallFailedEvent(string ErrorText) : RunFrontendOutputEvent;
public record FrontendProcessStartedEvent(int ProcessId) : RunFrontendOutputEvent;
public record FrontendBuildErrorEvent(string Message, string? FilePath = null, int? LineNumber = null, int? ColumnNumber = null, string? ErrorCode = null) : RunFrontendOutputEvent;
/// <summary>
/// Groups several FrontendBuildErrorEvent values in one event, as a read-only list.
/// </summary>
public record FrontendBuildErrorBatchEvent(IReadOnlyList<FrontendBuildErrorEvent> Errors) : RunFrontendOutputEvent;
public record FrontendTypeScriptDiagnosticsEvent(IReadOnlyList<TypeScriptDiagnostic> Diagnostics) : RunFrontendOutputEvent;
public record FrontendStartedEvent(string Url) : RunFrontendOutputEvent;
public record FrontendHotReloadingEvent(string Message) : RunFrontendOutputEvent;
public record FrontendRunningLogEvent(string Message) : RunFrontendOutputEvent;
public record FrontendTerminatedEvent(int ExitCode, string? Reason) : RunFrontendOutputEvent;
/// <summary>
/// Unlike BackendBuildClearedEvent, its Message is not nullable.
/// </summary>
public record FrontendBuildClearedEvent(string Message) : RunFrontendOutputEvent;

/// <summary>
/// A mutable class, not a record, so two diagnostics with equal fields are not equal by value.
/// </summary>
public class TypeScriptDiagnostic
{
    public string? FilePath { get; set; }
    /// <summary>
    /// Position fields, Code and Category are nullable; only Message is non-null, empty by default.
    /// </summary>
    public int? LineNumber { get; set; }
    public int? ColumnNumber { get; set; }
    public string? Code { get; set; }
    public string? Category { get; set; }
    public string Message { get; set; } = string.Empty;
}
