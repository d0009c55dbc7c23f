using System;

namespace Contracts.Dto
{
    /// <summary>
    /// Request DTO for storing a project secret in the workspace vault
    /// </summary>
    public class StoreProjectSecretRequestDto
    {
        /// <summary>
        /// Project ID that owns this secret
        /// </summary>
        public Guid ProjectId { get; set; }

        /// <summary>
        /// The secret value to store
        /// </summary>
        public string SecretValue { get; set; } = string.Empty;

        /// <summary>
        /// Optional name for the secret
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// Optional description for the secret
        /// </summary>
        public string? Description { get; set; }
    }
}
