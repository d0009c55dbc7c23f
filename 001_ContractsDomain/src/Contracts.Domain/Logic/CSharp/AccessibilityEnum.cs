/*
 * C# accessibility levels; Unknown has value zero, and ProtectedInternal is a separate member.
 */
namespace Contracts.Domain.Logic.CSharp;

public enum AccessibilityEnum
{
    Unknown,
    Public,
    Private,
    Internal,
    Protected,
    ProtectedInternal,
}
