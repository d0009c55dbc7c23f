namespace Contracts.Dto
{
    /// <summary>
    /// Response containing the Supabase OAuth authorization URL
    /// </summary>
    public class SupabaseAuthorizeUrlDto
    {
        /// <summary>
        /// The full OAuth authorization URL to redirect the user to
        /// </summary>
        public string Url { get; set; } = string.Empty;
    }
}
