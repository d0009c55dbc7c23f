/*
 * Hosted service that does nothing at host start and, when the host stops, asks the injected
 * LocalSolutionManager to clean up its processes.
 */
using App.Local.Managers;
using Microsoft.Extensions.Hosting;

namespace App.Local;

public class ProcessCleanupService : IHostedService
{
    private readonly LocalSolutionManager _solutionManager;
    public ProcessCleanupService(LocalSolutionManager solutionManager)
    {
        _solutionManager = solutionManager;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Cleanup runs synchronously before StopAsync returns.
        _solutionManager.CleanupProcesses();
        return Task.CompletedTask;
    }
}
