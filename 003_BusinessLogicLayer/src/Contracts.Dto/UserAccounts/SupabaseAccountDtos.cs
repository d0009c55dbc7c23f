/*
 * Shapes for listing and creating Supabase organizations, the answer to a project deletion read
 * from JSON with lower-case keys, and a database password kept for one project environment.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Contracts.Dto
{
    /// <summary>
    /// Has no members; listing organizations needs no input.
    /// </summary>
    public class ListSupabaseOrganizationsRequestDto
    {
    }

    public class ListSupabaseOrganizationsResponseDto
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public List<SupabaseOrganizationDto> Organizations { get; set; } = new();
    }

    public class CreateSupabaseOrganizationRequestDto
    {
        public string Name { get; set; } = string.Empty;
    }

    public class CreateSupabaseOrganizationResponseDto
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>Supabase's answer to deleting a project.</summary>
    public class DeleteProjectResponseDto
    {
        /// <summary>
        /// JsonPropertyName binds these properties to the lower-case id, ref and name keys when
        /// System.Text.Json reads or writes the body. Id is a long, not a Guid.
        /// </summary>
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("ref")] public string Ref { get; set; } = string.Empty;
        [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    }

    /// <summary>Secrets of one project environment kept on this machine.</summary>
    public class ProjectEnvironmentSecret
    {
        /// <summary>
        /// Nullable, so an environment may have no stored password.
        /// </summary>
        public string? SupabaseDatabasePassword { get; set; }
    }
}
