/*
 * Snapshot of a running app: overall state, on flag, UTC timestamp, backend and frontend URLs and
 * summaries, and the backend port. It also holds an optional next step and lists of problems,
 * checklist items and log tails. Every list and both summaries start non-null; the URLs and
 * NextStep may be null.
 */
using Contracts.Domain.Enums;
using Contracts.Dto.BuildAndRun;

namespace Contracts.Dto;

public class AppRunStatusDto
{
    public AppOverallState Overall { get; set; }

    public bool IsOn { get; set; }

    public DateTime TimestampUtc { get; set; }

    public string? BackendUrl { get; set; }
    public string? FrontendUrl { get; set; }

    public int BackendPort { get; set; }

    public SubsystemSummaryDto Backend { get; set; } = new();
    public SubsystemSummaryDto Frontend { get; set; } = new();

    public NextStepDto? NextStep { get; set; }

    public List<ProblemDto> Problems { get; set; } = new();

    public List<string> Checklist { get; set; } = new();

    public List<string> BackendLogTail { get; set; } = new();
    public List<string> FrontendLogTail { get; set; } = new();
}
