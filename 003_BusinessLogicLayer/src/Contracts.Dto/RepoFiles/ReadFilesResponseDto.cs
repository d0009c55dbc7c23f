using System.Collections.Generic;

namespace Contracts.Dto
{
    /// <summary>
    /// Batch response containing results for multiple file requests.
    /// Results are returned in the same order as the requests.
    /// </summary>
    public class ReadFilesResponseDto
    {
        /// <summary>
        /// The i-th result answers the i-th request, so entries carry no key of their own.
        /// </summary>
        public List<FileContentDto> Results { get; set; } = new();
    }
}
