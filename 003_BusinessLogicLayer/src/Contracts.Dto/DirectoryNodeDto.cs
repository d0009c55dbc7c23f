namespace Contracts.Dto;

/// <summary>A folder of a project on disk, with its files and subfolders.</summary>
public class DirectoryNodeDto
{
    public string Name { get; set; } = string.Empty;
    public List<DirectoryNodeDto> Subdirectories { get; set; } = new();
    public List<FileEntryDto> Files { get; set; } = new();
}

public class FileEntryDto
{
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
}
