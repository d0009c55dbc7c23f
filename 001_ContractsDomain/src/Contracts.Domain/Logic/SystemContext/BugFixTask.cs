/*
 * Specializes the shared planning task base so TaskType reports BugFix.
 */
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;

namespace Contracts.Domain.Logic.SystemContext
{
    public class BugFixTask : PlanningTaskBase
    {
        public override TaskType TaskType => TaskType.BugFix;
    }
}
