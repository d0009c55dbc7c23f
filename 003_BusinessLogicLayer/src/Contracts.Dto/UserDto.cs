/*
 * Carries a user's id, name, email and Gitea user name across layers.
 */
using System;

namespace Contracts.Dto
{
    public class UserDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string GiteaUsername { get; set; } = string.Empty;
    }
}
