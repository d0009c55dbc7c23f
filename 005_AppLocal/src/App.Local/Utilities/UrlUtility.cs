namespace App.Local.Utilities;

public static class UrlUtility
{
    /// <summary>The URL with https: a bare host gets "https://", an "http://" URL is switched to https; empty stays empty.</summary>
    public static string EnsureHttpsUrl(string url)
    {
        var trimmed = url.Trim();
        if (trimmed.Length == 0 || trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return trimmed;
        if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return "https://" + trimmed["http://".Length..];
        return "https://" + trimmed;
    }
}
