using App.Local.Engines.ArtifactEditing;
using Contracts.Domain.Enums;
using Services.App.Local.Accessors;
using Services.Contracts.Dto;

namespace Services.App.Local.Engines.ArtifactEditing;

/// <summary>
/// Creates logic contracts without a DI registration. Every other editing step is inherited from
/// the base engine.
/// </summary>
public class LogicContractEditingEngine : BackendArtifactEditingEngineBase
{
    protected override ArtifactType ArtifactType => ArtifactType.LogicContract;

    public LogicContractEditingEngine(CSharpSolutionAccessor accessor) : base(accessor) { }

    /// <summary>
    /// A logic contract is not a service: it is created without a DI registration.
    /// </summary>
    public override Task<CreateArtifactResultDto> CreateArtifact(CreateArtifactRequestDto request)
        => CreateUnregisteredArtifact(request);
}
