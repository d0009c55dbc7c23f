using System.Collections.Generic;

namespace Contracts.Dto
{
    /// <summary>
    /// Batch request for reading multiple files in a single call.
    /// </summary>
    public class ReadFilesRequestDto
    {
        public string ProjectName { get; set; } = string.Empty;
        /// <summary>
        /// Starts empty, so a batch with no entries still has a non-null list.
        /// </summary>
        public List<ReadFileRequestDto> Requests { get; set; } = new();
    }
}
