/*
 * Member visibility levels; Unknown has value zero and is the unset default.
 */
namespace Contracts.Domain.Enums;

public enum Visibility
{
    Unknown,
    Public,
    Protected,
    Private,
    InternalOrPackage
}
