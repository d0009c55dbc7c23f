/*
 * Converts an architecture model to and from a serializable form. The model constructor maps each
 * service's managers, engines, accessors and utilities into ServiceArchitectureDto buckets, keyed
 * case-insensitively, then flattens those buckets into top-level lists. It copies contracts,
 * enums, views, components, stores and a summary text from the root model. ToLogic rebuilds the
 * domain model from the root lists and the Services dictionary alone, turning null lists into
 * empty ones. Each per-primitive DTO wraps a ClassDto or plain strings and has a matching ToLogic.
 */
using System.Text.Json.Serialization;
using Contracts.Domain.Logic;
using Contracts.Domain.Logic.CodeSystemContext;

namespace Contracts.Dto;

public class ArchitectureModelDto
{
    // ─────────────────────────── Flat top‑level lists ────────────────────────
    public List<ContractDto> Contracts { get; set; } = null!;
    /// <summary>
    /// The flat manager, engine, accessor and utility lists hold the same DTO instances as the
    /// Services buckets. Adding or removing items in these lists has no effect on ToLogic, which
    /// reads only Services.
    /// </summary>
    public List<ManagerDto>  Managers  { get; set; } = null!;
    public List<EngineDto>   Engines   { get; set; } = null!;
    public List<AccessorDto> Accessors { get; set; } = null!;
    public List<UtilityDto>  Utilities { get; set; } = null!;
    public List<EnumDto>     Enums     { get; set; } = null!;
    public List<ViewDto>       Views       { get; set; } = null!;
    public List<ComponentDto>  Components  { get; set; } = null!;
    public List<StoreDto>      Stores      { get; set; } = null!;

    /// <summary>Per‑service manager/engine/accessor/utility groups.</summary>
    public Dictionary<string, ServiceArchitectureDto> Services { get; set; } = null!;

    /// <summary>
    /// Set from BuildArchitectureOverview by the model constructor; ToLogic does not pass it back.
    /// </summary>
    public string ArchitectureSummary { get; set; } = null!;
    
    /// <summary>
    /// Leaves every property null, since null! only silences nullability warnings; ToLogic
    /// therefore guards each list with ?. and ??.
    /// </summary>
    public ArchitectureModelDto() { }

    // ───────────── Construct from the original domain model ──────────────
    public ArchitectureModelDto(ArchitectureModel model)
    {
        // Per‑service buckets
        Services = model.Services
                        .ToDictionary(kvp => kvp.Key,
                                      kvp => new ServiceArchitectureDto(kvp.Key, kvp.Value),
                                      comparer: StringComparer.OrdinalIgnoreCase);

        // Flatten the service buckets so every portion of the design
        // shows up once in the convenient top‑level lists
        Managers  = Services.Values.SelectMany(sa => sa.Managers).ToList();
        // Each flat list follows the Services enumeration order, then each bucket's own order. For
        // example, if bucket A with two engines enumerates before bucket B with one, Engines holds
        // A's two, then B's one.
        Engines   = Services.Values.SelectMany(sa => sa.Engines).ToList();
        Accessors = Services.Values.SelectMany(sa => sa.Accessors).ToList();
        Utilities = Services.Values.SelectMany(sa => sa.Utilities).ToList();

        // Component lists that live on the root model already
        Contracts = model.Contracts.Select(c => new ContractDto(c)).ToList();
        // Like Contracts, the enum, view, component and store lists come straight from the root
        // model, not from service buckets.
        Enums     = model.Enums.Select(e => new EnumDto(e)).ToList();
        
        Views       = model.Views.Select(v => new ViewDto(v)).ToList();
        Components  = model.Components.Select(c => new ComponentDto(c)).ToList();
        Stores      = model.Stores.Select(s => new StoreDto(s)).ToList();

        // Human‑readable overview (handy for prompts / logs)
        ArchitectureSummary = model.BuildArchitectureOverview();
    }

