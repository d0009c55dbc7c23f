/*
 * Holds the outcome of adding a NuGet package: success flag, message, csproj path, csproj text
 * before and after, and the install log. Every string defaults to empty.
 */
namespace Contracts.Dto;

public class AddNugetPackageResultDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;

    public string CsprojPath { get; set; } = string.Empty;
    public string BeforeCsproj { get; set; } = string.Empty;
    public string AfterCsproj { get; set; } = string.Empty;
    public string InstallLog { get; set; } = string.Empty;
}
