using System.Text;

namespace App.Local.Utilities;

/// <summary>
/// Turns a free-text name (a task's or an environment's) into one that git branches and cloud resources accept:
/// lower-case ASCII letters and digits, any run of other characters as one '-', at most <c>maxLength</c> characters.
/// </summary>
public static class NameNormalizer
{
    public static string ToSafeName(string name, int maxLength)
    {
        var sb = new StringBuilder();
        foreach (var c in name ?? string.Empty)
        {
            if (char.IsAsciiLetterOrDigit(c))
                sb.Append(char.ToLowerInvariant(c));
            else if (sb.Length > 0 && sb[^1] != '-')
                sb.Append('-');
        }

        var safe = sb.Length > maxLength ? sb.ToString(0, maxLength) : sb.ToString();
        return safe.Trim('-');
    }
}
