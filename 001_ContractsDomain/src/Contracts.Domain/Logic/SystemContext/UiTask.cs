/*
 * Planning task subclass whose TaskType property always returns Ui.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.SystemContext
{
    public class UiTask : PlanningTaskBase
    {
        public override TaskType TaskType => TaskType.Ui;
    }


}
