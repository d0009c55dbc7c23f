/*
 * Holds project name, package name and version, each defaulting to an empty string.
 */
namespace Contracts.Dto;

public class AddNpmPackageRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string PackageName { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
}
