/*
 * Background consumer that drains SideEffectJobQueue and runs each job against
 * LocalSolutionManager: restarting the frontend or backend, installing frontend dependencies, or
 * cleaning up processes. Constructing it starts the loop, and each job is awaited before the next
 * is read, so jobs run one at a time in queue order. Install jobs and failed jobs report a
 * BuildResultDto through the job's optional completion source.
 */
using App.Local.Managers;
using Contracts.Dto;
using System.Threading.Channels;
using App.Local.Logic;

namespace App.Local.Utilities;

public class SideEffectJobWorker
{
    public bool Started { get; private set; }
    private readonly LocalSolutionManager _solutionManager;

    public SideEffectJobWorker(
        LocalSolutionManager solutionManager)
    {
        _solutionManager = solutionManager;
        Started = true;
        // Fire-and-forget: the task is discarded, so nothing observes the loop ending.
        _ = Task.Run(ProcessJobsAsync);
    }

    private async Task ProcessJobsAsync()
    {
        // ReadAllAsync waits for new jobs and ends only when the channel writer is completed.
        await foreach (var job in SideEffectJobQueue.Instance.Reader.ReadAllAsync())
        {
            try
            {
                switch (job.JobType)
                {
                    case SideEffectJobType.RestartFrontend:
                        _solutionManager.StopFrontend();
                        // Progress events are drained and ignored; the loop only waits for the
                        // build-and-run sequence to finish.
                        await foreach (var evt in _solutionManager.RunFrontendBuildAndRunAsync(new BuildRunRequestDto { ProjectName = job.ProjectName }))
                        {
                        }
                        break;

                    case SideEffectJobType.InstallFrontendDependencies:
                        {
                            var installResult = await _solutionManager.InstallFrontendDependenciesAsync(
                                new BuildRunRequestDto { ProjectName = job.ProjectName });
                            // An awaiting caller receives the install result; a null source means
                            // nobody waits.
                            job.CompletionSource?.SetResult(installResult);
                        }
                        break;

                    // Unlike RestartFrontend, no explicit stop precedes the backend run.
                    case SideEffectJobType.RestartBackend:
                        await foreach (var evt in _solutionManager.RunBackendBuildAndRunAsync(new BuildRunRequestDto { ProjectName = job.ProjectName }))
                        {
                        }
                        break;

                    case SideEffectJobType.ProcessCleanupForProject:
                        _solutionManager.CleanupProcesses();
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failure becomes a failed result with one synthetic error, so an awaiting
                // caller is not left hanging; the loop then moves on to the next job.
                job.CompletionSource?.SetResult(new BuildResultDto
                {
                    Succeeded = false,
                    Errors = new List<BuildErrorDto>
                    {
                        new BuildErrorDto
                        {
                            FilePath = string.Empty,
                            Line = 0,
                            Column = 0,
                            ErrorCode = "JOB-WORKER-FAIL",
                            Message = $"Job failed: {ex.Message}",
                            Severity = "Error"
                        }
                    }
                });
                Console.WriteLine("[SideEffectJobWorker]: " + $"Job failed: {ex.Message}");
            }
        }
    }
}
