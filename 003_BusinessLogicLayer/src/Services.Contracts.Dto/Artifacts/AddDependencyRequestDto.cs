/*
 * Names one artifact by kind, project, service and name, plus the dependency type name and field
 * name to add to it. All strings default to empty.
 */
using Contracts.Domain.Enums;

namespace Services.Contracts.Dto;

public class AddDependencyRequestDto
{
    public ArtifactType ArtifactType { get; set; }
    public string ProjectName { get; set; } = string.Empty;
    public string ServiceName { get; set; } = string.Empty;
    public string ArtifactName { get; set; } = string.Empty;
    public string DependencyTypeName { get; set; } = string.Empty;
    public string FieldName { get; set; } = string.Empty;
}
