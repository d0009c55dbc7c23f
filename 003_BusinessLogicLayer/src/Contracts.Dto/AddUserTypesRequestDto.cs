/*
 * Request carrying the user types to add to one project; the list starts empty.
 */
namespace Contracts.Dto;

public class AddUserTypesRequestDto
{
    public Guid ProjectId { get; set; }

    public List<UserTypeDto> UserTypes { get; set; } = [];
}
