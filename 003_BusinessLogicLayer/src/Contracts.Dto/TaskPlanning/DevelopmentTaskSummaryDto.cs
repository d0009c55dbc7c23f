namespace Contracts.Dto.TaskPlanning
{
    /// <summary>
    /// DTO representation of a development task summary.
    /// </summary>
    public class DevelopmentTaskSummaryDto
    {
        /// <summary>
        /// Gets or sets the name of the development task.
        /// </summary>
        public string Name { get; set; } = null!;

        /// <summary>
        /// Gets or sets the development narrative describing the task.
        /// </summary>
        public string DevelopmentNarrative { get; set; } = null!;

        /// <summary>
        /// Gets or sets the acceptance criteria for the development task.
        /// </summary>
        public List<string> AcceptanceCriteria { get; set; } = new();

        /// <summary>
        /// Gets or sets the testing instructions for the development task.
        /// </summary>
        public string TestingInstructions { get; set; } = null!;

        /// <summary>
        /// Gets or sets the list of task IDs that this task depends on.
        /// </summary>
        public List<string> DependsOnTaskIds { get; set; } = new();
    }
}
