namespace Contracts.Domain.Enums;

/// <summary>
/// Role in Workspace
/// </summary>
public enum WorkspaceRole
{
    Owner,
    Member
}
