/*
 * Links a project to the thread used for its initial planning.
 */
namespace Contracts.Dto
{
    public class SetInitialPlanningThreadRequestDto
    {
        public System.Guid ProjectId { get; set; }
        public System.Guid ThreadId { get; set; }
    }
}
