/*
 * Phases of a planning session; NotStarted, being zero, is the default.
 */
namespace Contracts.Domain.Enums
{
    public enum PlanningPhase
    {
        NotStarted,
        Comprehension,
        TaskBreakdown,
        Complete
    }
}
