/*
 * Names the project and environment whose Supabase resource is to be removed.
 */
using System;

namespace Contracts.Dto
{
    public class RemoveSupabaseResourceRequestDto
    {
        public Guid ProjectId { get; set; }
        public string EnvironmentName { get; set; } = string.Empty;
    }
}
