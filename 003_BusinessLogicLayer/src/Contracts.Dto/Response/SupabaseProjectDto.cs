namespace Contracts.Dto
{
    /// <summary>
    /// A Supabase project response
    /// </summary>
    public class SupabaseProjectDto
    {
        /// <summary>
        /// Supabase project name
        /// </summary>
        public string ProjectName { get; set; } = string.Empty;

        /// <summary>
        /// Supabase project reference
        /// </summary>
        public string ProjectRef { get; set; } = string.Empty;

        /// <summary>
        /// Supabase project hostname
        /// </summary>
        public string Host { get; set; } = string.Empty;

        /// <summary>
        /// Supabase anon API key
        /// </summary>
        public string AnonKey { get; set; } = string.Empty;

        /// <summary>
        /// Supabase service role API key
        /// </summary>
        public string ServiceRoleKey { get; set; } = string.Empty;

        /// <summary>
        /// Supabase JWT secret
        /// </summary>
        public string JwtKey { get; set; } = string.Empty;

        public string PublishableKey { get; set; } = string.Empty;

        public string SecretKey { get; set; } = string.Empty;
    }
}
