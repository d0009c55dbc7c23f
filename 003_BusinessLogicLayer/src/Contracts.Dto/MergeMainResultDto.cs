/*
 * Carries a merge outcome as a success flag plus any per-file conflicts found.
 */
using System.Collections.Generic;
using Contracts.Dto.Tasks;

namespace Contracts.Dto
{
    public class MergeMainResultDto
    {
        public bool Success { get; set; }
        public List<MergeConflictDto> Conflicts { get; set; } = new();
    }
}
