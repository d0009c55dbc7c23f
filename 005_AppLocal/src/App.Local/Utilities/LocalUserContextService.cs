using Contracts.Domain.Enums;

namespace App.Local.Utilities;

/// <summary>
/// Holds the current user's identity, filled from the request token by LocalAuthHandler.
/// </summary>
public class LocalUserContextService
{
    public Guid? UserId { get; set; }

    public string? UserEmail { get; set; }

    public string? UserName { get; set; }

    public List<string> UserRoles { get; set; } = new();

    public LanguagePreference? LanguagePreference { get; set; }
}
