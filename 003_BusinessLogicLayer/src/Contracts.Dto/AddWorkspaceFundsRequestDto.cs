/*
 * Request to add funds to a workspace, with the amount as a whole number of dollars.
 */
namespace Contracts.Dto;

public class AddWorkspaceFundsRequestDto
{
    public Guid WorkspaceId { get; set; }
    public int AmountDollars { get; set; }
}
