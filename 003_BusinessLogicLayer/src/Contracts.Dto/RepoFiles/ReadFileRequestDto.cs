namespace Contracts.Dto
{
    /// <summary>
    /// Request for reading a single file or a file slice.
    /// </summary>
    public class ReadFileRequestDto
    {
        public string ProjectName { get; set; } = string.Empty;
        public string RelativeFilePath { get; set; } = string.Empty;
        public bool IncludeLineNumber { get; set; } = false;
        public long? StartLine { get; set; } = null;
        public long? EndLine { get; set; } = null;
    }
}
