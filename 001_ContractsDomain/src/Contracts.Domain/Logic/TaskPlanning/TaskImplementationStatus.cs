/*
 * Implementation progress of a planned task; NotStarted has value zero and is the default.
 */
namespace Contracts.Domain.Logic.TaskPlanning;

public enum TaskImplementationStatus
{
    NotStarted,
    InProgress,
    ClarificationRequested,
    Completed,
    Error
}
