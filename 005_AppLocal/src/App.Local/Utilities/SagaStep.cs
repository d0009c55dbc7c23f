namespace App.Local.Utilities;

/// <summary>
/// One step of a SagaHelper run: its action, the compensation that undoes it, and whether it has run.
/// </summary>
public class SagaStep<T>
{
    public SagaStep(string name, Func<IAsyncEnumerable<T>> action, Func<Task>? compensation = null)
    {
        Name = name;
        Action = action;
        Compensation = compensation;
    }

    public string Name { get; }

    public Func<IAsyncEnumerable<T>> Action { get; }

    public Func<Task>? Compensation { get; }

    public SagaStepState State { get; set; } = SagaStepState.NotStarted;
}
