/*
 * Assigns a Supabase organization, by id and name, to a workspace, with an IsNew flag saying
 * whether it is new.
 */
using Contracts.Domain;
using System;

namespace Contracts.Dto
{
    public class SetSupabaseOrganizationOnWorkspaceRequestDto
    {
        public Guid WorkspaceId { get; set; }
        public bool IsNew { get; set; }
        public string SupabaseOrganizationId { get; set; } = string.Empty;
        public string SupabaseOrganizationName { get; set; } = string.Empty;
    }

}
