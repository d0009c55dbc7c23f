/*
 * Shapes for showing a project's files with their change state: a recursive directory tree whose
 * file leaves carry a DiffType, a per-file diff with its before and after text, and a response
 * pairing file diffs with config diffs.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class FileTreeDirectoryDto
{
    public string Name { get; set; } = string.Empty;
    public List<FileTreeFileDto> Files { get; set; } = new();
    public List<FileTreeDirectoryDto> Subdirectories { get; set; } = new();
}

public class FileTreeFileDto
{
    public string Name { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public DiffType DiffState { get; set; }
}

public class FileDiffDto
{
    public string FileName { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public DiffType DiffType { get; set; }
    /// <summary>
    /// DiffContent and both full texts start empty rather than null.
    /// </summary>
    public string DiffContent { get; set; } = string.Empty;
    public string OriginalContent { get; set; } = string.Empty;
    public string NewContent { get; set; } = string.Empty;
}

public class GetDiffsResponseDto
{
    public List<FileDiffDto> FileDiffs { get; set; } = new();
    public List<ConfigDiffDto> ConfigDiffs { get; set; } = new();
}
