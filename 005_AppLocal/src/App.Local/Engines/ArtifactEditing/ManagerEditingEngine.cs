/*
 * Specializes the shared backend artifact editing engine for manager artifacts, handing the
 * solution accessor to its base class.
 */
using Services.App.Local.Accessors;
using Contracts.Domain.Enums;
using App.Local.Engines.ArtifactEditing;

namespace Services.App.Local.Engines.ArtifactEditing;

public class ManagerEditingEngine : BackendArtifactEditingEngineBase
{
    protected override ArtifactType ArtifactType => ArtifactType.Manager;

    public ManagerEditingEngine(CSharpSolutionAccessor accessor) : base(accessor) { }
}
