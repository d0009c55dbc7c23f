/*
 * Holds a project name and relative directory path, each defaulting to an empty string.
 */
namespace Contracts.Dto;

public class AddDirectoryRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string RelativeDirectoryPath { get; set; } = string.Empty;
}
