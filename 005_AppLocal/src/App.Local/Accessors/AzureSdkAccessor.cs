using Azure;
using Azure.Core;
using Azure.ResourceManager;
using Azure.ResourceManager.AppService;
using Azure.ResourceManager.AppService.Models;
using Azure.ResourceManager.Resources;
using Azure.ResourceManager.Resources.Models;
using Contracts.Dto;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Local.Utilities;
using App.Local.Utilities.I18n;

namespace App.Local.Accessors;

/// <summary>
/// Provides low-level access to Azure Resource Manager SDK for Azure operations
/// </summary>
/// <remarks>
/// This service encapsulates all Azure SDK interactions, providing a clean interface
/// for Azure operations. It handles authentication, SDK client management, and
/// ensures proper resource lifecycle management for all Azure operations.
/// </remarks>
public class AzureSdkAccessor
{
    private readonly LocalAppConfiguration _config;
    private readonly LocalUserContextService _localUserContextService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ArmClientOptions _armClientOptions;
    private readonly ILogger<AzureSdkAccessor> _logger;
    private readonly LocalizerFactory _localizerFactory;

    public AzureSdkAccessor(
        LocalAppConfiguration config,
        LocalUserContextService localUserContextService,
        IHttpClientFactory httpClientFactory,
        ArmClientOptions armClientOptions,
        ILogger<AzureSdkAccessor> logger,
        LocalizerFactory localizerFactory)
    {
        _config = config;
        _localUserContextService = localUserContextService;
        _httpClientFactory = httpClientFactory;
        _armClientOptions = armClientOptions;
        _logger = logger;
        _localizerFactory = localizerFactory;
    }

    private HttpClient CreateArmHttpClient()
    {
        return _httpClientFactory.CreateClient("Arm");
    }

