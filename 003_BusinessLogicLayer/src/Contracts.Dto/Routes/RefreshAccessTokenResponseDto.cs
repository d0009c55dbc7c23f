namespace Contracts.Dto
{
    /// <summary>
    /// Response containing new access token and expiration time
    /// </summary>
    public class RefreshAccessTokenResponseDto
    {
        /// <summary>
        /// The newly generated access token
        /// </summary>
        public string AccessToken { get; set; }

        /// <summary>
        /// Expiration time in seconds
        /// </summary>
        public int ExpiresIn { get; set; }

        /// <summary>
        /// The new refresh token (optional)
        /// </summary>
        public string? RefreshToken { get; set; }
    }
}
