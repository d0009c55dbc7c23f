/*
 * Ties the shared front-end artifact editing to store files.
 */
using Contracts.Domain.Enums;

namespace Services.App.Local.Engines.ArtifactEditing;

public class StoreEditingEngine : FrontendArtifactEditingEngineBase
{
    protected override ArtifactType ArtifactType => ArtifactType.Store;
}
