namespace Contracts.Dto;

/// <summary>
/// A user's codebase seen from above: for each artifact type, the names and summaries of its artifacts.
/// </summary>
public class GetSolutionMacroSummaryResponseDto
{
    public List<ArtifactTypeSummaryDto> ArtifactGroups { get; set; } = new();
}

public class ArtifactTypeSummaryDto
{
    public string ArtifactType { get; set; }
    public List<ArtifactSummaryDto> Artifacts { get; set; } = new();
}

public class ArtifactSummaryDto
{
    public string Name { get; set; }
    public string Description { get; set; }
}

public class GetArtifactMethodSummariesResponseDto
{
    public List<ArtifactMethodSummaryDto> Methods { get; set; } = new();
}

public class ArtifactMethodSummaryDto
{
    public string Name { get; set; }
    public string Description { get; set; }
}

public class GetArtifactSourceResponseDto
{
    public string ArtifactType { get; set; }
    public string ArtifactName { get; set; }
    public string SourceCode { get; set; }
}
