using System.Linq;
using Contracts.Domain.Logic.SemanticModel;

namespace Services.Contracts.Dto.Architecture;

/// <summary>
/// Root of the transfer graph. Every list starts empty, so an instance whose lists are never
/// assigned converts to a domain model with empty lists.
/// </summary>
public class SemanticArchitectureModelDto
{
    public List<SemanticManagerDto> Managers { get; set; } = new();
    public List<SemanticEngineDto> Engines { get; set; } = new();
    public List<SemanticAccessorDto> Accessors { get; set; } = new();
    public List<SemanticUtilityDto> Utilities { get; set; } = new();
    public List<SemanticStoreDto> Stores { get; set; } = new();
    /// <summary>
    /// Views and Components share SemanticViewComponentDto but map to different domain types,
    /// SemanticView and SemanticComponent, and their Methods land in the domain Functions property.
    /// </summary>
    public List<SemanticViewComponentDto> Views { get; set; } = new();
    public List<SemanticViewComponentDto> Components { get; set; } = new();
    public List<SemanticDatabaseEntityDto> DatabaseEntities { get; set; } = new();

    /// <summary>
    /// Every list is materialised with ToList, so the domain model holds its own lists and later
    /// adds or removes on the DTO lists do not reach it. For example, a manager DTO with
    /// Dependencies set to null and one method whose CalledMethods is null yields a SemanticManager
    /// with an empty Dependencies list and one SemanticMethod with an empty CalledMethods list.
    /// </summary>
    public SemanticArchitectureModel ToDomainModel()
    {
        // The method and call-reference mapping is written out six times, for managers, engines,
        // accessors, utilities, views and components. A change to SemanticMethod or
        // MethodReference must be repeated in each block to keep them consistent.
        return new SemanticArchitectureModel
        {
            Managers = Managers.Select(dto => new SemanticManager
            {
                Name = dto.Name,
                Dependencies = dto.Dependencies?.ToList() ?? new List<string>(),
                Methods = dto.Methods?.Select(m => new SemanticMethod
                {
                    Name = m.Name,
                    CalledMethods = m.CalledMethods?.Select(r => new MethodReference
                    {
                        OwnerType = r.OwnerType,
                        OwnerName = r.OwnerName,
                        MethodName = r.MethodName
                    }).ToList() ?? new List<MethodReference>()
                }).ToList() ?? new List<SemanticMethod>()
            }).ToList(),
            Engines = Engines.Select(dto => new SemanticEngine
            {
                Name = dto.Name,
                Dependencies = dto.Dependencies?.ToList() ?? new List<string>(),
                Methods = dto.Methods?.Select(m => new SemanticMethod
                {
                    Name = m.Name,
                    CalledMethods = m.CalledMethods?.Select(r => new MethodReference
                    {
                        OwnerType = r.OwnerType,
                        OwnerName = r.OwnerName,
                        MethodName = r.MethodName
                    }).ToList() ?? new List<MethodReference>()
                }).ToList() ?? new List<SemanticMethod>()
            }).ToList(),
            Accessors = Accessors.Select(dto => new SemanticAccessor
            {
                Name = dto.Name,
                Dependencies = dto.Dependencies?.ToList() ?? new List<string>(),
                Methods = dto.Methods?.Select(m => new SemanticMethod
                {
                    Name = m.Name,
                    CalledMethods = m.CalledMethods?.Select(r => new MethodReference
                    {
                        OwnerType = r.OwnerType,
                        OwnerName = r.OwnerName,
                        MethodName = r.MethodName
                    }).ToList() ?? new List<MethodReference>()
                }).ToList() ?? new List<SemanticMethod>()
            }).ToList(),
            Utilities = Utilities.Select(dto => new SemanticUtility
            {
                Name = dto.Name,
                Methods = dto.Methods?.Select(m => new SemanticMethod
                {
                    Name = m.Name,
                    CalledMethods = m.CalledMethods?.Select(r => new MethodReference
                    {
                        OwnerType = r.OwnerType,
                        OwnerName = r.OwnerName,
                        MethodName = r.MethodName
                    }).ToList() ?? new List<MethodReference>()
                }).ToList() ?? new List<SemanticMethod>()
            }).ToList(),
            Stores = Stores.Select(dto => new SemanticStore
            {
                Name = dto.Name
            }).ToList(),
            Views = Views.Select(dto => new SemanticView
            {
                Name = dto.Name,
                Functions = dto.Methods?.Select(m => new SemanticMethod
                {
                    Name = m.Name,
                    CalledMethods = m.CalledMethods?.Select(r => new MethodReference
                    {
                        OwnerType = r.OwnerType,
                        OwnerName = r.OwnerName,
                        MethodName = r.MethodName
                    }).ToList() ?? new List<MethodReference>()
                }).ToList() ?? new List<SemanticMethod>()
            }).ToList(),
            Components = Components.Select(dto => new SemanticComponent
            {
                Name = dto.Name,
                Functions = dto.Methods?.Select(m => new SemanticMethod
                {
                    Name = m.Name,
                    CalledMethods = m.CalledMethods?.Select(r => new MethodReference
                    {
                        OwnerType = r.OwnerType,
                        OwnerName = r.OwnerName,
                        MethodName = r.MethodName
                    }).ToList() ?? new List<MethodReference>()
                }).ToList() ?? new List<SemanticMethod>()
            }).ToList(),
            DatabaseEntities = DatabaseEntities.Select(e => new SemanticDatabaseEntity
            {
                Name = e.Name,
                Description = e.Description,
                Kind = e.Kind,
                Properties = e.Properties?.Select(p => new SemanticDatabaseProperty
                {
                    Name = p.Name,
                    TypeName = p.TypeName,
                    Description = p.Description
                }).ToList() ?? new List<SemanticDatabaseProperty>(),
                Relationships = e.Relationships?.Select(r => new DatabaseEntityRelationship
                {
                    RelationshipType = r.RelationshipType,
                    TargetName = r.TargetName,
                    TargetKind = r.TargetKind
                }).ToList() ?? new List<DatabaseEntityRelationship>()
            }).ToList()
        };
    }
}

