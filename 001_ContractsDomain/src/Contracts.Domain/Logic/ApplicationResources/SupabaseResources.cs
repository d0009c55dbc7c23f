namespace Contracts.Domain.Logic.ApplicationResources
{
    /// <summary>A Supabase organization as the management API lists it.</summary>
    public class SupabaseOrganization
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
    }

    /// <summary>The outcome of creating a Supabase project.</summary>
    public class CreateProjectResponse
    {
        public bool Success { get; set; }
        public string? ProjectId { get; set; }
        public string? ProjectName { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
