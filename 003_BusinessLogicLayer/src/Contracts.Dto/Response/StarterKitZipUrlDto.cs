namespace Contracts.Dto
{
    /// <summary>
    /// Response containing a temporary download URL for a starter kit zip.
    /// </summary>
    public class StarterKitZipUrlDto
    {
        /// <summary>
        /// Temporary, shareable download URL with embedded access token.
        /// </summary>
        public string Url { get; set; } = string.Empty;
    }
}
