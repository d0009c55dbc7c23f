/*
 * Immutable record pairing a task id with an integer depth value.
 */
namespace Contracts.Domain.Logic.SystemContextChangeTracking
{
    public record DependentTaskGraph(Guid TaskId, int Depth);

}
