/*
 * Routes artifact requests arriving through the manager service interface to one of twelve
 * per-type editing engines, picked by the ArtifactType each request DTO carries. Whole-artifact
 * create, read, edit and delete use a lookup covering all twelve types. Method, field, property
 * and dependency operations use a narrower lookup of eight types whose engines expose those
 * operations. Apart from the injected engines the class holds no state, so each call is one lookup
 * followed by an awaited delegation whose result is returned unchanged.
 */
using App.Local.Engines.ArtifactEditing;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Services.App.Local.Engines.ArtifactEditing;
using Services.Contracts.Dto;

namespace Services.App.Local.Managers;

public class ArtifactManager : IManagerService
{
    /// <summary>
    /// Each engine instance is referenced by one or both switch lookups, so its class must
    /// implement the interface that lookup returns or the switch will not compile.
    /// </summary>
    private readonly ManagerEditingEngine _managerEngine;
    private readonly EngineEditingEngine _engineEngine;
    private readonly AccessorEditingEngine _accessorEngine;
    private readonly BackendUtilityEditingEngine _backendUtilityEngine;
    private readonly EnumEditingEngine _enumEngine;
    private readonly DtoEditingEngine _dtoEngine;
    private readonly DatabaseContractEditingEngine _databaseContractEngine;
    private readonly LogicContractEditingEngine _logicContractEngine;
    private readonly ViewEditingEngine _viewEngine;
    private readonly ComponentEditingEngine _componentEngine;
    private readonly StoreEditingEngine _storeEngine;
    private readonly FrontendUtilityEditingEngine _frontendUtilityEngine;

    /// <summary>
    /// Only stores the engines without checking them; a null argument is kept as is and fails only
    /// when a request of that type calls into it.
    /// </summary>
    public ArtifactManager(
        ManagerEditingEngine managerEngine,
        EngineEditingEngine engineEngine,
        AccessorEditingEngine accessorEngine,
        BackendUtilityEditingEngine backendUtilityEngine,
        EnumEditingEngine enumEngine,
        DtoEditingEngine dtoEngine,
        DatabaseContractEditingEngine databaseContractEngine,
        LogicContractEditingEngine logicContractEngine,
        ViewEditingEngine viewEngine,
        ComponentEditingEngine componentEngine,
        StoreEditingEngine storeEngine,
        FrontendUtilityEditingEngine frontendUtilityEngine)
    {
        _managerEngine = managerEngine;
        _engineEngine = engineEngine;
        _accessorEngine = accessorEngine;
        _backendUtilityEngine = backendUtilityEngine;
        _enumEngine = enumEngine;
        _dtoEngine = dtoEngine;
        _databaseContractEngine = databaseContractEngine;
        _logicContractEngine = logicContractEngine;
        _viewEngine = viewEngine;
        _componentEngine = componentEngine;
        _storeEngine = storeEngine;
        _frontendUtilityEngine = frontendUtilityEngine;
    }

    /// <summary>
    /// Maps each of the twelve ArtifactType values named here to its engine. Any other value, such
    /// as an integer cast to the enum outside these members, reaches the default arm and throws
    /// NotSupportedException, so a new enum member needs a new arm here too.
    /// </summary>
    private IArtifactEditingEngine GetEngine(ArtifactType type) => type switch
    {
        ArtifactType.View => _viewEngine,
        ArtifactType.Component => _componentEngine,
        ArtifactType.Store => _storeEngine,
        ArtifactType.Manager => _managerEngine,
        ArtifactType.Engine => _engineEngine,
        ArtifactType.Accessor => _accessorEngine,
        ArtifactType.BackendUtility => _backendUtilityEngine,
        ArtifactType.FrontendUtility => _frontendUtilityEngine,
        ArtifactType.DatabaseContract => _databaseContractEngine,
        ArtifactType.LogicContract => _logicContractEngine,
        ArtifactType.Enum => _enumEngine,
        ArtifactType.Dto => _dtoEngine,
        _ => throw new NotSupportedException($"Unknown artifact type: {type}")
    };

    /// <summary>
    /// View, Component, Store and FrontendUtility have no arm here, so AddMethod with
    /// ArtifactType.View, for example, throws NotSupportedException instead of reaching an engine.
    /// The instances returned are the same ones GetEngine returns, typed through
    /// IBackendArtifactEditingEngine.
    /// </summary>
    private IBackendArtifactEditingEngine GetBackendEngine(ArtifactType type) => type switch
    {
        ArtifactType.Manager => _managerEngine,
        ArtifactType.Engine => _engineEngine,
        ArtifactType.Accessor => _accessorEngine,
        ArtifactType.BackendUtility => _backendUtilityEngine,
        ArtifactType.Enum => _enumEngine,
        ArtifactType.Dto => _dtoEngine,
        ArtifactType.DatabaseContract => _databaseContractEngine,
        ArtifactType.LogicContract => _logicContractEngine,
        _ => throw new NotSupportedException($"{type} does not support method/field/property/dependency editing operations.")
    };

    /// <summary>
    /// Because each operation is async, an exception thrown by the engine lookup is stored in the
    /// returned task and surfaces when the caller awaits it, not at the call itself.
    /// </summary>
    [RequireAuthenticated]
    public async Task<CreateArtifactResultDto> CreateArtifact(CreateArtifactRequestDto request)
        => await GetEngine(request.ArtifactType).CreateArtifact(request);

    [RequireAuthenticated]
    public async Task<ReadArtifactResultDto> ReadArtifact(ReadArtifactRequestDto request)
        => await GetEngine(request.ArtifactType).ReadArtifact(request);

    [RequireAuthenticated]
    public async Task<EditArtifactResultDto> EditArtifact(EditArtifactRequestDto request)
        => await GetEngine(request.ArtifactType).EditArtifact(request);

    [RequireAuthenticated]
    public async Task<DeleteArtifactResultDto> DeleteArtifact(DeleteArtifactRequestDto request)
        => await GetEngine(request.ArtifactType).DeleteArtifact(request);

    /// <summary>
    /// Member-level operations go through GetBackendEngine, so only the eight types listed there
    /// are accepted; the chosen engine receives the request unchanged.
    /// </summary>
    [RequireAuthenticated]
    public async Task<AddMethodResultDto> AddMethod(AddMethodRequestDto request)
        => await GetBackendEngine(request.ArtifactType).AddMethod(request);

    [RequireAuthenticated]
    public async Task<EditMethodResultDto> EditMethod(EditMethodRequestDto request)
        => await GetBackendEngine(request.ArtifactType).EditMethod(request);

    [RequireAuthenticated]
    public async Task<DeleteMethodResultDto> DeleteMethod(DeleteMethodRequestDto request)
        => await GetBackendEngine(request.ArtifactType).DeleteMethod(request);

    [RequireAuthenticated]
    public async Task<AddFieldResultDto> AddField(AddFieldRequestDto request)
        => await GetBackendEngine(request.ArtifactType).AddField(request);

    [RequireAuthenticated]
    public async Task<AddPropertyResultDto> AddProperty(AddPropertyRequestDto request)
        => await GetBackendEngine(request.ArtifactType).AddProperty(request);

    [RequireAuthenticated]
    public async Task<AddDependencyResultDto> AddDependency(AddDependencyRequestDto request)
        => await GetBackendEngine(request.ArtifactType).AddDependency(request);
}
