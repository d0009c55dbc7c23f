/*
 * Pairs a project id with term definitions; the list starts empty rather than null.
 */
namespace Contracts.Dto;

public class AddDefinitionsRequestDto
{
    public Guid ProjectId { get; set; }
    public List<TermDefinitionDto> Definitions { get; set; } = new();
}
