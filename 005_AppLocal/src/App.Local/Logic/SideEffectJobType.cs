namespace App.Local.Logic
{
    /// <summary>What a queued side-effect job does (see SideEffectJobWorker).</summary>
    public enum SideEffectJobType
    {
        /// <summary>
        /// Values follow declaration order from zero; inserting a member shifts later ones.
        /// </summary>
        RestartFrontend,
        InstallFrontendDependencies,
        RestartBackend,
        ProcessCleanupForProject
    }
}
