/*
 * Data types of the semantic model: each artifact kind has a class with name, description and file
 * path, plus its methods, properties, state or relations. Methods point to others through
 * MethodReference by owner and name, not by object, and call stacks nest CallStackFrame trees. The
 * two parse-artifact classes hold the C# and TypeScript halves, which together cover every list of
 * SemanticArchitectureModel.
 */
namespace Contracts.Domain.Logic.SemanticModel;

/// <summary>
/// The semantic model of a user's codebase: its services' classes, frontend parts and database entities.
/// </summary>
public class SemanticArchitectureModel
{
    public List<SemanticManager> Managers { get; set; } = new();
    public List<SemanticEngine> Engines { get; set; } = new();
    public List<SemanticAccessor> Accessors { get; set; } = new();
    public List<SemanticUtility> Utilities { get; set; } = new();
    public List<SemanticContract> Contracts { get; set; } = new();
    public List<SemanticEnum> Enums { get; set; } = new();
    public List<SemanticStore> Stores { get; set; } = new();
    public List<SemanticView> Views { get; set; } = new();
    public List<SemanticComponent> Components { get; set; } = new();
    public List<SemanticDatabaseEntity> DatabaseEntities { get; set; } = new();
}

public class SemanticManager
{
    /// <summary>
    /// Name, Description and FilePath have no initializers and stay null until set; the lists start
    /// empty.
    /// </summary>
    public string Name { get; set; }
    public string Description { get; set; }
    public string FilePath { get; set; }
    /// <summary>
    /// Dependencies and Properties are plain strings, not linked objects.
    /// </summary>
    public List<string> Dependencies { get; set; } = new();
    public List<string> Properties { get; set; } = new();
    public List<SemanticMethod> Methods { get; set; } = new();
}

public class SemanticEngine
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string FilePath { get; set; }
    public List<string> Dependencies { get; set; } = new();
    public List<string> Properties { get; set; } = new();
    public List<SemanticMethod> Methods { get; set; } = new();
}

public class SemanticAccessor
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string FilePath { get; set; }
    public List<string> Dependencies { get; set; } = new();
    public List<string> Properties { get; set; } = new();
    public List<SemanticMethod> Methods { get; set; } = new();
}

public class SemanticUtility
{
    /// <summary>
    /// Utilities keep only methods, with no dependencies or properties.
    /// </summary>
    public string Name { get; set; }
    public string Description { get; set; }
    public string FilePath { get; set; }
    public List<SemanticMethod> Methods { get; set; } = new();
}

public class SemanticStore
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string FilePath { get; set; }
    public List<string> StateVariables { get; set; } = new();
    /// <summary>
    /// A store's functions live in Mutators beside its StateVariables names.
    /// </summary>
    public List<SemanticMethod> Mutators { get; set; } = new();
}

public class SemanticView
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string FilePath { get; set; }
    /// <summary>
    /// Views and components call their methods Functions; the shape is the same SemanticMethod.
    /// </summary>
    public List<SemanticMethod> Functions { get; set; } = new();
}

public class SemanticComponent
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string FilePath { get; set; }
    public List<SemanticMethod> Functions { get; set; } = new();
}

public class SemanticMethod
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string SourceText { get; set; }
    /// <summary>
    /// Calls are kept by name through MethodReference, so resolving one means searching the model
    /// for its OwnerName and MethodName.
    /// </summary>
    public List<MethodReference> CalledMethods { get; set; } = new();
    public List<SemanticParameter> Inputs { get; set; } = new();
    /// <summary>
    /// Outputs is a list, so a method can report several results or none.
    /// </summary>
    public List<SemanticParameter> Outputs { get; set; } = new();
    /// <summary>
    /// Type names only, with no link to the types they name.
    /// </summary>
    public List<string> ReferencedTypes { get; set; } = new();
}

public class SemanticParameter
{
    public string Name { get; set; }
    public string Type { get; set; }
}

public class MethodReference
{
    /// <summary>
    /// OwnerType is free text rather than an enum.
    /// </summary>
    public string OwnerType { get; set; }
    public string OwnerName { get; set; }
    public string MethodName { get; set; }
}