/// <summary>
/// Managers, engines and accessors have the same shape: a name, the names of their dependencies and
/// their methods. Each is still converted into its own domain type.
/// </summary>
public class SemanticManagerDto
{
    public string Name { get; set; }
    /// <summary>
    /// Dependencies are plain names. They are copied as given, with no check that a matching entry
    /// exists elsewhere in the model.
    /// </summary>
    public List<string> Dependencies { get; set; } = new();
    public List<SemanticMethodDto> Methods { get; set; } = new();
}

public class SemanticEngineDto
{
    public string Name { get; set; }
    public List<string> Dependencies { get; set; } = new();
    public List<SemanticMethodDto> Methods { get; set; } = new();
}

public class SemanticAccessorDto
{
    public string Name { get; set; }
    public List<string> Dependencies { get; set; } = new();
    public List<SemanticMethodDto> Methods { get; set; } = new();
}

/// <summary>
/// Utilities carry no dependency list, so the domain SemanticUtility gets only a name and methods
/// from the conversion.
/// </summary>
public class SemanticUtilityDto
{
    public string Name { get; set; }
    public List<SemanticMethodDto> Methods { get; set; } = new();
}

/// <summary>
/// Stores map to a domain object with only the name set.
/// </summary>
public class SemanticStoreDto
{
    public string Name { get; set; }
}

/// <summary>
/// Used for both Views and Components. Which domain type results depends only on which list the
/// item sits in.
/// </summary>
public class SemanticViewComponentDto
{
    public string Name { get; set; }
    public List<SemanticMethodDto> Methods { get; set; } = new();
}

public class SemanticMethodDto
{
    public string Name { get; set; }
    /// <summary>
    /// Each entry names a method that this method calls.
    /// </summary>
    public List<MethodReferenceDto> CalledMethods { get; set; } = new();
}

/// <summary>
/// The three strings are copied into MethodReference unchanged. The conversion does not resolve or
/// check that the owner or method exists in the model.
/// </summary>
public class MethodReferenceDto
{
    public string OwnerType { get; set; }
    public string OwnerName { get; set; }
    public string MethodName { get; set; }
}

public class SemanticDatabaseEntityDto
{
    public string Name { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// Kind already uses the domain EntityKind type, so it is assigned directly with no conversion.
    /// </summary>
    public EntityKind Kind { get; set; }
    public List<SemanticDatabasePropertyDto> Properties { get; set; } = new();
    public List<DatabaseEntityRelationshipDto> Relationships { get; set; } = new();
}

public class SemanticDatabasePropertyDto
{
    public string Name { get; set; }
    public string TypeName { get; set; }
    public string Description { get; set; }
}

/// <summary>
/// TargetKind is held as a plain string here, unlike the typed Kind on the entity DTO. All three
/// values are copied field for field.
/// </summary>
public class DatabaseEntityRelationshipDto
{
    public string RelationshipType { get; set; }
    public string TargetName { get; set; }
    public string TargetKind { get; set; }
}
