/*
 * Task categories; Development has value zero, so it is the default.
 */
namespace Contracts.Domain.Enums;

public enum TaskType
{
    Development,
    BugFix,
    Refactor,
    Ui
}
