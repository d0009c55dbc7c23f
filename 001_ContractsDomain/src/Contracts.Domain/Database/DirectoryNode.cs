namespace Contracts.Domain.Database;

/// <summary>
/// A folder of a user's project as DirectoryEngine reads it; paths are relative to the project root, '/'-separated.
/// </summary>
public class DirectoryNode
{
    public string Name { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public List<DirectoryNode> Subdirectories { get; set; } = new();
    public List<FileEntry> Files { get; set; } = new();
}

public class FileEntry
{
    public string Name { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
}