public class SemanticDatabaseEntity
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string FilePath { get; set; }
    public EntityKind Kind { get; set; }
    public List<SemanticDatabaseProperty> Properties { get; set; } = new();
    /// <summary>
    /// Relationships point to other entities by name through DatabaseEntityRelationship.
    /// </summary>
    public List<DatabaseEntityRelationship> Relationships { get; set; } = new();
}

public class SemanticDatabaseProperty
{
    public string Name { get; set; }
    public string TypeName { get; set; }
    public string Description { get; set; }
}

public class DatabaseEntityRelationship
{
    /// <summary>
    /// All three fields are free strings; TargetName names another entity.
    /// </summary>
    public string RelationshipType { get; set; }
    public string TargetName { get; set; }
    public string TargetKind { get; set; }
}

public class SemanticContract
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string FilePath { get; set; }
    public ContractType ContractType { get; set; }
    public List<SemanticProperty> Properties { get; set; } = new();
    /// <summary>
    /// The contract's source text is kept in full beside its parsed properties.
    /// </summary>
    public string SourceText { get; set; }
}

public class SemanticProperty
{
    public string Name { get; set; }
    public string Description { get; set; }
    public SemanticTypeDescriptor Type { get; set; }
}

/// <summary>
/// Describes a property type as a base type plus collection and nullable flags rather than as a
/// type string.
/// </summary>
public class SemanticTypeDescriptor
{
    public PrimitiveType PrimitiveType { get; set; }
    public string CustomTypeName { get; set; }
    public bool IsCollection { get; set; }
    public bool IsNullable { get; set; }
}

public class SemanticEnum
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string FilePath { get; set; }
    public List<SemanticEnumValue> Values { get; set; } = new();
}

public class SemanticEnumValue
{
    public string Name { get; set; }
    /// <summary>
    /// Number keeps the member's integer value beside its name.
    /// </summary>
    public int Number { get; set; }
    public string Description { get; set; }
}

/// <summary>
/// What the C# parse of a user's project yields before composition.
/// </summary>
public class CSharpParseArtifacts
{
    /// <summary>
    /// Holds the seven lists the C# side fills; each matches the list of the same name in
    /// SemanticArchitectureModel.
    /// </summary>
    public List<SemanticContract> Contracts { get; set; } = new();
    public List<SemanticEnum> Enums { get; set; } = new();
    public List<SemanticManager> Managers { get; set; } = new();
    public List<SemanticEngine> Engines { get; set; } = new();
    public List<SemanticAccessor> Accessors { get; set; } = new();
    public List<SemanticUtility> Utilities { get; set; } = new();
    public List<SemanticDatabaseEntity> DatabaseEntities { get; set; } = new();
}

/// <summary>
/// What the frontend parse of a user's project yields before composition.
/// </summary>
public class TypeScriptParseArtifacts
{
    /// <summary>
    /// The other three lists, from the frontend side.
    /// </summary>
    public List<SemanticView> Views { get; set; } = new();
    public List<SemanticComponent> Components { get; set; } = new();
    public List<SemanticStore> Stores { get; set; } = new();
}

/// <summary>
/// A manager method's call tree: from the view or component that calls it down to engines and accessors.
/// </summary>
public class SemanticCallStack
{
    public string EntryPointManager { get; set; }
    public string EntryPointMethod { get; set; }
    /// <summary>
    /// RootFrame is nullable, so a stack may name an entry point without a tree.
    /// </summary>
    public CallStackFrame? RootFrame { get; set; }
}

public class CallStackFrame
{
    /// <summary>
    /// ArtifactType is a string here, not the ArtifactType enum.
    /// </summary>
    public string ArtifactType { get; set; }
    public string ArtifactName { get; set; }
    public string MethodName { get; set; }
    public string SourceText { get; set; }
    /// <summary>
    /// Children nest frames, so the call tree is recursive and its depth follows the calls.
    /// </summary>
    public List<CallStackFrame> Children { get; set; } = new();
}
