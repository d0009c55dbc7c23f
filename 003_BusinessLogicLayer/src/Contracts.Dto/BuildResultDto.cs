/*
 * Transport form of a build result that, unlike BuildResult, keeps warnings apart from errors and
 * sends severity and file path as non-null strings.
 */
namespace Contracts.Dto;

public class BuildResultDto
{
    public bool Succeeded { get; set; }
    public List<BuildErrorDto> Errors { get; set; } = new();
    public List<BuildErrorDto> Warnings { get; set; } = new();
}

public class BuildErrorDto
{
    public string FilePath { get; set; } = string.Empty;
    public int Line { get; set; }
    public int Column { get; set; }
    public string ErrorCode { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
}
