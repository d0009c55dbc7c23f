/*
 * Pairs a run id with a creation time defaulting to DateTime.MinValue.
 */
namespace Contracts.Domain.Logic
{
    public class WorkflowRun
    {
        public string Id { get; set; } = string.Empty; // LangGraph thread ID

        public DateTime CreatedAt { get; set; } = DateTime.MinValue;
    }
}
