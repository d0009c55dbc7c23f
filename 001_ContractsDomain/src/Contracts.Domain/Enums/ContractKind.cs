/*
 * The kind a Contract in the architecture model records.
 */
namespace Contracts.Domain.Enums;

public enum ContractKind
{
    Database,
    Logic,
    Dto
}
