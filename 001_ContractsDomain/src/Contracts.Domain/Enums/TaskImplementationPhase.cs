/*
 * Defines three task implementation phase values, numbered 0, 1 and 2 in declaration order.
 */
using System.Text.Json;

namespace Contracts.Domain.Enums
{
    public enum TaskImplementationPhase
    {
        DataModelProposal,
        ArtifactMapping,
        Complete
    }
}
