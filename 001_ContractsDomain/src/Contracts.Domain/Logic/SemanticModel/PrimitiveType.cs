/*
 * Primitive types in the semantic model; None has value zero and is the default.
 */
namespace Contracts.Domain.Logic.SemanticModel;

public enum PrimitiveType
{
    None, String, Int, Bool, Double, DateTime,  Guid
}
