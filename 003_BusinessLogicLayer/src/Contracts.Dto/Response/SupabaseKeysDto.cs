namespace Contracts.Dto
{
    /// <summary>
    /// DTO representing Supabase API keys for a project
    /// </summary>
    public class SupabaseKeysDto
    {
        /// <summary>
        /// The anon key for client-side operations
        /// </summary>
        public string? AnonKey { get; set; }
        
        /// <summary>
        /// The service role key for server-side operations
        /// </summary>
        public string? ServiceRoleKey { get; set; }
        
        /// <summary>
        /// The JWT token used for authentication
        /// </summary>
        public string? JwtKey { get; set; }

        public string? PublishableKey { get; set; }

        public string? SecretKey { get; set; }
    }
}