    /// <summary>
    /// Ensures the Microsoft Web Resource Provider is registered for App Service operations
    /// </summary>
    /// <param name="subscriptionId">The Azure subscription ID</param>
    /// <param name="waitForCompletion">Whether to wait for registration completion (default: true)</param>
    /// <returns>Task representing the asynchronous operation</returns>
    /// <remarks>
    /// This method checks if the Microsoft.Web resource provider is registered and initiates
    /// registration if needed. It can optionally wait for the registration to complete,
    /// which is recommended before creating App Service resources.
    /// </remarks>
    /// <exception cref="ArgumentException">Thrown when parameters are invalid</exception>
    /// <exception cref="Exception">Thrown when Azure operation fails</exception>
    public async Task EnsureMicrosoftWebResourceProviderRegisteredAsync(string subscriptionId, bool waitForCompletion = true, string? tenantId = null)
    {
        // Provider registration typically runs early and is prone to transient DNS/TLS handshake
        // glitches on slow or lossy networks; retry with backoff before surfacing to the caller.
        var t = await _localizerFactory.CreateAsync();
        await ExecuteWithNetworkRetryAsync<bool>(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);
            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));

            var providers = subscription.GetResourceProviders();
            var response = await providers.GetAsync("Microsoft.Web");
            var provider = response.Value;

            if (!string.Equals(provider.Data.RegistrationState, "Registered", StringComparison.OrdinalIgnoreCase))
            {
                await provider.RegisterAsync();

                if (waitForCompletion)
                {
                    var timeout = DateTime.UtcNow.AddMinutes(2);
                    while (DateTime.UtcNow < timeout)
                    {
                        response = await providers.GetAsync("Microsoft.Web");
                        provider = response.Value;
                        if (string.Equals(provider.Data.RegistrationState, "Registered", StringComparison.OrdinalIgnoreCase))
                        {
                            break;
                        }
                        await Task.Delay(2000);
                    }

                    if (!string.Equals(provider.Data.RegistrationState, "Registered", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Exception(t.T(LocalStringKey.Azure_ProviderRegistrationTimedOut));
                    }
                }
            }
            return true;
        }, operationName: nameof(EnsureMicrosoftWebResourceProviderRegisteredAsync));
    }

    /// <summary>
    /// Exchanges an OAuth callback payload for an Azure access token by extracting the
    /// authorization code from the callback URL and redeeming it at the token endpoint
    /// with the public-client authorization code flow with PKCE (no client secret involved).
    /// </summary>
    public async Task<(bool Success, string? ErrorMessage, string? IdToken, string? AccessToken)> ExchangeOAuthCodeForTokenAsync(
        string callbackUrl,
        string codeVerifier,
        string? tenantId = null)
    {
        var t = await _localizerFactory.CreateAsync();
        try
        {
            // Extract the authorization code from the callback URL (defensive parsing)
            var callbackUri = new Uri(callbackUrl);
            var queryParams = System.Web.HttpUtility.ParseQueryString(callbackUri.Query);
            var code = queryParams["code"];

            if (string.IsNullOrWhiteSpace(code))
            {
                return (false, t.T(LocalStringKey.Azure_OAuthCallbackMissingCode), null, null);
            }

            // Get OAuth configuration
            var clientId = _config.AzureOAuthClientId;
            var redirectUri = _config.AzureOAuthRedirectUri;

            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(redirectUri))
            {
                return (false, t.T(LocalStringKey.Azure_OAuthConfigMissing), null, null);
            }

            // Azure AD token endpoint with tenant support - use 'organizations' if no specific tenant provided
            var tenant = string.IsNullOrWhiteSpace(tenantId) ? "organizations" : tenantId;
            var tokenEndpoint = $"https://login.microsoftonline.com/{tenant}/oauth2/v2.0/token";

            // Client comes from the factory - no need to dispose
            var httpClient = _httpClientFactory.CreateClient();

            // Prepare request - public client code flow with PKCE, no client secret
            var tokenRequest = new Dictionary<string, string>
            {
                ["client_id"] = clientId,
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = redirectUri,
                ["code_verifier"] = codeVerifier,
                ["scope"] = "https://management.azure.com/.default offline_access openid profile email"
            };

            HttpResponseMessage httpResponse;
            try
            {
                // Local-only extra deadline on top of HttpClientFactory defaults.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                // Token redeem is idempotent (client_id + code + redirect_uri + verifier), so it is
                // safe to replay on transient DNS/TLS handshake failures. TaskCanceledException for
                // the 60s deadline above is re-thrown immediately (not retried) so the timeout is honored.
                httpResponse = await ExecuteWithNetworkRetryAsync(
                    () => httpClient.PostAsync(tokenEndpoint, new FormUrlEncodedContent(tokenRequest), cts.Token),
                    operationName: nameof(ExchangeOAuthCodeForTokenAsync));
            }
            catch (TaskCanceledException)
            {
                return (false, t.T(LocalStringKey.Azure_OAuthTokenExchangeTimedOut), null, null);
            }

            var responseContent = await httpResponse.Content.ReadAsStringAsync();

            if (!httpResponse.IsSuccessStatusCode)
            {
                return (false, string.Format(t.T(LocalStringKey.Azure_OAuthError), responseContent), null, null);
            }

            // Parse the response JSON
            using var responseDoc = JsonDocument.Parse(responseContent);
            var root = responseDoc.RootElement;

            var idToken = root.TryGetProperty("id_token", out var idTokenElement) ? idTokenElement.GetString() : null;
            var accessToken = root.TryGetProperty("access_token", out var accessTokenElement) ? accessTokenElement.GetString() : null;
            var refreshToken = root.TryGetProperty("refresh_token", out var refreshTokenElement) ? refreshTokenElement.GetString() : null;

            // Store refresh token for future use (per user namespace)
            var userId = _localUserContextService.UserId.ToString();
            if (!string.IsNullOrWhiteSpace(refreshToken))
            {
                // Store with tenant-specific key for multi-tenant support
                var refreshTokenKey = string.IsNullOrWhiteSpace(tenantId)
                    ? "AzureRefreshToken"
                    : $"AzureRefreshToken:{tenantId}";

                SecureLocalStorage.SetStringValue(userId, refreshTokenKey, refreshToken);

                // Also store under the tenant id taken from the id_token
                try
                {
                    if (!string.IsNullOrWhiteSpace(idToken))
                    {
                        var handler = new JwtSecurityTokenHandler();
                        if (handler.CanReadToken(idToken))
                        {
                            var jwt = handler.ReadJwtToken(idToken);
                            var tidClaim = jwt.Claims.FirstOrDefault(c => c.Type == "tid")?.Value;
                            if (!string.IsNullOrWhiteSpace(tidClaim))
                            {
                                SecureLocalStorage.SetStringValue(userId, $"AzureRefreshToken:{tidClaim}", refreshToken);
                            }
                        }
                    }
                }
                catch
                {
                    // Best-effort: don't fail OAuth exchange if we can't decode the id_token
                }
            }

            return (true, null, idToken, accessToken);
        }
        catch (Exception ex)
        {
            if (!IsTransientNetworkOrTlsIssue(ex) && !ex.Data.Contains("LoggedByRetry"))
            {
                _logger.LogError(ex, "Exception during OAuth code exchange for tenant {TenantId}", tenantId ?? "organizations");
            }
            return (false, string.Format(t.T(LocalStringKey.Azure_OAuthExchangeException), ex.Message), null, null);
        }
    }

    /// <summary>
    /// Gets a list of Azure subscriptions accessible with the given access token
    /// </summary>
    /// <param name="accessToken">The Azure access token obtained from OAuth</param>
    /// <returns>List of subscription information</returns>
    /// <remarks>
    /// This method retrieves all Azure subscriptions that the authenticated user has access to.
    /// The returned information includes subscription IDs and display names that can be used
    /// for subsequent Azure operations like creating App Services and Static Web Apps.
    /// The user must have at least Reader permissions on the subscription to see it in the results.
    /// </remarks>
    /// <exception cref="ArgumentException">Thrown when access token is invalid</exception>
    /// <exception cref="Exception">Thrown when Azure operation fails</exception>
    public async Task<List<SubscriptionDto>> GetSubscriptionsAsync(string tenantId, string? accessToken = null)
    {
        // Tenant and subscription discovery are foundational reads run right after login; wrap the
        // whole enumeration in a single retry so transient DNS/TLS failures don't bubble up as
        // misleading subscription errors. Creates a fresh ArmClient per attempt so a failed connection state isn't reused.
        var subscriptionDtos = await ExecuteWithNetworkRetryAsync<List<SubscriptionDto>>(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId, accessToken);

            var subscriptionDtos = new List<SubscriptionDto>();
            await foreach (var subscription in armClient.GetSubscriptions())
            {
                subscriptionDtos.Add(new SubscriptionDto
                {
                    SubscriptionId = subscription.Data.SubscriptionId,
                    DisplayName = subscription.Data.DisplayName
                });
            }

            return subscriptionDtos;
        }, operationName: nameof(GetSubscriptionsAsync));

        return subscriptionDtos;
    }

    public async Task<(string Token, string ErrorMessage)> GenerateAccessTokenForTenant(Guid userId, string tenantId)
    {
        // Exchanging the stored refresh token for a tenant-scoped access token happens on every
        // ARM operation; the token request itself is retried on transient DNS/TLS blips, and
        // failures are returned as an empty token plus message.
        var t = await _localizerFactory.CreateAsync();
        try
        {
            if (string.IsNullOrWhiteSpace(tenantId))
            {
                return (string.Empty, t.T(LocalStringKey.Azure_TenantIdRequired));
            }

            // Get stored refresh token for specific tenant - try tenant-specific key first, fallback to generic
            var userKey = userId.ToString();
            var refreshToken = SecureLocalStorage.GetStringValue(userKey, $"AzureRefreshToken:{tenantId}")
                            ?? SecureLocalStorage.GetStringValue(userKey, "AzureRefreshToken");

            // Try to get stored ID token (optional - we don't require it to be valid)
            var idToken = SecureLocalStorage.GetStringValue(userKey, "AzureIdToken");

            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                return (string.Empty, t.T(LocalStringKey.Azure_RefreshTokenNotFoundReauthRequired));
            }

            // Azure token endpoint with specific tenant for better token scope
            var clientId = _config.AzureOAuthClientId;
            var redirectUri = _config.AzureOAuthRedirectUri;

            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(redirectUri))
            {
                return (string.Empty, t.T(LocalStringKey.Azure_OAuthConfigMissing));
            }

            // Use tenant-specific authority instead of 'organizations' for better token scope
            var tokenEndpoint = $"https://login.microsoftonline.com/{tenantId}/oauth2/v2.0/token";

            // Client comes from the factory - no need to dispose
            var httpClient = _httpClientFactory.CreateClient();

            // Public client - redeem the refresh token without a client secret
            var tokenRequest = new Dictionary<string, string>
            {
                ["client_id"] = clientId,
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken,
                ["redirect_uri"] = redirectUri,
                ["scope"] = "https://management.azure.com/.default offline_access openid profile email"
            };

            HttpResponseMessage httpResponse;
            try
            {
                // Local-only extra deadline on top of HttpClientFactory defaults.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                // Refresh-token redeem is idempotent, so it is safe to replay on transient DNS/TLS
                // handshake failures (common on slow networks). TaskCanceledException for the 60s
                // deadline above is re-thrown immediately (not retried) so the timeout is honored.
                httpResponse = await ExecuteWithNetworkRetryAsync(
                    () => httpClient.PostAsync(tokenEndpoint, new FormUrlEncodedContent(tokenRequest), cts.Token),
                    operationName: nameof(GenerateAccessTokenForTenant));
            }
            catch (TaskCanceledException)
            {
                return (string.Empty, t.T(LocalStringKey.Azure_OAuthRefreshTimedOut));
            }

            var responseContent = await httpResponse.Content.ReadAsStringAsync();

            if (!httpResponse.IsSuccessStatusCode)
            {
                return (string.Empty, string.Format(t.T(LocalStringKey.Azure_OAuthRefreshError), responseContent));
            }

            // Parse the response JSON to get access token
            using var responseDoc = JsonDocument.Parse(responseContent);
            var root = responseDoc.RootElement;

            var accessToken = root.TryGetProperty("access_token", out var accessTokenElement) ? accessTokenElement.GetString() : null;
            var newRefreshToken = root.TryGetProperty("refresh_token", out var refreshTokenElement) ? refreshTokenElement.GetString() : refreshToken;

            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return (string.Empty, t.T(LocalStringKey.Azure_AccessTokenMissing));
            }

            // Update stored refresh token if a new one was provided
            if (!string.IsNullOrWhiteSpace(newRefreshToken))
            {
                SecureLocalStorage.SetStringValue(userKey, $"AzureRefreshToken:{tenantId}", newRefreshToken);
            }

            return (accessToken, string.Empty);
        }
        catch (Exception ex)
        {
            if (!IsTransientNetworkOrTlsIssue(ex) && !ex.Data.Contains("LoggedByRetry"))
            {
                _logger.LogError(ex, "Exception generating Azure access token for tenant {TenantId}", tenantId);
            }
            return (string.Empty, string.Format(t.T(LocalStringKey.Azure_GenerateAccessTokenException), ex.Message));
        }
    }

    /// <summary>
    /// Generates an Azure access token for organizations (original method)
    /// </summary>
    /// <param name="userId">User ID to retrieve the stored refresh token</param>
    /// <returns>The access token string</returns>
    public async Task<(string Token, string ErrorMessage)> GenerateOrganizationsAccessToken(Guid userId)
    {
        // The token request uses the same transient-retry policy as the per-tenant variant;
        // failures are returned as an empty token plus message.
        var t = await _localizerFactory.CreateAsync();
        try
        {
            // Get stored refresh token
            var userKey = userId.ToString();
            var refreshToken = SecureLocalStorage.GetStringValue(userKey, "AzureRefreshToken");

            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                return (string.Empty, t.T(LocalStringKey.Azure_RefreshTokenNotFoundReauthRequired));
            }

            // Azure token endpoint
            var clientId = _config.AzureOAuthClientId;
            var redirectUri = _config.AzureOAuthRedirectUri;

            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(redirectUri))
            {
                return (string.Empty, t.T(LocalStringKey.Azure_OAuthConfigMissing));
            }

            var tokenEndpoint = "https://login.microsoftonline.com/organizations/oauth2/v2.0/token";

            // Client comes from the factory - no need to dispose
            var httpClient = _httpClientFactory.CreateClient();

            // Create token request using refresh token
            var tokenRequest = new Dictionary<string, string>
            {
                ["client_id"] = clientId,
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken,
                ["redirect_uri"] = redirectUri,
                ["scope"] = "https://management.azure.com/.default offline_access openid profile email"
            };

            HttpResponseMessage httpResponse;
            try
            {
                // Local-only extra deadline on top of HttpClientFactory defaults.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                // Refresh-token redeem is idempotent, so it is safe to replay on transient DNS/TLS
                // handshake failures (common on slow networks). TaskCanceledException for the 60s
                // deadline above is re-thrown immediately (not retried) so the timeout is honored.
                httpResponse = await ExecuteWithNetworkRetryAsync(
                    () => httpClient.PostAsync(tokenEndpoint, new FormUrlEncodedContent(tokenRequest), cts.Token),
                    operationName: nameof(GenerateOrganizationsAccessToken));
            }
            catch (TaskCanceledException)
            {
                return (string.Empty, t.T(LocalStringKey.Azure_OAuthRefreshTimedOut));
            }

            var responseContent = await httpResponse.Content.ReadAsStringAsync();

            if (!httpResponse.IsSuccessStatusCode)
            {
                return (string.Empty, string.Format(t.T(LocalStringKey.Azure_OAuthRefreshError), responseContent));
            }

            // Parse the response JSON to get access token
            using var responseDoc = JsonDocument.Parse(responseContent);
            var root = responseDoc.RootElement;

            var accessToken = root.TryGetProperty("access_token", out var accessTokenElement) ? accessTokenElement.GetString() : null;
            var newRefreshToken = root.TryGetProperty("refresh_token", out var refreshTokenElement) ? refreshTokenElement.GetString() : refreshToken;

            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return (string.Empty, t.T(LocalStringKey.Azure_AccessTokenMissing));
            }

            // Update stored refresh token if a new one was provided
            if (!string.IsNullOrWhiteSpace(newRefreshToken))
            {
                SecureLocalStorage.SetStringValue(userKey, "AzureRefreshToken", newRefreshToken);
            }

            return (accessToken, string.Empty);
        }
        catch (Exception ex)
        {
            if (!IsTransientNetworkOrTlsIssue(ex) && !ex.Data.Contains("LoggedByRetry"))
            {
                _logger.LogError(ex, "Exception generating Azure organizations access token");
            }
            return (string.Empty, string.Format(t.T(LocalStringKey.Azure_GenerateAccessTokenException), ex.Message));
        }
    }

    /// <summary>
    /// Checks whether the supplied Azure access token can create and delete resources in the subscription.
    /// Uses the authorization permissions API.
    /// Requires Microsoft.Authorization/permissions/read on the subscription (Reader includes this).
    /// </summary>
    public async Task<(bool IsValid, string ErrorMessage)> CheckSubscriptionCrudPermissions(string subscriptionId, string accessToken)
    {
        // Listing permissions is a foundational Azure authz read; wrap it in transient-network retry.
        var t = await _localizerFactory.CreateAsync();
        if (string.IsNullOrWhiteSpace(subscriptionId))
        {
            return (false, t.T(LocalStringKey.Azure_SubscriptionIdRequired));
        }

        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return (false, t.T(LocalStringKey.Azure_AccessTokenRequired));
        }

        var url = $"https://management.azure.com/subscriptions/{subscriptionId}/providers/Microsoft.Authorization/permissions?api-version=2015-07-01";

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            HttpResponseMessage? response;
            string body;

            // One client for all attempts; each attempt builds a new request.
            var armHttpClient = CreateArmHttpClient();

            try
            {
                response = await ExecuteWithNetworkRetryAsync(async () =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                    return await armHttpClient.SendAsync(request, cts.Token);
                }, maxAttempts: 5, operationName: nameof(CheckSubscriptionCrudPermissions));
            }
            catch (TaskCanceledException)
            {
                return (false, t.T(LocalStringKey.Azure_PermissionsEndpointTimedOut));
            }

            body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                return (false, string.Format(t.T(LocalStringKey.Azure_PermissionsEvaluationFailed), body));
            }

            using var doc = JsonDocument.Parse(body);
            var valueArray = doc.RootElement.TryGetProperty("value", out var v) ? v : default;
            if (valueArray.ValueKind != JsonValueKind.Array)
            {
                return (false, t.T(LocalStringKey.Azure_PermissionsResponseUnexpected));
            }

            var actions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in valueArray.EnumerateArray())
            {
                if (item.TryGetProperty("actions", out var actionsProp) && actionsProp.ValueKind == JsonValueKind.Array)
                {
                    foreach (var a in actionsProp.EnumerateArray())
                    {
                        actions.Add(a.GetString() ?? string.Empty);
                    }

                    // notActions negates matching write/delete for this role (e.g. create allowed, delete denied)
                    if (item.TryGetProperty("notActions", out var notActionsProp) && notActionsProp.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var n in notActionsProp.EnumerateArray())
                        {
                            var toRemove = n.GetString() ?? string.Empty;
                            if (!string.IsNullOrWhiteSpace(toRemove))
                            {
                                actions.RemoveWhere(s => MatchesActionPattern(s, toRemove));
                            }
                        }
                    }
                }
            }

            // Azure resource write operations end with /write (or use * wildcard for full access)
            // Azure resource delete operations end with /delete (or use * wildcard for full access)
            bool hasWildcard = actions.Contains("*");
            bool hasWrite = hasWildcard ||
                            actions.Any(a => a.EndsWith("/write", StringComparison.OrdinalIgnoreCase) ||
                                              string.Equals(a, "*/write", StringComparison.OrdinalIgnoreCase));
            bool hasDelete = hasWildcard ||
                             actions.Any(a => a.EndsWith("/delete", StringComparison.OrdinalIgnoreCase) ||
                                              string.Equals(a, "*/delete", StringComparison.OrdinalIgnoreCase));
            if (hasWrite && hasDelete)
            {
                return (true, string.Empty);
            }

            return (false, t.T(LocalStringKey.Azure_MissingSubscriptionWritePermissions));
        }
        catch (Exception ex)
        {
            if (!IsTransientNetworkOrTlsIssue(ex) && !ex.Data.Contains("LoggedByRetry"))
            {
                _logger.LogError(ex, "Exception while checking permissions for subscription {SubscriptionId}", subscriptionId);
            }
            return (false, string.Format(t.T(LocalStringKey.Azure_CheckPermissionsException), ex.Message));
        }
    }

    // Matches an action string against an ARM permission/notAction pattern.
    // Supports exact match (case-insensitive) and * wildcards within any segment.
    private static bool MatchesActionPattern(string action, string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern)) { return false; }

        if (string.Equals(pattern, action, StringComparison.OrdinalIgnoreCase)) { return true; }
        if (pattern == "*") { return true; }   // matches everything

        if (pattern.Contains('*'))
        {
            // Convert the pattern to a regex (escaping dots, turning * into .*) for reliable matching.
            var regexPattern = "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$";
            return Regex.IsMatch(action, regexPattern, RegexOptions.IgnoreCase);
        }

        return false;
    }

    // ---------- Additional diagnostic helpers for better error reporting ----------

    /// <summary>
    /// Checks key resource-specific quotas and availability (compute, app service, etc.)
    /// </summary>
    /// <param name="subscriptionId">Subscription id</param>
    /// <param name="quotaTypes">List of quota keys to check</param>
    /// <param name="accessToken">Access token.</param>
    /// <returns>A dictionary of quota name → available (true/false).</returns>
    public async Task<(IDictionary<string, bool> Availabilities, string ErrorMessage)> CheckSubscriptionQuotaAvailability(
        string subscriptionId,
        IList<string> quotaTypes,
        string accessToken)
    {
        // Usage endpoints are queried for the fixed Central US region.
        const string usageRegion = "Central US";
        if (string.IsNullOrWhiteSpace(subscriptionId))
        {
            return (new Dictionary<string, bool>(), "Azure subscription id is required.");
        }

        if (quotaTypes == null)
        {
            quotaTypes = new List<string>();
        }

        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return (new Dictionary<string, bool>(), "Azure access token is required.");
        }

        try
        {
            // One HTTP client is shared by both usage queries; each attempt builds a new request
            // (HttpRequestMessage cannot be resent after the first SendAsync).
            // 60s CancellationTokenSource per web call (two calls in sequence).
            var armHttpClient = CreateArmHttpClient();

            // Query both Web (region usages) and Compute (location usages) endpoints for broader coverage
            var webUrl = $"https://management.azure.com/subscriptions/{subscriptionId}/providers/Microsoft.Web/locations/{Uri.EscapeDataString(usageRegion)}/usages?api-version=2022-03-01";

            // Query App Service (web) quotas with local-only timeout and transient retry.
            HttpResponseMessage webResponse;
            string webBody;
            try
            {
                using var webCts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                webResponse = await ExecuteWithNetworkRetryAsync(async () =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, webUrl);
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                    return await armHttpClient.SendAsync(request, webCts.Token);
                }, operationName: nameof(CheckSubscriptionQuotaAvailability));
            }
            catch (TaskCanceledException)
            {
                return (new Dictionary<string, bool>(), "Timed out querying App Service usage after 60 seconds.");
            }

            webBody = await webResponse.Content.ReadAsStringAsync();

            var webUsages = new Dictionary<string, (int Current, int Limit)>(StringComparer.OrdinalIgnoreCase);

            if (webResponse.IsSuccessStatusCode)
            {
                using var webDoc = JsonDocument.Parse(webBody);
                foreach (var quotaEntry in webDoc.RootElement.GetProperty("value").EnumerateArray())
                {
                    var id = quotaEntry.GetProperty("name").GetProperty("value").GetString();
                    var current = quotaEntry.GetProperty("currentValue").GetInt32();
                    var limit = quotaEntry.GetProperty("limit").GetInt32();
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        webUsages[id] = (current, limit);
                    }
                }
            }

            // Query Compute (core) quotas with local-only timeout and transient retry.
            var computeUrl = $"https://management.azure.com/subscriptions/{subscriptionId}/providers/Microsoft.Compute/locations/{Uri.EscapeDataString(usageRegion)}/usages?api-version=2022-03-01";
            HttpResponseMessage computeResponse;
            string computeBody;
            try
            {
                using var computeCts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                computeResponse = await ExecuteWithNetworkRetryAsync(async () =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, computeUrl);
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                    return await armHttpClient.SendAsync(request, computeCts.Token);
                }, operationName: nameof(CheckSubscriptionQuotaAvailability));
            }
            catch (TaskCanceledException)
            {
                return (new Dictionary<string, bool>(), "Timed out querying compute usage after 60 seconds.");
            }

            computeBody = await computeResponse.Content.ReadAsStringAsync();

            var computeUsages = new Dictionary<string, (int Current, int Limit)>(StringComparer.OrdinalIgnoreCase);

            if (computeResponse.IsSuccessStatusCode)
            {
                using var computeDoc = JsonDocument.Parse(computeBody);
                foreach (var quotaEntry in computeDoc.RootElement.GetProperty("value").EnumerateArray())
                {
                    var id = quotaEntry.GetProperty("name").GetProperty("value").GetString();
                    var current = quotaEntry.GetProperty("currentValue").GetInt32();
                    var limit = quotaEntry.GetProperty("limit").GetInt32();
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        computeUsages[id] = (current, limit);
                    }
                }
            }

            // Build results for requested quotas
            var results = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var quota in quotaTypes)
            {
                switch (quota)
                {
                    case "WebApps":
                        results[quota] = HasAvailability(webUsages, "sites");
                        break;
                    case "AppServicePlans":
                        results[quota] = HasAvailability(webUsages, "serverFarms");
                        break;
                    case "Cores":
                        results[quota] = HasAvailability(computeUsages, "cores");
                        break;
                    default:
                        results[quota] = false; // unknown quota → assume false (conservative)
                        break;
                }
            }

            // Empty diagnostic string when success path returns
            return (results, string.Empty);
        }
        catch (Exception ex)
        {
            if (!IsTransientNetworkOrTlsIssue(ex) && !ex.Data.Contains("LoggedByRetry"))
            {
                _logger.LogError(ex, "Exception while checking quotas for subscription {SubscriptionId}", subscriptionId);
            }
            return (new Dictionary<string, bool>(), $"Exception while checking quotas: {ex.Message}");
        }
    }

    private static bool HasAvailability(Dictionary<string, (int Current, int Limit)> usages, string usageKey)
    {
        if (!usages.TryGetValue(usageKey, out var usage))
        {
            // If the API doesn't return the quota key, assume the caller is unprivileged or endpoint differs; report conservative value
            return false;
        }

        return (usage.Current < usage.Limit);
    }

    /// <summary>
    /// Lists all tenants accessible with the supplied Azure access token.
    /// </summary>
    /// <param name="accessToken">Access token.</param>
    /// <returns>Tenant list.</returns>
    public async Task<List<AzureTenantDto>> GetTenantsAsync(string accessToken)
    {
        var t = await _localizerFactory.CreateAsync();
        // Tenant enumeration is a foundational read for every ARM flow (login, reauth, multi-tenant
        // selection). The request is wrapped in transient-network retry like other reads.

        // Local guard first: avoid touching the network when no token.
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new ArgumentException(t.T(LocalStringKey.Azure_AccessTokenRequiredForTenantDiscovery));
        }

        try
        {
            var armHttpClient = CreateArmHttpClient();
            const string url = "https://management.azure.com/tenants?api-version=2022-12-01";
            HttpResponseMessage httpResponse;
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                httpResponse = await ExecuteWithNetworkRetryAsync(async () =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                    return await armHttpClient.SendAsync(request, cts.Token);
                }, operationName: nameof(GetTenantsAsync));
            }
            catch (TaskCanceledException)
            {
                throw new InvalidOperationException(t.T(LocalStringKey.Azure_TenantDiscoveryTimedOut));
            }

            var responseContent = await httpResponse.Content.ReadAsStringAsync();

            if (!httpResponse.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Azure_ListTenantsFailed), responseContent));
            }

            using var doc = JsonDocument.Parse(responseContent);
            var tenantsList = new List<AzureTenantDto>();
            foreach (var tenant in doc.RootElement
                .GetProperty("value")
                .EnumerateArray())
            {
                var tenantId = tenant.GetProperty("tenantId").GetString() ?? string.Empty;
                string? defaultDomain = null;
                string? tenantCategory = null;
                string? countryCode = null;
                string? displayName = null;

                if (tenant.TryGetProperty("defaultDomain", out var defaultDomainElement))
                {
                    defaultDomain = defaultDomainElement.GetString();
                }

                if (tenant.TryGetProperty("displayName", out var displayNameElement))
                {
                    displayName = displayNameElement.GetString();
                }

                if (tenant.TryGetProperty("tenantCategory", out var tenantCategoryElement))
                {
                    tenantCategory = tenantCategoryElement.GetString();
                }

                if (tenant.TryGetProperty("countryCode", out var countryCodeElement))
                {
                    countryCode = countryCodeElement.GetString();
                }

                // Some ARM payloads nest optional fields under "properties" (e.g. countryCode, domains).
                // Pull those in first so gap-filling below still runs when top-level siblings are absent.
                if (tenant.TryGetProperty("properties", out var tenantPropertiesElement) &&
                    tenantPropertiesElement.ValueKind == JsonValueKind.Object)
                {
                    if (defaultDomain == null && tenantPropertiesElement.TryGetProperty("defaultDomain", out var propDefaultDomain))
                    {
                        defaultDomain = propDefaultDomain.GetString();
                    }

                    if (tenantCategory == null && tenantPropertiesElement.TryGetProperty("tenantCategory", out var propTenantCategory))
                    {
                        tenantCategory = propTenantCategory.GetString();
                    }

                    if (countryCode == null && tenantPropertiesElement.TryGetProperty("countryCode", out var propCountryCode))
                    {
                        countryCode = propCountryCode.GetString();
                    }

                    if (displayName == null && tenantPropertiesElement.TryGetProperty("displayName", out var propDisplayName))
                    {
                        displayName = propDisplayName.GetString();
                    }
                }

                // When no default domain is given, fall back to the first entry of the domains array.
                if (string.IsNullOrWhiteSpace(defaultDomain) &&
                    tenant.TryGetProperty("domains", out var domainsElement) &&
                    domainsElement.ValueKind == JsonValueKind.Array &&
                    domainsElement.GetArrayLength() > 0)
                {
                    var firstDomain = domainsElement[0];
                    defaultDomain = firstDomain.GetString();
                }

                displayName ??= defaultDomain ?? (tenantId.Length >= 8 ? $"Tenant {tenantId[..8]}" : tenantId);

                tenantsList.Add(new AzureTenantDto
                {
                    TenantId = tenantId,
                    DefaultDomain = defaultDomain,
                    TenantCategory = tenantCategory,
                    CountryCode = countryCode,
                    DisplayName = displayName
                });
            }

            return tenantsList;
        }
        catch (Exception ex)
        {
            if (!IsTransientNetworkOrTlsIssue(ex) && !ex.Data.Contains("LoggedByRetry"))
            {
                _logger.LogError(ex, "Failed to list Azure tenants");
            }
            throw;
        }
    }

    /// <summary>
    /// Gets information about a Static Web App including URL and deployment token
    /// </summary>
    /// <param name="subscriptionId">Azure subscription ID</param>
    /// <param name="resourceGroupName">Name of the resource group</param>
    /// <param name="staticWebAppName">Name of the static web app</param>
    /// <returns>Static Web App information</returns>
    public async Task<StaticWebAppInfoDto> GetStaticWebAppInfoAsync(string subscriptionId, string resourceGroupName, string staticWebAppName, string? tenantId = null)
    {
        var staticWebAppInfoDto = await ExecuteWithNetworkRetryAsync(async () =>
        {
            var t = await _localizerFactory.CreateAsync();
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);

            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));
            var resourceGroup = await subscription.GetResourceGroupAsync(resourceGroupName);

            // Get the Static Web App resource
            var staticWebApp = (await resourceGroup.Value.GetStaticSiteAsync(staticWebAppName)).Value
                ?? throw new ArgumentException(string.Format(t.T(LocalStringKey.Azure_StaticWebAppNotFound), staticWebAppName));

            // Get the default hostname
            var defaultHostname = staticWebApp.Data.DefaultHostname;

            // Get the deployment token using the proper method
            var secretsResponse = await staticWebApp.GetStaticSiteSecretsAsync();
            var secrets = secretsResponse.Value.Properties;
            string? deploymentToken = null;
            secrets.TryGetValue("apiKey", out deploymentToken);

            return new StaticWebAppInfoDto
            {
                Name = staticWebApp.Data.Name,
                Url = defaultHostname,
                DeploymentToken = deploymentToken,
                Sku = staticWebApp.Data.Sku?.Name
            };
        }, operationName: nameof(GetStaticWebAppInfoAsync));

        return staticWebAppInfoDto;
    }

    /// <summary>
    /// Deletes a Static Web App slot
    /// </summary>
    /// <param name="subscriptionId">Azure subscription ID</param>
    /// <param name="resourceGroupName">Name of the resource group</param>
    /// <param name="staticWebAppName">Name of the static web app</param>
    /// <param name="slotName">Name of the slot to delete</param>
    /// <returns>True if the slot was deleted, false if it didn't exist</returns>
    public async Task<bool> DeleteStaticWebAppSlotAsync(string subscriptionId, string resourceGroupName, string staticWebAppName, string slotName, string? tenantId = null)
    {
        var deleteResult = await ExecuteWithNetworkRetryAsync(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);

            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));

            try
            {
                var resourceGroup = await subscription.GetResourceGroupAsync(resourceGroupName);
                var staticWebApp = await resourceGroup.Value.GetStaticSiteAsync(staticWebAppName);

                // Delete the non-production environment (e.g., preview environments)
                var buildResponse = await staticWebApp.Value.GetStaticSiteBuildAsync(slotName);
                await buildResponse.Value.DeleteAsync(WaitUntil.Completed);

                return true;
            }
            catch (RequestFailedException ex) when (ex.Status == 404)
            {
                return false;
            }
        }, operationName: nameof(DeleteStaticWebAppSlotAsync));

        return deleteResult;
    }

    /// <summary>
    /// Gets information about an App Service including URL and publish profile
    /// </summary>
    /// <param name="subscriptionId">Azure subscription ID</param>
    /// <param name="resourceGroupName">Name of the resource group</param>
    /// <param name="appServiceName">Name of the App Service</param>
    /// <returns>App Service information including publish profile</returns>
    public async Task<AppServiceInfoDto> GetAppServiceInfoAsync(string subscriptionId, string resourceGroupName, string appServiceName, string? slotName = null, string? tenantId = null)
    {
        var t = await _localizerFactory.CreateAsync();
        var appServiceInfoDto = await ExecuteWithNetworkRetryAsync(async () =>
        {
            var appServiceOrSlotResource = await GetAppServiceOrSlotResourceAsync(subscriptionId, resourceGroupName, appServiceName, slotName, tenantId);

            if (appServiceOrSlotResource is WebSiteResource webSiteResource)
            {
                var fetched = await FetchAppServiceInfoAsync(webSiteResource, subscriptionId, resourceGroupName, tenantId);
                return fetched;
            }
            else if (appServiceOrSlotResource is WebSiteSlotResource slotResource)
            {
                var fetched = await FetchAppServiceInfoAsync(slotResource, subscriptionId, resourceGroupName, tenantId);
                return fetched;
            }
            else
            {
                throw new InvalidOperationException(t.T(LocalStringKey.Azure_UnexpectedResourceType));
            }
        }, operationName: nameof(GetAppServiceInfoAsync));

        return appServiceInfoDto;
    }

    /// <summary>
    /// Creates a new Azure resource group
    /// </summary>
    /// <param name="subscriptionId">Azure subscription ID where the resource group will be created</param>
    /// <param name="resourceGroupName">Name of the resource group to create</param>
    /// <param name="location">Azure region for the resource group (default: "Central US")</param>
    /// <returns>The created resource group</returns>
    public async Task<ResourceGroupResource> CreateResourceGroupAsync(string subscriptionId, string resourceGroupName, string location = "Central US", string? tenantId = null)
    {
        var resourceGroupResource = await ExecuteWithNetworkRetryAsync(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);

            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));
            var resourceGroupCollection = subscription.GetResourceGroups();

            var resourceGroupOperation = await resourceGroupCollection.CreateOrUpdateAsync(
                WaitUntil.Completed,
                resourceGroupName,
                new ResourceGroupData(location));

            return resourceGroupOperation.Value;
        }, operationName: nameof(CreateResourceGroupAsync));

        return resourceGroupResource;
    }

    /// <summary>
    /// Creates a new Azure Static Web App with configurable location and SKU
    /// </summary>
    /// <param name="subscriptionId">Azure subscription ID</param>
    /// <param name="resourceGroupName">Name of the resource group</param>
    /// <param name="staticWebAppName">Name of the static web app</param>
    /// <param name="location">Azure region for the Static Web App</param>
    /// <param name="skuName">SKU name: "Free" or "Standard"</param>
    /// <returns>Static Web App information including URL and deployment token</returns>
    public async Task<StaticWebAppInfoDto> CreateStaticWebAppAsync(string subscriptionId, string resourceGroupName, string staticWebAppName, string location, string skuName, string? tenantId = null)
    {
        var staticWebAppInfoDto = await ExecuteWithNetworkRetryAsync(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);

            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));
            var resourceGroup = await subscription.GetResourceGroupAsync(resourceGroupName);
            var staticSiteCollection = resourceGroup.Value.GetStaticSites();
            var staticWebAppData = new StaticSiteData(location)
            {
                Sku = new AppServiceSkuDescription()
                {
                    Name = skuName,
                    Tier = skuName
                }
            };

            var staticWebAppOperation = await staticSiteCollection.CreateOrUpdateAsync(
                WaitUntil.Completed,
                staticWebAppName,
                staticWebAppData);
            var staticWebApp = staticWebAppOperation.Value;

            // Get the published information
            var defaultHostname = staticWebApp.Data.DefaultHostname;

            // Get the deployment token using the proper method
            var secretsResponse = await staticWebApp.GetStaticSiteSecretsAsync();
            var secrets = secretsResponse.Value.Properties;
            string? deploymentToken = null;
            if (secrets.TryGetValue("apiKey", out string? apiKey))
                deploymentToken = apiKey;

            return new StaticWebAppInfoDto
            {
                Name = staticWebApp.Data.Name,
                Url = defaultHostname,
                DeploymentToken = deploymentToken,
                Sku = skuName
            };
        }, operationName: nameof(CreateStaticWebAppAsync));

        return staticWebAppInfoDto;
    }

    /// <summary>
    /// Creates a Static Web App with fallback to Standard SKU if Free SKU is rejected due to account limits
    /// </summary>
    /// <param name="subscriptionId">Azure subscription ID</param>
    /// <param name="resourceGroupName">Name of the resource group</param>
    /// <param name="staticWebAppName">Name of the static web app</param>
    /// <param name="location">Azure region for the Static Web App</param>
    /// <returns>Static Web App information including URL and deployment token</returns>
    /// <exception cref="Exception">Thrown if both Free and Standard SKU attempts fail</exception>
    public async Task<StaticWebAppInfoDto> CreateStaticWebAppWithFallbackAsync(string subscriptionId, string resourceGroupName, string staticWebAppName, string location, string? tenantId = null)
    {
        // Create a Static Web App with the specified name in the resource group and location
        // Try Free SKU first, fallback to Standard if limit is reached

        var t = await _localizerFactory.CreateAsync();
        var skuToTry = new[] { "Free", "Standard" };
        Exception? lastException = null;

        foreach (var sku in skuToTry)
        {
            try
            {
                var staticWebAppInfoDto = await CreateStaticWebAppAsync(subscriptionId, resourceGroupName, staticWebAppName, location, sku, tenantId);
                return staticWebAppInfoDto;
            }
            catch (Exception ex) when (
                // Free SKU limit reached for this subscription
                sku == "Free" &&
                ex.Message.Contains("Sku is invalid") &&
                ex.Message.Contains("too many static sites with SKU: Free"))
            {
                lastException = ex;
                continue;
            }
        }

        throw new Exception(t.T(LocalStringKey.Azure_CreateStaticWebAppWithSupportedSkusFailed), lastException);
    }

    /// <summary>
    /// Creates a Linux App Service Plan, trying F1 first and falling back to Basic SKUs
    /// </summary>
    /// <param name="subscriptionId">Azure subscription ID</param>
    /// <param name="resourceGroupName">Name of the resource group</param>
    /// <param name="servicePlanName">Name of the service plan</param>
    /// <param name="location">Azure region for the service plan</param>
    /// <returns>The created App Service Plan resource</returns>
    public async Task<AppServicePlanResource> CreateLinuxAppServicePlanAsync(string subscriptionId, string resourceGroupName, string servicePlanName, string location = "Central US", string? tenantId = null)
    {
        var appServicePlanResource = await ExecuteWithNetworkRetryAsync(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);

            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));
            var resourceGroup = await subscription.GetResourceGroupAsync(resourceGroupName);
            var appServicePlanCollection = resourceGroup.Value.GetAppServicePlans();

            var skuNames = new[] { "F1", "B1", "B2", "B3" };
            var skuTiers = new[] { "Free", "Basic", "Basic", "Basic" };
            Exception? lastEx = null;
            for (int i = 0; i < skuNames.Length; i++)
            {
                try
                {
                    var appServicePlanData = new AppServicePlanData(location)
                    {
                        Sku = new AppServiceSkuDescription()
                        {
                            Name = skuNames[i],
                            Tier = skuTiers[i]
                        },
                        Kind = "linux",
                        IsReserved = true
                    };
                    var appServicePlanOperation = await appServicePlanCollection.CreateOrUpdateAsync(
                        WaitUntil.Completed,
                        servicePlanName,
                        appServicePlanData);
                    return appServicePlanOperation.Value;
                }
                catch (Exception ex) when (!IsTransientNetworkOrTlsIssue(ex))
                {
                    lastEx = ex;
                    if (i == skuNames.Length - 1) throw;
                    continue;
                }
            }
            var t = await _localizerFactory.CreateAsync();
            throw new Exception(string.Format(t.T(LocalStringKey.Azure_CreateLinuxAppServicePlanFailed), lastEx?.Message));
        }, operationName: nameof(CreateLinuxAppServicePlanAsync));

        return appServicePlanResource;
    }

    /// <summary>
    /// Updates the SKU of a Static Web App
    /// </summary>
    /// <param name="subscriptionId">Azure subscription ID</param>
    /// <param name="resourceGroupName">Name of the resource group</param>
    /// <param name="staticWebAppName">Name of the static web app</param>
    /// <param name="targetSku">Target SKU: "Free" or "Standard"</param>
    /// <returns>Task representing the asynchronous operation</returns>
    public async Task UpdateStaticWebAppSkuAsync(string subscriptionId, string resourceGroupName, string staticWebAppName, string targetSku, string? tenantId = null)
    {
        await ExecuteWithNetworkRetryAsync(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);

            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));
            var resourceGroup = await subscription.GetResourceGroupAsync(resourceGroupName);
            var staticWebApp = await resourceGroup.Value.GetStaticSiteAsync(staticWebAppName);

            // Skip if already the desired SKU
            var currentSku = staticWebApp.Value.Data.Sku?.Name ?? string.Empty;
            if (string.Equals(currentSku, targetSku, StringComparison.OrdinalIgnoreCase))
            {
                return; // No update needed
            }

            var targetSkuDescription = targetSku.Equals("Standard", StringComparison.OrdinalIgnoreCase) ? new AppServiceSkuDescription()
            {
                Name = "Standard",
                Tier = "Standard"
            } :
            // Any other target falls back to Free
            new AppServiceSkuDescription()
            {
                Name = "Free",
                Tier = "Free"
            };
            var staticWebAppData = staticWebApp.Value.Data;
            staticWebAppData.Sku = (targetSkuDescription);

            await resourceGroup.Value.GetStaticSites().CreateOrUpdateAsync(
                WaitUntil.Completed,
                staticWebAppName,
                staticWebAppData);
        }, operationName: nameof(UpdateStaticWebAppSkuAsync));
    }

    /// <summary>
    /// Updates the App Service Plan SKU for an Azure App Service (used for migrating between Free, Basic, and Premium tiers)
    /// </summary>
    /// <param name="subscriptionId">Azure subscription ID</param>
    /// <param name="resourceGroupName">Name of the resource group</param>
    /// <param name="servicePlanName">Name of the App Service Plan</param>
    /// <param name="skuBucket">Internal SKU bucket: "Free F1", "Basic B1", "Basic B2", "Basic B3", "P0v3", "P1v3", "P2v3", "P3v3"</param>
    /// <returns>Task representing the asynchronous operation</returns>
    public async Task UpdateAppServicePlanSkuAsync(string subscriptionId, string resourceGroupName, string servicePlanName, string skuBucket, string? tenantId = null)
    {
        // Map internal SKU bucket to Azure SKU names and tiers
        var t = await _localizerFactory.CreateAsync();
        var (name, tier) = skuBucket switch
        {
            "Free F1" => ("F1", "Free"),
            "Basic B1" => ("B1", "Basic"),
            "Basic B2" => ("B2", "Basic"),
            "Basic B3" => ("B3", "Basic"),
            "P0v3" => ("P0v3", "PremiumV3"),
            "P1v3" => ("P1v3", "PremiumV3"),
            "P2v3" => ("P2v3", "PremiumV3"),
            "P3v3" => ("P3v3", "PremiumV3"),
            _ => throw new ArgumentException(string.Format(t.T(LocalStringKey.Azure_UnknownAppServicePlanBucket), skuBucket))
        };

        // Get current plan and skip update if SKU already matches
        await ExecuteWithNetworkRetryAsync(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);

            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));
            var resourceGroup = await subscription.GetResourceGroupAsync(resourceGroupName);
            var appServicePlans = resourceGroup.Value.GetAppServicePlans();

            var existing = await appServicePlans.GetAsync(servicePlanName);
            var currentSku = existing.Value.Data.Sku;
            // Early return if the SKU is the same - avoids unnecessary call to Azure
            if (currentSku != null &&
                string.Equals(currentSku.Name, name, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(currentSku.Tier, tier, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Update ONLY the sku on the existing plan
            var appServicePlanData = existing.Value.Data;
            appServicePlanData.Sku = new AppServiceSkuDescription
            {
                Name = name,
                Tier = tier
            };

            var operation = await appServicePlans.CreateOrUpdateAsync(
                WaitUntil.Completed,
                servicePlanName,
                appServicePlanData);
        }, operationName: nameof(UpdateAppServicePlanSkuAsync));
    }

    /// <summary>
    /// Creates a new Linux Web App with specified configuration
    /// </summary>
    /// <param name="subscriptionId">Azure subscription ID</param>
    /// <param name="resourceGroupName">Name of the resource group</param>
    /// <param name="appServiceName">Name of the App Service</param>
    /// <param name="location">Azure region for the App Service</param>
    /// <param name="appServicePlanId">Resource ID of the App Service Plan</param>
    /// <returns>App Service information including publish profile</returns>
    public async Task<AppServiceInfoDto> CreateLinuxWebAppAsync(string subscriptionId, string resourceGroupName, string appServiceName, string location, string appServicePlanId, string corsAllowedOrigin, string? tenantId = null)
    {
        var appServiceInfoDto = await ExecuteWithNetworkRetryAsync(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);

            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));
            var resourceGroup = await subscription.GetResourceGroupAsync(resourceGroupName);
            var webSiteCollection = resourceGroup.Value.GetWebSites();

            // Create App Service
            var webSiteData = new WebSiteData(location)
            {
                AppServicePlanId = new ResourceIdentifier(appServicePlanId),
                Identity = new Azure.ResourceManager.Models.ManagedServiceIdentity(Azure.ResourceManager.Models.ManagedServiceIdentityType.SystemAssigned),
                SiteConfig = new Azure.ResourceManager.AppService.Models.SiteConfigProperties
                {
                    LinuxFxVersion = "DOTNETCORE|8.0",
                    Cors = new Azure.ResourceManager.AppService.Models.AppServiceCorsSettings
                    {
                        AllowedOrigins = { corsAllowedOrigin },
                        IsCredentialsSupported = true
                    }
                }
            };

            var webSiteOperation = await webSiteCollection.CreateOrUpdateAsync(
                WaitUntil.Completed,
                appServiceName,
                webSiteData);
            var web = webSiteOperation.Value;

            var publishProfile = await web.GetPublishingProfileXmlWithSecretsAsync(new Azure.ResourceManager.AppService.Models.CsmPublishingProfile
            {
                Format = (Azure.ResourceManager.AppService.Models.PublishingProfileFormat?)"WebDeploy"
            });

            using var reader = new StreamReader(publishProfile.Value);
            var profileXml = await reader.ReadToEndAsync();

            return new AppServiceInfoDto
            {
                Name = web.Data.Name,
                Url = $"https://{web.Data.DefaultHostName}",
                PublishProfileXml = profileXml,
            };
        }, operationName: nameof(CreateLinuxWebAppAsync));

        return appServiceInfoDto;
    }

    /// <summary>
    /// Executes an async Azure operation with bounded retries for transient network failures (DNS, TCP, TLS).
    /// Uses exponential backoff and never blocks the caller thread.
    /// </summary>
    private async Task ExecuteWithNetworkRetryAsync(
        Func<Task> action,
        int maxAttempts = 3,
        [System.Runtime.CompilerServices.CallerMemberName] string? operationName = null)
    {
        await ExecuteWithNetworkRetryAsync(async () =>
        {
            await action();
            return true;
        }, maxAttempts, operationName);
    }

    private async Task<T> ExecuteWithNetworkRetryAsync<T>(
        Func<Task<T>> action,
        int maxAttempts = 3,
        [System.Runtime.CompilerServices.CallerMemberName] string? operationName = null)
    {
        int attempt = 0;
        while (true)
        {
            attempt++;
            try
            {
                return await action();
            }
            // TaskCanceledException is a subclass of OperationCanceledException and represents a
            // deadline/cancel the caller explicitly owns — let it surface without retrying.
            catch (TaskCanceledException)
            {
                throw;
            }
            catch (Exception ex) when (IsTransientNetworkOrTlsIssue(ex) && attempt < maxAttempts)
            {
                // Exponential backoff (2-3s, 4-5s, capped at 30s) with small jitter to break align-ups.
                var delaySeconds = Math.Min(30, Math.Pow(2, attempt) + Random.Shared.NextDouble());
                _logger.LogWarning(ex,
                    "Transient network/TLS failure during {Operation} (attempt {Attempt}/{MaxAttempts}); retrying after {Delay:F1}s backoff.",
                    operationName ?? "operation", attempt, maxAttempts, delaySeconds);
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds));
            }
            catch (Exception ex)
            {
                // Log once for genuinely terminal failures with enough context to diagnose (operation, attempt).
                _logger.LogError(ex, "Azure operation {Operation} failed on attempt {Attempt}/{MaxAttempts}.",
                    operationName ?? "operation", attempt, maxAttempts);
                // Mark so enclosing catch blocks skip duplicate LogError for the same failure.
                ex.Data["LoggedByRetry"] = true;
                throw;
            }
        }
    }

    /// <summary>
    /// True when a failure looks like a network blip we should retry (DNS, TCP, TLS handshake) rather than a real Azure error.
    /// </summary>
    private static bool IsTransientNetworkOrTlsIssue(Exception ex)
    {
        for (var current = ex; current != null; current = current.InnerException)
        {
            if (current is SocketException)
            {
                return true;
            }
            if (current is HttpRequestException httpEx)
            {
                // No status code implies transport failure (DNS/connect/SSL) before any HTTP response.
                if (!httpEx.StatusCode.HasValue)
                {
                    return true;
                }
            }
            if (current is IOException ioEx && ioEx.InnerException is SocketException)
            {
                return true;
            }
        }
        return false;
    }

    private async Task<object> GetAppServiceOrSlotResourceAsync(string subscriptionId, string resourceGroupName, string appServiceName, string? slotName = null, string? tenantId = null)
    {
        var t = await _localizerFactory.CreateAsync();

        var armClient = await CreateArmClientWithRefreshAsync(tenantId);

        var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));
        var resourceGroup = (await subscription.GetResourceGroupAsync(resourceGroupName)).Value
            ?? throw new ArgumentException(string.Format(t.T(LocalStringKey.Azure_ResourceGroupNotFoundInSubscription), resourceGroupName, subscriptionId));

        var webSite = (await resourceGroup.GetWebSiteAsync(appServiceName)).Value
            ?? throw new ArgumentException(string.Format(t.T(LocalStringKey.Azure_AppServiceNotFoundInResourceGroup), appServiceName, resourceGroupName));

        if (!string.IsNullOrEmpty(slotName))
        {
            return (await webSite.GetWebSiteSlotAsync(slotName)).Value
                ?? throw new ArgumentException(string.Format(t.T(LocalStringKey.Azure_SlotNotFoundOnAppService), slotName, appServiceName));
        }

        return webSite;
    }

    /// <summary>
    /// Fetches App Service information including publish profile and App Service Plan details
    /// </summary>
    private async Task<AppServiceInfoDto> FetchAppServiceInfoAsync(WebSiteResource webSiteResource, string subscriptionId, string resourceGroupName, string? tenantId = null)
    {
        var defaultHostName = webSiteResource.Data.DefaultHostName;

        var publishProfile = await webSiteResource.GetPublishingProfileXmlWithSecretsAsync(new Azure.ResourceManager.AppService.Models.CsmPublishingProfile { Format = (Azure.ResourceManager.AppService.Models.PublishingProfileFormat?)"WebDeploy" });

        using var reader = new StreamReader(publishProfile.Value);
        var publishProfileXml = await reader.ReadToEndAsync();

        var appServicePlanId = (string)webSiteResource.Data.AppServicePlanId;
        var appServicePlanName = string.Empty;
        var appServicePlanSku = string.Empty;

        if (!string.IsNullOrEmpty(appServicePlanId))
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);

            var planResourceId = new ResourceIdentifier(appServicePlanId);
            var planResource = armClient.GetAppServicePlanResource(planResourceId);
            var planResponse = await planResource.GetAsync();
            appServicePlanName = planResponse.Value.Data.Name;
            appServicePlanSku = planResponse.Value.Data.Sku?.Name ?? string.Empty;
        }

        return new AppServiceInfoDto
        {
            Name = webSiteResource.Data.Name,
            Url = defaultHostName,
            PublishProfileXml = publishProfileXml,
            AppServicePlanId = appServicePlanId ?? string.Empty,
            AppServicePlanName = appServicePlanName,
            AppServicePlanSku = appServicePlanSku,
        };
    }

    /// <summary>
    /// Fetches App Service information including publish profile and App Service Plan details for deployment slots
    /// </summary>
    private async Task<AppServiceInfoDto> FetchAppServiceInfoAsync(WebSiteSlotResource slotResource, string subscriptionId, string resourceGroupName, string? tenantId = null)
    {
        var defaultHostName = slotResource.Data.DefaultHostName;

        var publishProfile = await slotResource.GetPublishingProfileXmlWithSecretsSlotAsync(new Azure.ResourceManager.AppService.Models.CsmPublishingProfile { Format = (Azure.ResourceManager.AppService.Models.PublishingProfileFormat?)"WebDeploy" });

        using var reader = new StreamReader(publishProfile.Value);
        var publishProfileXml = await reader.ReadToEndAsync();

        var appServicePlanId = (string)slotResource.Data.AppServicePlanId;
        var appServicePlanName = string.Empty;
        var appServicePlanSku = string.Empty;

        if (!string.IsNullOrEmpty(appServicePlanId))
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);

            var planResourceId = new ResourceIdentifier(appServicePlanId);
            var planResource = armClient.GetAppServicePlanResource(planResourceId);
            var planResponse = await planResource.GetAsync();
            appServicePlanName = planResponse.Value.Data.Name;
            appServicePlanSku = planResponse.Value.Data.Sku?.Name ?? string.Empty;
        }

        return new AppServiceInfoDto
        {
            Name = slotResource.Data.Name,
            Url = defaultHostName,
            PublishProfileXml = publishProfileXml,
            AppServicePlanId = appServicePlanId ?? string.Empty,
            AppServicePlanName = appServicePlanName,
            AppServicePlanSku = appServicePlanSku,
        };
    }

    /// <summary>
    /// Deletes an Azure resource group and all resources within it
    /// </summary>
    /// <param name="subscriptionId">Azure subscription ID</param>
    /// <param name="resourceGroupName">Name of the resource group to delete</param>
    /// <returns>True if the resource group was deleted, false if it didn't exist</returns>
    public async Task<bool> DeleteResourceGroupAsync(string subscriptionId, string resourceGroupName, string? tenantId = null)
    {
        var deleted = await ExecuteWithNetworkRetryAsync(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);

            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));

            try
            {
                var resourceGroup = await subscription.GetResourceGroupAsync(resourceGroupName);
                await resourceGroup.Value.DeleteAsync(WaitUntil.Completed);
                return true;
            }
            catch (RequestFailedException ex) when (ex.Status == 404)
            {
                // Resource group doesn't exist - this is fine for deletion operations
                return false;
            }
        }, operationName: nameof(DeleteResourceGroupAsync));

        return deleted;
    }

    /// <summary>
    /// Deletes a Static Web App
    /// </summary>
    /// <param name="subscriptionId">Azure subscription ID</param>
    /// <param name="resourceGroupName">Name of the resource group</param>
    /// <param name="staticWebAppName">Name of the Static Web App to delete</param>
    /// <returns>True if the Static Web App was deleted, false if it didn't exist</returns>
    public async Task<bool> DeleteStaticWebAppAsync(string subscriptionId, string resourceGroupName, string staticWebAppName, string? tenantId = null)
    {
        var deleted = await ExecuteWithNetworkRetryAsync(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);

            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));
            var resourceGroup = await subscription.GetResourceGroupAsync(resourceGroupName);

            try
            {
                var staticWebApp = await resourceGroup.Value.GetStaticSiteAsync(staticWebAppName);
                await staticWebApp.Value.DeleteAsync(WaitUntil.Completed);
                return true;
            }
            catch (RequestFailedException ex) when (ex.Status == 404)
            {
                return false;
            }
        }, operationName: nameof(DeleteStaticWebAppAsync));

        return deleted;
    }

    /// <summary>
    /// Deletes a Linux App Service Plan
    /// </summary>
    /// <param name="subscriptionId">Azure subscription ID</param>
    /// <param name="resourceGroupName">Name of the resource group</param>
    /// <param name="servicePlanName">Name of the App Service Plan to delete</param>
    /// <returns>True if the App Service Plan was deleted, false if it didn't exist</returns>
    public async Task<bool> DeleteLinuxAppServicePlanAsync(string subscriptionId, string resourceGroupName, string servicePlanName, string? tenantId = null)
    {
        var deleted = await ExecuteWithNetworkRetryAsync(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);

            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));

            try
            {
                var resourceGroup = await subscription.GetResourceGroupAsync(resourceGroupName);
                var appServicePlan = await resourceGroup.Value.GetAppServicePlanAsync(servicePlanName);
                await appServicePlan.Value.DeleteAsync(WaitUntil.Completed);
                return true;
            }
            catch (RequestFailedException ex) when (ex.Status == 404)
            {
                return false;
            }
        }, operationName: nameof(DeleteLinuxAppServicePlanAsync));

        return deleted;
    }

    /// <summary>
    /// Deletes a Linux Web App
    /// </summary>
    /// <param name="subscriptionId">Azure subscription ID</param>
    /// <param name="resourceGroupName">Name of the resource group</param>
    /// <param name="appServiceName">Name of the App Service to delete</param>
    /// <returns>True if the App Service was deleted, false if it didn't exist</returns>
    public async Task<bool> DeleteLinuxWebAppAsync(string subscriptionId, string resourceGroupName, string appServiceName, string? tenantId = null)
    {
        var deleted = await ExecuteWithNetworkRetryAsync(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);

            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));

            try
            {
                var resourceGroup = await subscription.GetResourceGroupAsync(resourceGroupName);
                var webSite = await resourceGroup.Value.GetWebSiteAsync(appServiceName);
                await webSite.Value.DeleteAsync(WaitUntil.Completed);
                return true;
            }
            catch (RequestFailedException ex) when (ex.Status == 404)
            {
                return false;
            }
        }, operationName: nameof(DeleteLinuxWebAppAsync));

        return deleted;
    }

    /// <summary>
    /// Deletes a deployment slot on an App Service
    /// </summary>
    /// <param name="subscriptionId">Azure subscription ID</param>
    /// <param name="resourceGroupName">Name of the resource group</param>
    /// <param name="appServiceName">Name of the App Service</param>
    /// <param name="slotName">Name of the deployment slot to delete</param>
    /// <returns>True if the slot was deleted, false if it didn't exist</returns>
    public async Task<bool> DeleteDeploymentSlotAsync(string subscriptionId, string resourceGroupName, string appServiceName, string slotName, string? tenantId = null)
    {
        var deleted = await ExecuteWithNetworkRetryAsync(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);

            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));

            try
            {
                var resourceGroup = await subscription.GetResourceGroupAsync(resourceGroupName);
                var webSite = await resourceGroup.Value.GetWebSiteAsync(appServiceName);
                var slot = await webSite.Value.GetWebSiteSlotAsync(slotName);
                await slot.Value.DeleteAsync(WaitUntil.Completed);
                return true;
            }
            catch (RequestFailedException ex) when (ex.Status == 404)
            {
                return false;
            }
        }, operationName: nameof(DeleteDeploymentSlotAsync));

        return deleted;
    }

    private async Task<ArmClient> CreateArmClientWithRefreshAsync(string? tenantId, string? accessToken = null)
    {
        var resolvedTenantId = string.IsNullOrWhiteSpace(tenantId) ? "organizations" : tenantId;

        if (string.IsNullOrWhiteSpace(accessToken))
        {
            var (token, errorMessage) = await GenerateAccessTokenForTenant((Guid)_localUserContextService.UserId!, resolvedTenantId);
            accessToken = token;
            if (!string.IsNullOrWhiteSpace(errorMessage) || string.IsNullOrWhiteSpace(accessToken))
            {
                var t = await _localizerFactory.CreateAsync();
                throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Azure_MintAccessTokenFailed), errorMessage));
            }
        }

        // Use custom credential that just returns the raw token without JWT validation
        var tokenCredential = new TokenCredentialFromRawToken(accessToken);
        var armClient = new ArmClient(tokenCredential, null, _armClientOptions);

        return armClient;
    }

    /// <summary>
    /// Custom TokenCredential that wraps a raw access token without JWT validation
    /// </summary>
    private class TokenCredentialFromRawToken : Azure.Core.TokenCredential
    {
        private readonly string _accessToken;

        public TokenCredentialFromRawToken(string accessToken)
        {
            _accessToken = accessToken;
        }

        public override Azure.Core.AccessToken GetToken(Azure.Core.TokenRequestContext requestContext, System.Threading.CancellationToken cancellationToken)
        {
            // Return the raw token without any validation
            // Azure APIs will validate the token when it's actually used
            return new Azure.Core.AccessToken(_accessToken, DateTimeOffset.UtcNow.AddHours(1)); // Assume 1 hour validity
        }

        public override ValueTask<Azure.Core.AccessToken> GetTokenAsync(Azure.Core.TokenRequestContext requestContext, System.Threading.CancellationToken cancellationToken)
        {
            // Return the raw token without any validation
            return new ValueTask<Azure.Core.AccessToken>(new Azure.Core.AccessToken(_accessToken, DateTimeOffset.UtcNow.AddHours(1)));
        }
    }
}
