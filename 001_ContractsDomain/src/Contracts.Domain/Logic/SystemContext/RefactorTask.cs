/*
 * Specializes the shared planning task base so TaskType reports Refactor.
 */
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;

namespace Contracts.Domain.Logic.SystemContext
{
    public class RefactorTask : PlanningTaskBase
    {
        public override TaskType TaskType => TaskType.Refactor;
    }
}
