/*
 * Carries a user identifier and the new Git password to set.
 */
using System;

namespace Contracts.Dto
{
    public class ResetGitPasswordRequestDto
    {
        public Guid UserId { get; set; }
        public string NewPassword { get; set; } = string.Empty;
    }
}
