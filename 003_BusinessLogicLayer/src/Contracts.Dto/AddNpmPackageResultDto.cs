/*
 * Reports a success flag and message, the package.json path, before and after text of both
 * package.json and package-lock.json, and an install log, with every string defaulting to empty.
 */
namespace Contracts.Dto;

public class AddNpmPackageResultDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string PackageJsonPath { get; set; } = string.Empty;
    public string BeforePackageJson { get; set; } = string.Empty;
    public string AfterPackageJson { get; set; } = string.Empty;
    public string BeforePackageLockJson { get; set; } = string.Empty;
    public string AfterPackageLockJson { get; set; } = string.Empty;
    public string InstallLog { get; set; } = string.Empty;
}
