/*
 * Contract categories in the semantic model; Database has value zero, so it is the default.
 */
namespace Contracts.Domain.Logic.SemanticModel;

public enum ContractType
{
    Database,
    Logic,
    Dto,
    Enum
}
