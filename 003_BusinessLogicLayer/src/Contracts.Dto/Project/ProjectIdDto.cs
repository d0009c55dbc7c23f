using System;

namespace Contracts.Dto
{
    /// <summary>
    /// Minimal DTO containing only the project's identifier.
    /// Used to return newly created project IDs from controllers.
    /// </summary>
    public class ProjectIdDto
    {
        /// <summary>
        /// Left unset, this is Guid.Empty, because Guid is not nullable.
        /// </summary>
        public Guid ProjectId { get; set; }
    }
}
