/*
 * Holds the local app's connection, sign-in and starter-kit path settings as plain strings. Each
 * one defaults to empty rather than null, and no validation happens here.
 */
namespace App.Local;

public class LocalAppConfiguration
{
    public string CloudApiUrl { get; set; } = string.Empty;
    public string GiteaHostUrl { get; set; } = string.Empty;
    public string AzureOAuthClientId { get; set; } = string.Empty;
    public string AzureOAuthTenant { get; set; } = string.Empty;
    public string AzureOAuthRedirectUri { get; set; } = string.Empty;
    public string SupabaseAppClientId { get; set; } = string.Empty;
    public string StarterKitPath { get; set; } = string.Empty;
    public string DesktopStarterKitPath { get; set; } = string.Empty;
}
