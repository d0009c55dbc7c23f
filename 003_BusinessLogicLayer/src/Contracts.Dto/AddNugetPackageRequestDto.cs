/*
 * Holds project name, package id and version, each defaulting to an empty string.
 */
namespace Contracts.Dto;

public class AddNugetPackageRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string PackageId { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
}
