namespace Contracts.Dto
{
    /// <summary>
    /// Supabase Personal Access Token response
    /// </summary>
    public class SupabasePatDto
    {
        /// <summary>
        /// The Personal Access Token
        /// </summary>
        public string? Pat { get; set; }
    }
}
