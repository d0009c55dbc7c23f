/*
 * Ties the shared front-end artifact editing to view files.
 */
using Contracts.Domain.Enums;

namespace Services.App.Local.Engines.ArtifactEditing;

public class ViewEditingEngine : FrontendArtifactEditingEngineBase
{
    protected override ArtifactType ArtifactType => ArtifactType.View;
}
