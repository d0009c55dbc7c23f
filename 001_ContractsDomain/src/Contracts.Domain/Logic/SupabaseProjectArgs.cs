/*
 * Argument bags for creating and deleting a Supabase project for a user; the create bag carries
 * the database password, region and organization, and the delete bag carries only the project's
 * ref.
 */
using System;

namespace Contracts.Domain.Logic
{
    public class CreateSupabaseProjectArgs
    {
        public Guid UserId { get; set; }
        public string ProjectName { get; set; } = string.Empty;
        public string Environment { get; set; } = string.Empty;
        public string DatabasePassword { get; set; } = string.Empty;
        public string OrganizationId { get; set; } = string.Empty;
        public string Region { get; set; } = string.Empty;
    }

    public class DeleteSupabaseProjectArgs
    {
        public Guid UserId { get; set; }
        public string ProjectRef { get; set; } = string.Empty;
    }
}
