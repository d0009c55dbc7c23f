using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic
{
    /// <summary>
    /// Base of the planned task kinds (development, bug fix, refactor, UI).
    /// </summary>
    public abstract class PlanningTaskBase
    {
        public abstract TaskType TaskType { get; }
    }
}
