using System;

namespace Contracts.Dto
{
    /// <summary>
    /// Response DTO for storing a project secret
    /// </summary>
    public class StoreProjectSecretResponseDto
    {
        /// <summary>
        /// The ID of the created or updated secret
        /// </summary>
        public Guid SecretId { get; set; }

        /// <summary>
        /// Indicates whether the operation was successful
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Optional message about the operation result
        /// </summary>
        public string? Message { get; set; }
    }
}
