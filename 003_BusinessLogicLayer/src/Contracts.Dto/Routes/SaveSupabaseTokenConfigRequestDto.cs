namespace Contracts.Dto
{
    /// <summary>
    /// Token is nullable with no default, so an omitted token arrives as null.
    /// </summary>
    public class SaveSupabaseTokenConfigRequestDto
    {
        /// <summary>
        /// Personal Access Token for Supabase API authentication
        /// </summary>
        public string? Token { get; set; }
    }
}
