/*
 * One log event from a running app: optional source, type and message, plus a timestamp.
 */
namespace Contracts.Dto;

public class AppRunLogEventDto
{
    public string? Source { get; set; }
    public string? Type { get; set; }
    public string? Message { get; set; }
    public DateTime Timestamp { get; set; }
}
