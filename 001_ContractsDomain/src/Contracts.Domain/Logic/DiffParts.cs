using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

/// <summary>
/// One '@@ -a,b +c,d @@' hunk of a unified diff and its lines.
/// </summary>
public class DiffHunk(int originalStart, int originalLength, int newStart, int newLength)
{
    public int OriginalStart { get; } = originalStart;
    public int OriginalLength { get; } = originalLength;
    public int NewStart { get; } = newStart;
    public int NewLength { get; } = newLength;
    public List<DiffLine> Lines { get; } = new();
}

public record DiffLine(DiffOperation Operation, string Content);

/// <summary>
/// A diff's lines with headers and "\ No newline" markers removed, and whether the new file ends with a newline (null: unchanged).
/// </summary>
public record DiffParseResult(List<string> Lines, bool? NewFileEndsWithNewline);
