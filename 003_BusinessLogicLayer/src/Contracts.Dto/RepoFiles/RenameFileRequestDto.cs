namespace Contracts.Dto
{
    /// <summary>
    /// Request for renaming a single file.
    /// </summary>
    public class RenameFileRequestDto
    {
        public string ProjectName { get; set; } = string.Empty;
        public string SourceRelativeFilePath { get; set; } = string.Empty;
        /// <summary>
        /// Both paths default to empty, not null, when they are not supplied.
        /// </summary>
        public string TargetRelativeFilePath { get; set; } = string.Empty;
    }
}
