/*
 * Kinds of items a task-planning stream can carry to its consumer.
 */
namespace Contracts.Domain.Enums;

public enum TaskPlanningStreamingItemType
{
    TaskListUpdate,
    NewTask,
    ClarificationQuestion
}
