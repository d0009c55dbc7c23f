/*
 * Handles Component artifacts with the shared front-end file logic. Only the artifact type differs
 * from the other front-end engines.
 */
using Contracts.Domain.Enums;

namespace Services.App.Local.Engines.ArtifactEditing;

public class ComponentEditingEngine : FrontendArtifactEditingEngineBase
{
    protected override ArtifactType ArtifactType => ArtifactType.Component;
}
