using App.Local.Engines.ArtifactEditing;
using Contracts.Domain.Enums;
using Services.App.Local.Accessors;

namespace Services.App.Local.Engines.ArtifactEditing;

public class AccessorEditingEngine : BackendArtifactEditingEngineBase
{
    /// <summary>
    /// Selects Accessor artifacts; every editing operation is inherited from the base engine.
    /// </summary>
    protected override ArtifactType ArtifactType => ArtifactType.Accessor;

    public AccessorEditingEngine(CSharpSolutionAccessor accessor) : base(accessor) { }
}
