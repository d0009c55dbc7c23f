namespace Contracts.Domain.Logic;

public class SimpleFile
{
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}

/// <summary>
/// A range of a file's lines (1-based, inclusive).
/// </summary>
public class FileSlice
{
    public string Content { get; set; } = string.Empty;
    public int StartLine { get; set; }
    public int EndLine { get; set; }
    public int TotalLines { get; set; }
    public bool IsTruncated { get; set; }
}
