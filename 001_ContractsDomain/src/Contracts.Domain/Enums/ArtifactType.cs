namespace Contracts.Domain.Enums;

/// <summary>
/// The kinds of architecture artifact in a user's project: the React front end's and the C# back end's.
/// </summary>
public enum ArtifactType
{
    View,
    Component,
    Store,
    Manager,
    Engine,
    Accessor,
    BackendUtility,
    FrontendUtility,
    DatabaseContract,
    LogicContract,
    Enum,
    Dto
}