    // ───────────── Round‑trip back to the original domain model ──────────
    public ArchitectureModel ToLogic()
    {
        // Each root list falls back to an empty list when null, as on an instance made by the
        // parameterless constructor.
        var model = new ArchitectureModel
        {
            Contracts = Contracts?.Select(c => c.ToLogic()).ToList() ?? new(),
            Enums     = Enums?.Select(e => e.ToLogic()).ToList()     ?? new(),

            Views       = Views?.Select(v => v.ToLogic()).ToList()           ?? new(),
            Components  = Components?.Select(c => c.ToLogic()).ToList()      ?? new(),
            Stores      = Stores?.Select(s => s.ToLogic()).ToList()          ?? new()
        };

        // Service buckets
        if (Services != null)
        {
            // If Services holds keys that differ only in case, which a dictionary with the default
            // comparer allows, ToDictionary throws ArgumentException.
            model.Services = Services
                .ToDictionary(kvp => kvp.Key,
                              kvp => kvp.Value.ToLogic(),
                              comparer: StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            // A missing Services map becomes an empty case-insensitive dictionary, matching the
            // comparer of the populated branch.
            model.Services = new Dictionary<string, ServiceArchitecture>(StringComparer.OrdinalIgnoreCase);
        }

        return model;
    }
}

/// <summary>
/// “Managers / Engines / Accessors / Utilities” that belong to the same
/// service (for example <c>LoginService</c>).
/// </summary>
public class ServiceArchitectureDto
{
    /// <summary>
    /// Duplicates the dictionary key the bucket is stored under; ToLogic does not copy it into
    /// ServiceArchitecture.
    /// </summary>
    public string ServiceName { get; set; } = null!;
    /// <summary>
    /// These lists start empty, unlike the root DTO's, so a bucket deserialized without a list
    /// keeps an empty one.
    /// </summary>
    public List<ManagerDto>  Managers  { get; set; } = new();
    public List<EngineDto>   Engines   { get; set; } = new();
    public List<AccessorDto> Accessors { get; set; } = new();
    public List<UtilityDto>  Utilities { get; set; } = new();

    public ServiceArchitectureDto() { }

    public ServiceArchitectureDto(string serviceName, ServiceArchitecture logic)
    {
        ServiceName = serviceName;
        Managers    = logic.Managers .Select(m => new ManagerDto(m)).ToList();
        Engines     = logic.Engines  .Select(e => new EngineDto(e)).ToList();
        Accessors   = logic.Accessors.Select(a => new AccessorDto(a)).ToList();
        Utilities   = logic.Utilities.Select(u => new UtilityDto(u)).ToList();
    }

    /// <summary>
    /// A list set to null explicitly, as from a JSON null, still becomes an empty list here.
    /// </summary>
    public ServiceArchitecture ToLogic() =>
        new()
        {
            Managers  = Managers ?.Select(m => m.ToLogic()).ToList() ?? new(),
            Engines   = Engines  ?.Select(e => e.ToLogic()).ToList() ?? new(),
            Accessors = Accessors?.Select(a => a.ToLogic()).ToList() ?? new(),
            Utilities = Utilities?.Select(u => u.ToLogic()).ToList() ?? new()
        };
}

/*
   Concrete DTOs for each primitive.
   Each one is identical in shape to its domain counterpart
   (contains only primitives or other DTOs) so the JSON you send to an LLM
   stays tidy and easy to deserialize back on the server.
 */
public class ManagerDto
{
    public ClassDto Class   { get; set; } = null!;
    public string   Summary { get; set; } = null!;

    public ManagerDto() { }
    public ManagerDto(Manager mgr)
    {
        Class   = new ClassDto(mgr.Class);
        Summary = mgr.Summary;
    }
    /// <summary>
    /// A null Class maps to a null Class on the Manager instead of throwing; Summary is copied as
    /// is.
    /// </summary>
    public Manager ToLogic() => new() { Class = Class?.ToLogic(), Summary = Summary };
}

public class EngineDto
{
    public ClassDto Class   { get; set; } = null!;
    public string   Summary { get; set; } = null!;

