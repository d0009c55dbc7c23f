/*
 * Describes one queued side-effect job for a project, optionally with a completion source for its
 * build result.
 */
using App.Local.Managers;
using Contracts.Domain.Enums;
using System.Threading.Tasks;

namespace App.Local.Logic
{
    public record SideEffectJob(
        SideEffectJobType JobType,
        string ProjectName,
        TaskCompletionSource<Contracts.Dto.BuildResultDto>? CompletionSource = null);
}
