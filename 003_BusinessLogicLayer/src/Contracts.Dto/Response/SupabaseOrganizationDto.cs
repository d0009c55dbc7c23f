namespace Contracts.Dto
{
    /// <summary>
    /// Supabase organization information
    /// </summary>
    public class SupabaseOrganizationDto
    {
        /// <summary>
        /// The organization ID
        /// </summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// The organization name
        /// </summary>
        public string Name { get; set; } = string.Empty;
    }
}
