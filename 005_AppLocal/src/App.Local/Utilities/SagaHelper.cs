/*
 * Runs an ordered list of named asynchronous steps, each streaming progress updates of type T, and
 * records per-step state so that steps marked Completed are skipped on later runs. Callers
 * register steps with AddStep, then drive them with RunWithRollbackAsync, RunAsync or
 * ExecuteNextStepAsync, each of which forwards updates to the caller as they arrive.
 * RunWithRollbackAsync stops at the first thrown exception or failed final update. It then runs
 * the compensations of completed steps, newest first, and reports each one through updates built
 * by the error step factory. Rolled-back steps are reset to NotStarted so they can run again.
 */
using System.Runtime.CompilerServices;
using Contracts.Dto;
using Contracts.Domain.Enums;
using App.Local.Utilities.I18n;
#nullable enable

namespace App.Local.Utilities
{
    public class SagaHelper<T> where T : SagaStepDto
    {
        private readonly List<SagaStep<T>> _steps = new();
        /// <summary>
        /// Turns a plain SagaStepDto into T, so that the synthesized error and rollback updates can
        /// go out on the same typed stream as the steps' own updates.
        /// </summary>
        private readonly Func<SagaStepDto, T> _errorStepFactory;
        private readonly Func<LocalStringKey, string> _t;

        public SagaHelper(Func<SagaStepDto, T> errorStepFactory, Func<LocalStringKey, string>? localize = null)
        {
            _errorStepFactory = errorStepFactory ?? throw new ArgumentNullException(nameof(errorStepFactory));
            // Without a localizer, messages are looked up in English.
            _t = localize ?? (key => LocalStrings.Get(key, LanguagePreference.English));
        }

        /// <summary>
        /// Steps run in the order they are added. A step without a compensation is still reset on
        /// rollback, but nothing is undone for it.
        /// </summary>
        public void AddStep(string name, Func<IAsyncEnumerable<T>> action, Func<Task>? compensation = null)
        {
            _steps.Add(new SagaStep<T>(name, action, compensation));
        }

