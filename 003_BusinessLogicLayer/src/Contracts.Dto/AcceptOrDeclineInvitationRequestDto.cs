/*
 * Carries an invitation id and a boolean telling whether to accept it.
 */
namespace Contracts.Dto;

public class AcceptOrDeclineInvitationRequestDto
{
    public Guid InvitationId { get; set; }
    public bool Accept { get; set; }
}
