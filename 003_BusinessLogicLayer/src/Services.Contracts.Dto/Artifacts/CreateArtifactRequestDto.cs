/*
 * Names the artifact to create and the text its file starts with. The front-end engine writes
 * InitialSourceText to the file as it is.
 */
using Contracts.Domain.Enums;

namespace Services.Contracts.Dto;

public class CreateArtifactRequestDto
{
    public ArtifactType ArtifactType { get; set; }
    public string ProjectName { get; set; } = string.Empty;
    public string ServiceName { get; set; } = string.Empty;
    public string ArtifactName { get; set; } = string.Empty;
    public string InitialSourceText { get; set; } = string.Empty;
}
