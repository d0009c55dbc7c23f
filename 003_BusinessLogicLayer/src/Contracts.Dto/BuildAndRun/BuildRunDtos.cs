/*
 * Request and response bodies for building and running a project, keyed by project name; log
 * severity travels as a string.
 */
namespace Contracts.Dto;

public class BuildRunRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
}

public class LogEntryDto
{
    public DateTime Timestamp { get; set; }
    public string Severity { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public class GetAppRunStatusRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
}

public class ProjectFlavorDto
{
    public bool IsDesktopElectron { get; set; }
}
