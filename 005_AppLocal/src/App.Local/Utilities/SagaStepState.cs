/*
 * Two-value progress marker for a saga step: not started or completed.
 */
namespace App.Local.Utilities;

public enum SagaStepState
{
    NotStarted = 0,
    Completed = 1
}
