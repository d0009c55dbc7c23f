/*
 * Request to add a workflow to a project; its name and description may be null.
 */
namespace Contracts.Dto;

public class AddWorkflowRequestDto
{
    public Guid ProjectId { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }
}
