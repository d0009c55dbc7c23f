/*
 * Pairs a project id with the resource to add; Resource has no default value.
 */
namespace Contracts.Dto;

public class AddResourceRequestDto
{
    public Guid ProjectId { get; set; }

    public ResourceDto Resource { get; set; }
}
