/*
 * Ties the shared front-end artifact editing to utility files.
 */
using Contracts.Domain.Enums;

namespace Services.App.Local.Engines.ArtifactEditing;

public class FrontendUtilityEditingEngine : FrontendArtifactEditingEngineBase
{
    protected override ArtifactType ArtifactType => ArtifactType.FrontendUtility;
}
