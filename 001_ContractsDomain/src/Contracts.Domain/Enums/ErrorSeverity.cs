/*
 * Severity a BuildError carries; Error is zero, the default value.
 */
namespace Contracts.Domain.Enums;

public enum ErrorSeverity
{
    Error,
    Warning,
    Info
}
