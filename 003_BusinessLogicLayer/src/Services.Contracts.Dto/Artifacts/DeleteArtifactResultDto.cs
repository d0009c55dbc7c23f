/*
 * The result of a deletion. The front-end engine fills FilePath even when the file was not found.
 */
namespace Services.Contracts.Dto;

public class DeleteArtifactResultDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
}
