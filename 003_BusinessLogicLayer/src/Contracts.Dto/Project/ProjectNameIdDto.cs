using System;

namespace Contracts.Dto
{
    /// <summary>
    /// Lightweight DTO for transferring project name, id, and workspace id.
    /// </summary>
    public class ProjectNameIdDto
    {
        public Guid ProjectId { get; set; }
        /// <summary>
        /// There is no default, so this is null until assigned, unlike the two Guid ids.
        /// </summary>
        public string ProjectName { get; set; }
        public Guid WorkspaceId { get; set; }
    }
}
