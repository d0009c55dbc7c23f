namespace Contracts.Domain.Logic.SemanticModel;

/// <summary>
/// Diskriminátor druhu entity v sémantickém modelu.
///
/// <para>
/// Rozdělení v kódu:
/// <list type="bullet">
///   <item><see cref="DatabaseEntity"/> — RDB-backed entita či view.</item>
///   <item><see cref="LogicEntity"/> — entita existující jen v kódu, bez DB.</item>
/// </list>
/// </para>
/// </summary>
public enum EntityKind
{
    DatabaseEntity,
    LogicEntity,
}
