namespace App.Local.Utilities;

/// <summary>
/// Paths inside a user's project are kept '/'-separated, so that they compare the same on every system.
/// </summary>
public static class PathUtility
{
    public static string CombineAndNormalize(params string[] parts)
    {
        var pieces = parts.Where(p => !string.IsNullOrEmpty(p)).Select(p => p.NormalizePath()).ToList();
        return string.Join('/', pieces.Select((p, i) => i == 0 ? p.TrimEnd('/') : p.Trim('/')));
    }

    public static string NormalizePath(this string path) => path.Replace('\\', '/');
}
