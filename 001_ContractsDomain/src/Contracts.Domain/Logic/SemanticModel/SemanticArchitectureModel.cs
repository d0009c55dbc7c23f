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
    public List<SemanticStore> Stores { get; set; } = new();
    public List<SemanticView> Views { get; set; } = new();
    public List<SemanticComponent> Components { get; set; } = new();
    public List<SemanticDatabaseEntity> DatabaseEntities { get; set; } = new();
}

public class SemanticManager
{
    public string Name { get; set; }
    public List<string> Dependencies { get; set; } = new();
    public List<SemanticMethod> Methods { get; set; } = new();
}

public class SemanticEngine
{
    public string Name { get; set; }
    public List<string> Dependencies { get; set; } = new();
    public List<SemanticMethod> Methods { get; set; } = new();
}

public class SemanticAccessor
{
    public string Name { get; set; }
    public List<string> Dependencies { get; set; } = new();
    public List<SemanticMethod> Methods { get; set; } = new();
}

public class SemanticUtility
{
    public string Name { get; set; }
    public List<SemanticMethod> Methods { get; set; } = new();
}

public class SemanticStore
{
    public string Name { get; set; }
}

public class SemanticView
{
    public string Name { get; set; }
    public List<SemanticMethod> Functions { get; set; } = new();
}

public class SemanticComponent
{
    public string Name { get; set; }
    public List<SemanticMethod> Functions { get; set; } = new();
}

public class SemanticMethod
{
    public string Name { get; set; }
    public List<MethodReference> CalledMethods { get; set; } = new();
}

public class MethodReference
{
    public string OwnerType { get; set; }
    public string OwnerName { get; set; }
    public string MethodName { get; set; }
}

public class SemanticDatabaseEntity
{
    public string Name { get; set; }
    public string Description { get; set; }
    public EntityKind Kind { get; set; }
    public List<SemanticDatabaseProperty> Properties { get; set; } = new();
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
    public string RelationshipType { get; set; }
    public string TargetName { get; set; }
    public string TargetKind { get; set; }
}
