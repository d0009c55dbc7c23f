/*
 * Identifies the workspace and the user to remove from it.
 */
using System;

namespace Contracts.Dto
{
    public class RemoveUserFromWorkspaceRequestDto
    {
        public Guid WorkspaceId { get; set; }
        public Guid UserId { get; set; }
    }
}
