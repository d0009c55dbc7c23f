/*
 * Carries one environment's state for a project overview: its name, site URL, commit, issue
 * message, resources and deployable task ids.
 */
namespace Contracts.Dto;

public class ProjectOverviewEnvironmentDto
{
    /// <summary>
    /// Only this property can be null; the strings and lists start empty, so a new instance holds
    /// no null strings or lists.
    /// </summary>
    public Guid? LastDeployedTaskId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string AzureStaticWebAppUrl { get; set; } = string.Empty;
    public string CommitSha { get; set; } = string.Empty;
    public string IssueMessage { get; set; } = string.Empty;
    public List<EnvironmentResourceDto> Resources { get; set; } = [];
    public List<Guid> DeployableTaskIds { get; set; } = [];
}
