namespace Services.Contracts.Dto;

/// <summary>
/// Asks for the semantic model of a user's project; Refresh parses the code again instead of using the cached model.
/// </summary>
public class ParseCodebaseRequestDto
{
    public string ProjectName { get; set; }
    public bool Refresh { get; set; }
}

public class GetSolutionMacroSummaryRequestDto
{
    public string ProjectName { get; set; }
    public bool Refresh { get; set; }
}

/// <summary>
/// ArtifactType is one of the semantic model's names: Manager, Engine, Accessor, Utility, Store, View, Component,
/// Contract, Enum, DatabaseEntity.
/// </summary>
public class GetArtifactMethodSummariesRequestDto
{
    public string ProjectName { get; set; }
    public bool Refresh { get; set; }
    public string ArtifactType { get; set; }
    public string ArtifactName { get; set; }
}

public class GetArtifactSourceRequestDto
{
    public string ProjectName { get; set; }
    public bool Refresh { get; set; }
    public string ArtifactType { get; set; }
    public string ArtifactName { get; set; }
}

public class CallStackRequestDto
{
    public string ProjectName { get; set; }
    public string ManagerName { get; set; }
    public string MethodName { get; set; }
}

public class CallStackProjectRequestDto
{
    public string ProjectName { get; set; }
}
