using App.Local.Engines.ArtifactEditing;
using Contracts.Domain.Enums;
using Services.App.Local.Accessors;

namespace Services.App.Local.Engines.ArtifactEditing;

/// <summary>
/// Keeps the base CreateArtifact with its registration, unlike the contract, DTO and enum engines.
/// </summary>
public class EngineEditingEngine : BackendArtifactEditingEngineBase
{
    protected override ArtifactType ArtifactType => ArtifactType.Engine;

    public EngineEditingEngine(CSharpSolutionAccessor accessor) : base(accessor) { }
}
