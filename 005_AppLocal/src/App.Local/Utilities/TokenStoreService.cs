namespace App.Local.Utilities;

/// <summary>
/// Holds the bearer token of the current request, forwarded to the cloud API.
/// </summary>
public class TokenStoreService
{
    public string? Token { get; set; }
}
