/*
 * The result of a read. The front-end engine returns an empty SourceText when the file is missing.
 */
namespace Services.Contracts.Dto;

public class ReadArtifactResultDto
{
    public string ArtifactName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string SourceText { get; set; } = string.Empty;
}
