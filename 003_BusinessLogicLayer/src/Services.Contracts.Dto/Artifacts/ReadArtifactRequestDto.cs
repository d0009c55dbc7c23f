/*
 * Locates one artifact by kind, project, service and name. The front-end engine ignores
 * ServiceName when building the path.
 */
using Contracts.Domain.Enums;

namespace Services.Contracts.Dto;

public class ReadArtifactRequestDto
{
    public ArtifactType ArtifactType { get; set; }
    public string ProjectName { get; set; } = string.Empty;
    public string ServiceName { get; set; } = string.Empty;
    public string ArtifactName { get; set; } = string.Empty;
}
