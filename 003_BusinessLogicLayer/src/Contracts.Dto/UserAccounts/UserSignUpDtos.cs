/*
 * The sign-up request and its answer, which returns the created user together with a Gitea
 * password.
 */
namespace Contracts.Dto
{
    public class NewUserSignUpRequestDto
    {
        public string Email { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }

    public class CreateUserResponseDto
    {
        public bool Success { get; set; }
        /// <summary>
        /// Defaults to an empty UserDto, so User is never null on a new response.
        /// </summary>
        public UserDto User { get; set; } = new();
        public string GiteaPassword { get; set; } = string.Empty;
    }
}
