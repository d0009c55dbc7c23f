using System.Text;

namespace App.Local.Utilities;

/// <summary>Names safe for folders, git branches, repositories and Azure resources: letters, digits, '-' and '_'.</summary>
public static class NameNormalizer
{
    /// <summary>Every run of other characters becomes one '_'; leading and trailing '_' and '-' are dropped; cut at maxLength.</summary>
    public static string ToSafeName(string name, int maxLength)
    {
        var safe = new StringBuilder();
        foreach (var c in name.Trim())
        {
            var keep = char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_';
            if (keep) safe.Append(c);
            else if (safe.Length > 0 && safe[^1] != '_') safe.Append('_');
        }
        var result = safe.ToString().Trim('_', '-');
        return result.Length <= maxLength ? result : result[..maxLength].TrimEnd('_', '-');
    }
}