    public EngineDto() { }
    public EngineDto(Engine engine)
    {
        Class   = new ClassDto(engine.Class);
        Summary = engine.Summary;
    }
    /// <summary>
    /// Same null handling as ManagerDto.ToLogic.
    /// </summary>
    public Engine ToLogic() => new() { Class = Class?.ToLogic(), Summary = Summary };
}

public class AccessorDto
{
    public ClassDto Class   { get; set; } = null!;
    public string   Summary { get; set; } = null!;

    public AccessorDto() { }
    public AccessorDto(Accessor accessor)
    {
        Class   = new ClassDto(accessor.Class);
        Summary = accessor.Summary;
    }
    public Accessor ToLogic() => new() { Class = Class?.ToLogic(), Summary = Summary };
}

public class UtilityDto
{
    public ClassDto Class   { get; set; } = null!;
    public string   Summary { get; set; } = null!;

    public UtilityDto() { }
    public UtilityDto(Utility util)
    {
        Class   = new ClassDto(util.Class);
        Summary = util.Summary;
    }
    public Utility ToLogic() => new() { Class = Class?.ToLogic(), Summary = Summary };
}

public class ContractDto
{
    /// <summary>
    /// Kind is written and read as the enum member's name rather than its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Domain.Enums.ContractKind Kind { get; set; } 
    public ClassDto Class { get; set; } = null!;
    public string Summary { get; set; } = null!;

    public ContractDto() { }
    public ContractDto(Contract contract)
    {
        Kind = contract.Kind;
        Class = new ClassDto(contract.Class);
        Summary = contract.Summary;
    }
    public Contract ToLogic() => new() { Kind = Kind, Class = Class?.ToLogic(), Summary = Summary };
}

public class EnumDto
{
    public string           Name       { get; set; } = null!;
    /// <summary>
    /// As with ContractDto.Kind, Visibility is serialized by member name.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Domain.Enums.Visibility Visibility { get; set; } 
    public List<string>     Members    { get; set; } = new();
    public string Summary { get; set; } = null!;

    public EnumDto() { }
    public EnumDto(Domain.Logic.Enum enm)
    {
        Name       = enm.Name;
        Visibility = enm.Visibility;
        // Members takes the domain enum's list reference, and ToLogic hands the DTO's list back,
        // so both objects share one list and edits through either show in the other.
        Members    = enm.Members;
        Summary    = enm.Summary;
    }
    public Domain.Logic.Enum ToLogic() =>
        new() { Name = Name, Visibility = Visibility, Members = Members, Summary = Summary };
}

public class ViewDto
{
    public string Name       { get; set; } = null!;
    public string SourceText { get; set; } = null!;
    public string Summary    { get; set; } = null!;

    public ViewDto() { }
    public ViewDto(View view)
    {
        Name       = view.Name;
        SourceText = view.SourceText;
        Summary    = view.Summary;
    }
    /// <summary>
    /// FilePath is not carried by the DTO, so a round trip yields a View whose FilePath is null.
    /// </summary>
    public View ToLogic() => new()
    {
        Name       = Name,
        SourceText = SourceText,
        Summary    = Summary,
        FilePath   = null
    };
}

public class ComponentDto
{
    public string Name       { get; set; } = null!;
    public string SourceText { get; set; } = null!;
    public string Summary    { get; set; } = null!;

    public ComponentDto() { }
    public ComponentDto(Component component)
    {
        Name       = component.Name;
        SourceText = component.SourceText;
        Summary    = component.Summary;
    }
    /// <summary>
    /// As with ViewDto, a round trip drops FilePath to null.
    /// </summary>
    public Component ToLogic() => new()
    {
        Name       = Name,
        SourceText = SourceText,
        Summary    = Summary,
        FilePath   = null
    };
}

public class StoreDto
{
    public string Name       { get; set; } = null!;
    public string SourceText { get; set; } = null!;
    public string Summary    { get; set; } = null!;

    public StoreDto() { }
    public StoreDto(Store store)
    {
        Name       = store.Name;
        SourceText = store.SourceText;
        Summary    = store.Summary;
    }
    /// <summary>
    /// As with ViewDto, a round trip drops FilePath to null.
    /// </summary>
    public Store ToLogic() => new()
    {
        Name       = Name,
        SourceText = SourceText,
        Summary    = Summary,
        FilePath   = null
    };
}
