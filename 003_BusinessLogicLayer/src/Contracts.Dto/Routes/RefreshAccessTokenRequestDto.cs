namespace Contracts.Dto
{
    /// <summary>
    /// Request DTO for refreshing an access token
    /// </summary>
    public class RefreshAccessTokenRequestDto
    {
        /// <summary>
        /// The refresh token used to obtain a new access token
        /// </summary>
        public string RefreshToken { get; set; }
    }
}
