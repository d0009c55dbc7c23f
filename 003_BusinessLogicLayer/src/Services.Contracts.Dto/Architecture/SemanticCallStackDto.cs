/*
 * Shapes that describe a parsed codebase: the semantic model, a graph of database entities joined
 * by typed edges, and the call stacks of manager methods. Each call stack is grouped per artifact,
 * with each method frame's source, parameters and referenced type names. A
 * SemanticCallStackListDto gathers several stacks, and ContractSourceDto pairs a contract's name
 * with its source text.
 */
namespace Services.Contracts.Dto.Architecture;

public class ParseCodebaseResponseDto
{
    public SemanticArchitectureModelDto SemanticModel { get; set; }
}

/// <summary>
/// The database entities of a user's project and what they contain or use.
/// </summary>
public class DatabaseEntityGraphDto
{
    public List<DatabaseEntityNodeDto> Nodes { get; set; } = new();
    public List<DatabaseEntityEdgeDto> Edges { get; set; } = new();
}

public class DatabaseEntityNodeDto
{
    public string Id { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Type is free text here, not an enum.
    /// </summary>
    public string Type { get; set; }
}

public class DatabaseEntityEdgeDto
{
    public string SourceId { get; set; }
    public string TargetId { get; set; }
    public string RelationshipType { get; set; }
}

/// <summary>
/// A manager method's call stack, flattened per class: the frames of each artifact with their sources, and the contracts they use.
/// </summary>
public class SemanticCallStackDto
{
    public string EntryPointManager { get; set; }
    public string EntryPointMethod { get; set; }
    public List<CallStackClassGroupDto> RootGroups { get; set; } = new();
    public List<string> ReferencedContracts { get; set; } = new();
    public List<SemanticParameterDto> Inputs { get; set; } = new();
    public List<SemanticParameterDto> Outputs { get; set; } = new();
    /// <summary>
    /// Unlike ReferencedContracts, this maps one string to another; the shape does not tie its keys
    /// to that list.
    /// </summary>
    public Dictionary<string, string> ReferencedContractSource { get; set; } = new();
    /// <summary>
    /// Nullable, unlike the list and dictionary members, which all start empty.
    /// </summary>
    public ContractSourceDto? InputContract { get; set; }
    public ContractSourceDto? OutputContract { get; set; }
}

public class SemanticCallStackListDto
{
    public List<SemanticCallStackDto> CallStacks { get; set; } = new();
}

public class CallStackClassGroupDto
{
    /// <summary>
    /// ArtifactType is a string here, unlike the ArtifactType enum that the artifact request DTOs
    /// use.
    /// </summary>
    public string ArtifactType { get; set; }
    public string ArtifactName { get; set; }
    public List<CallStackMethodFrameDto> Methods { get; set; } = new();
}

public class CallStackMethodFrameDto
{
    public string MethodName { get; set; }
    public string SourceText { get; set; }
    public List<SemanticParameterDto> Inputs { get; set; } = new();
    public List<SemanticParameterDto> Outputs { get; set; } = new();
    public List<string> ReferencedTypes { get; set; } = new();
}

public class SemanticParameterDto
{
    public string Name { get; set; }
    public string Type { get; set; }
}

public class ContractSourceDto
{
    public string Name { get; set; }
    public string SourceCode { get; set; }
}
