using App.Local.Accessors;
using Contracts.Dto;

namespace App.Local.Engines;

public class TokenEngine
{
    private readonly AzureSdkAccessor _azureSdkAccessor;
    
    public TokenEngine(AzureSdkAccessor azureSdkAccessor)
    {
        _azureSdkAccessor = azureSdkAccessor;
    }

    /// <summary>
    /// Checks if a valid Azure token exists for the current user.
    /// </summary>
    /// <param name="userId">user id</param>
    /// <returns>true if the tokens are there and seem to be valid (not necessarily works for graph API query)</returns>
    public async Task<bool> ValidAzureTokenExists(string userId)
    {
        // Check if user has valid Azure tokens
        var accessToken = SecureLocalStorage.GetStringValue(userId, "AzureAccessToken");
        var refreshToken = SecureLocalStorage.GetStringValue(userId, "AzureRefreshToken");
        
        // Both tokens must be present; a null or whitespace value counts as missing and skips the
        // network call.
        if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(refreshToken))
        {
            return false;
        }

        // Try to validate the token by making a simple API call
        try
        {
            // Any exception from this call counts as an invalid token, not only an authorization
            // failure.
            await _azureSdkAccessor.GetSubscriptionsAsync(null);
            return true; // Token is valid if API call succeeds
        }
        catch
        {
            // Token might be expired or invalid
            return false;
        }
    }
}
