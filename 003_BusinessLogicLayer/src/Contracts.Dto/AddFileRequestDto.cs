/*
 * Holds project name, relative file path and file content, each defaulting to empty.
 */
namespace Contracts.Dto;

public class AddFileRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string RelativeFilePath { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}
