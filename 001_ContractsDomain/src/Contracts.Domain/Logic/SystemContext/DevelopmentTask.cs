/*
 * Specializes the shared planning task base so TaskType reports Development.
 */
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;

namespace Contracts.Domain.Logic.SystemContext
{
    public class DevelopmentTask : PlanningTaskBase
    {
        public override TaskType TaskType => TaskType.Development;
    }


}
