namespace Services.App.Local.Engines.ArtifactEditing;

/// <summary>
/// The lifetime a created artifact is registered with in the user project's Program.cs.
/// </summary>
public enum DiRegistrationKind
{
    Scoped,
    Singleton,
    Transient
}