        /// <summary>
        /// Performs the standard "fail-fast" orchestration:
        /// 1. Iterates through all non-completed steps.
        /// 2. If a step fails, it immediately terminates and triggers a Rollback.
        /// 3. Rolls back all successful steps in reverse order.
        /// </summary>
        public async IAsyncEnumerable<T> RunWithRollbackAsync(
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var hasError = false;
            var fatalError = default(Exception);
            var errorMessage = default(string);

            var pending = _steps.Where(s => s.State == SagaStepState.NotStarted);

            foreach (var step in pending)
            {
                // await using disposes the step's enumerator on every exit from the loop,
                // including the breaks on error.
                await using var enumerator = step.Action().WithCancellation(cancellationToken).GetAsyncEnumerator();

                while (true)
                {
                    bool hasNext;
                    // Only MoveNextAsync sits inside the try, because C# forbids yield return
                    // inside a try that has a catch. The exception is recorded here and reported
                    // after the loop.
                    try
                    {
                        hasNext = await enumerator.MoveNextAsync();
                    }
                    catch (Exception ex)
                    {
                        fatalError = ex;
                        errorMessage = ex.Message;
                        hasError = true;
                        break;
                    }

                    if (!hasNext) break;

                    // A step reports failure through an update with Completed true and Success
                    // false, not by throwing.
                    var update = enumerator.Current;

                    // Forward update to the caller
                    yield return update;

                    // Check if the provisioning service reported a failure in its status update
                    if (update.Completed && !update.Success)
                    {
                        // The failing update has already been forwarded. Breaking here leaves this
                        // step NotStarted, so it is not compensated.
                        hasError = true;
                        errorMessage = update.ErrorMessage;
                        break;
                    }
                }

                // Only steps that finished cleanly become Completed. For example, if steps A and B
                // finish and C fails, only A and B are eligible for rollback.
                if (!hasError)
                {
                    step.State = SagaStepState.Completed;
                }
                else
                {
                    break; // Stop processing further steps
                }
            }

            // A thrown exception produces an extra "Unhandled" update. hasError is also set, so
            // the rollback below follows it.
            if (fatalError != null)
            {
                yield return _errorStepFactory(new SagaStepDto
                {
                    StepName = "Unhandled",
                    Completed = true,
                    Success = false,
                    Message = _t(LocalStringKey.Saga_FatalErrorDuringProvisioning),
                    ErrorMessage = fatalError.Message
                });
            }

            if (hasError)
            {
                // This opening Rollback update has Completed false. It carries the original error
                // text.
                yield return _errorStepFactory(new SagaStepDto
                {
                    StepName = "Rollback",
                    Completed = false,
                    Success = false,
                    Message = _t(LocalStringKey.Saga_ErrorEncounteredRollingBack),
                    ErrorMessage = errorMessage
                });

                // Only the most recent compensation failure is kept for the summary. Earlier
                // failures are still reported in their own per-step updates.
                var lastRollbackError = default(Exception);

                // Rollback all completed steps in reverse order
                var completedSteps = _steps
                    .Where(s => s.State == SagaStepState.Completed)
                    .Reverse()
                    .ToList();

                // The list is materialized before any states change, and ordered newest first, so
                // the A, B, C example compensates B and then A.
                foreach (var completedStep in completedSteps)
                {
                    if (completedStep.Compensation != null)
                    {
                        var stepName = completedStep.Name;

                        yield return _errorStepFactory(new SagaStepDto
                        {
                            StepName = $"Rollback-{stepName}",
                            Completed = false,
                            Success = false,
                            Message = string.Format(_t(LocalStringKey.Saga_RollingBackStep), stepName),
                            ErrorMessage = null
                        });

                        var rollbackFailed = false;
                        var rollbackMessage = default(string);

                        // A failing compensation does not stop the loop. The remaining steps are
                        // still rolled back.
                        try { await completedStep.Compensation().ConfigureAwait(false); }
                        catch (Exception rollbackError)
                        {
                            lastRollbackError = rollbackError;
                            rollbackFailed = true;
                            rollbackMessage = rollbackError.Message;
                        }

                        yield return _errorStepFactory(new SagaStepDto
                        {
                            StepName = $"Rollback-{stepName}",
                            Completed = true,
                            Success = !rollbackFailed,
                            Message = rollbackFailed
                                ? string.Format(_t(LocalStringKey.Saga_RollbackFailedForStep), stepName)
                                : string.Format(_t(LocalStringKey.Saga_RollbackSucceededForStep), stepName),
                            ErrorMessage = rollbackMessage
                        });
                    }
                    
                    // Reset happens even when the compensation failed or was absent, so a later
                    // run will execute the step again.
                    completedStep.State = SagaStepState.NotStarted;
                }

                // When every compensation succeeds, ErrorMessage falls back to the error that
                // triggered the rollback.
                yield return _errorStepFactory(new SagaStepDto
                {
                    StepName = "Rollback",
                    Completed = true,
                    Success = lastRollbackError == null,
                    Message = lastRollbackError == null
                        ? _t(LocalStringKey.Saga_AllChangesRolledBack)
                        : _t(LocalStringKey.Saga_RollbackFinishedWithErrors),
                    ErrorMessage = lastRollbackError?.Message ?? errorMessage
                });
            }
        }

        /// <summary>
        /// Has no error handling. If a step throws, the exception propagates to the caller and that
        /// step stays NotStarted. Earlier steps remain Completed, which leaves them for
        /// RollbackAsync.
        /// </summary>
        public async IAsyncEnumerable<T> RunAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var pending = _steps.Where(s => s.State == SagaStepState.NotStarted);

            foreach (var step in pending)
            {
                await foreach (var update in step.Action().WithCancellation(cancellationToken))
                {
                    yield return update;
                }

                step.State = SagaStepState.Completed;
            }
        }

        /// <summary>
        /// Runs just the first NotStarted step. If none is left, it yields nothing. The step is
        /// marked Completed only if its stream ends without throwing.
        /// </summary>
        public async IAsyncEnumerable<T> ExecuteNextStepAsync(
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var nextStep = _steps.FirstOrDefault(s => s.State == SagaStepState.NotStarted);
            if (nextStep == null) yield break;

            await foreach (var update in nextStep.Action().WithCancellation(cancellationToken))
            {
                yield return update;
            }
            nextStep.State = SagaStepState.Completed;
        }

        /// <summary>
        /// Manually triggers a rollback of completed steps.
        /// </summary>
        public async Task RollbackAsync()
        {
            // Reverse buffers the filtered steps, so the states changed inside the loop cannot
            // affect which steps are visited.
            var completedSteps = _steps.Where(s => s.State == SagaStepState.Completed).Reverse();

            foreach (var step in completedSteps)
            {
                if (step.Compensation != null)
                {
                    // Compensation exceptions are swallowed, and the step is still reset below.
                    try { await step.Compensation().ConfigureAwait(false); }
                    catch { }
                }
                step.State = SagaStepState.NotStarted;
            }
        }

        // Read-only view of the current state of the Saga
        public IReadOnlyList<SagaStep<T>> Steps => _steps.AsReadOnly();
    }
}
