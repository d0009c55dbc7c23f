/*
 * Holds a name and description; unlike the other DTOs here, these have no default, so they start
 * null.
 */
namespace Contracts.Dto;

public class AddNewWorkflowToolCallDto
{
    public string Name { get; set; }
    public string Description { get; set; }
}
