using System.Collections.Concurrent;

namespace App.Local.Utilities;

/// <summary>
/// Keeps each OAuth sign-in's state with its PKCE code verifier and tenant until the callback consumes it (once, within 10 minutes).
/// </summary>
public static class OAuthStateStore
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);
    private static readonly ConcurrentDictionary<string, (string CodeVerifier, string? TenantId, DateTime CreatedUtc)> States = new();

    public static void Set(string state, string codeVerifier, string? tenantId) => States[state] = (codeVerifier, tenantId, DateTime.UtcNow);

    public static bool TryConsume(string state, out string codeVerifier, out string? tenantId)
    {
        codeVerifier = string.Empty;
        tenantId = null;
        if (!States.TryRemove(state, out var entry) || DateTime.UtcNow - entry.CreatedUtc > Lifetime) return false;
        (codeVerifier, tenantId) = (entry.CodeVerifier, entry.TenantId);
        return true;
    }
}
