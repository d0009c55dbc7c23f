/*
 * Connects the signed-in local user to Azure through an OAuth authorization-code login with PKCE,
 * and to Supabase through a stored personal access token; it also handles new-user sign-up through
 * the cloud layer. For Azure, one of the two URL builders creates a verifier, challenge and random
 * state, stores the verifier and an optional tenant in OAuthStateStore under that state, and
 * returns a login URL. The callback method then looks up that entry, exchanges the code, records
 * the Microsoft id in the cloud, and lists each tenant with its subscriptions.
 * EnsureAzureAccessAsync rebuilds the same tenant and subscription view from tokens the accessor
 * can already mint, without a new login. The Supabase methods read the token from
 * SecureLocalStorage, keyed by the user id string.
 */
using System.Security.Cryptography;
using System.Text;
using App.Local.Accessors;
using Contracts.Domain.Logic.ApplicationResources;
using Contracts.Dto;
using Microsoft.Extensions.Logging;
using System.IdentityModel.Tokens.Jwt;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using App.Local.Engines;
using Azure.Core;
using App.Local.Utilities;
using System.Web;
using App.Local.Utilities.I18n;

namespace App.Local.Managers;

/// <summary>
/// Every dependency is injected through the constructor and never reassigned. The class keeps no
/// per-request state of its own; OAuth state between calls lives in the static OAuthStateStore.
/// </summary>
public class LocalUserManager : IManagerService
{
    private readonly AzureSdkAccessor _azureSdkAccessor;
    private readonly LocalAppConfiguration _config;
    private readonly CloudServiceAccessor _cloudServiceAccessor;
    private readonly Utilities.LocalUserContextService _userContextService;
    private readonly Microsoft.Extensions.Logging.ILogger<LocalUserManager> _logger;
    private readonly SupabaseEngine _supabaseEngine;
    private readonly LocalSupabaseApiAccessor _localSupabaseApiAccessor;
    private readonly LocalizerFactory _localizerFactory;

    public LocalUserManager(AzureSdkAccessor azureSdkAccessor, LocalAppConfiguration config, CloudServiceAccessor cloudServiceAccessor, Utilities.LocalUserContextService userContextService, Microsoft.Extensions.Logging.ILogger<LocalUserManager> logger, SupabaseEngine supabaseEngine, LocalSupabaseApiAccessor localSupabaseApiAccessor, LocalizerFactory localizerFactory)
    {
        _azureSdkAccessor = azureSdkAccessor;
        _config = config;
        _cloudServiceAccessor = cloudServiceAccessor;
        _userContextService = userContextService;
        _logger = logger;
        _supabaseEngine = supabaseEngine;
        _localSupabaseApiAccessor = localSupabaseApiAccessor;
        _localizerFactory = localizerFactory;
    }

    /// <summary>
    /// Builds a PKCE pair for code_challenge_method S256. 32 random bytes give 44 Base64 characters
    /// with one '=' pad, so the verifier is 43 base64url characters once '=' is trimmed and '+' and
    /// '/' are swapped for '-' and '_'. The challenge is the SHA-256 of the verifier's ASCII bytes,
    /// encoded the same way, which is also 43 characters. Only the challenge goes into the URL; the
    /// verifier stays in the state store until the code is exchanged.
    /// </summary>
    private (string codeVerifier, string codeChallenge) GeneratePkcePair()
    {
        using var rng = RandomNumberGenerator.Create();
        var bytes = new byte[32];
        rng.GetBytes(bytes);
        var verifier = Convert.ToBase64String(bytes).TrimEnd('=').Replace("+", "-").Replace("/", "_");
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(Encoding.ASCII.GetBytes(verifier));
        var challenge = Convert.ToBase64String(hash).TrimEnd('=').Replace("+", "-").Replace("/", "_");
        return (verifier, challenge);
    }

    private static string GenerateState()
    {
        // Format "N" gives 32 hex digits with no hyphens, so the value needs no escaping. It is
        // the key the callback uses to find the stored verifier.
        return Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Gives the value for the ui_locales parameter. Any preference outside the three listed
    /// returns null, and the caller then leaves the parameter out.
    /// </summary>
    private static string? GetAzureUiLocales(Contracts.Domain.Enums.LanguagePreference languagePreference)
    {
        return languagePreference switch
        {
            Contracts.Domain.Enums.LanguagePreference.zh_CN => "zh-CN",
            Contracts.Domain.Enums.LanguagePreference.en_EN => "en",
            Contracts.Domain.Enums.LanguagePreference.es_ES => "es",
            _ => null
        };
    }

    /// <summary>
    /// Gives the value for the mkt parameter. It differs from the ui_locales mapping for English
    /// and Spanish: en_EN gives "en-US" here but "en" there.
    /// </summary>
    private static string? GetAzureMarket(Contracts.Domain.Enums.LanguagePreference languagePreference)
    {
        return languagePreference switch
        {
            Contracts.Domain.Enums.LanguagePreference.zh_CN => "zh-CN",
            Contracts.Domain.Enums.LanguagePreference.en_EN => "en-US",
            Contracts.Domain.Enums.LanguagePreference.es_ES => "es-ES",
            _ => null
        };
    }

    /// <summary>
    /// Carries the "common" authority and no tenant. The callback later exchanges the code without
    /// a tenant hint.
    /// </summary>
    [RequireAuthenticated]
    public Task<GetAzureAuthUrlResponseDto> GetAzureAuthUrlAsync()
    {
        var (codeVerifier, codeChallenge) = GeneratePkcePair();
        var state = GenerateState();
        // The state entry must be stored before the URL is handed out. Otherwise the callback's
        // TryConsume finds nothing and reports the state as invalid or expired.
        Utilities.OAuthStateStore.Set(state, codeVerifier, null);

        var clientId = _config.AzureOAuthClientId;
        var redirectUri = _config.AzureOAuthRedirectUri;
        // The .default scope requests the permissions already configured for the management API.
        // offline_access asks for a refresh token, which the accessor's later token-minting calls
        // appear to depend on.
        const string scope = "https://management.azure.com/.default offline_access";

        // ParseQueryString on an empty string gives a collection whose ToString URL-encodes each
        // key and value. That is why it can be spliced straight into the authorize URL below.
        var query = System.Web.HttpUtility.ParseQueryString(string.Empty);
        query["client_id"] = clientId;
        query["response_type"] = "code";
        query["redirect_uri"] = redirectUri;
        query["response_mode"] = "query";
        query["scope"] = scope;
        // prompt=login makes the user enter credentials even if a browser session already exists.
        query["prompt"] = "login";
        query["code_challenge"] = codeChallenge;
        query["code_challenge_method"] = "S256";
        query["state"] = state;

        // Use Entra (AAD) UI locales and market when supported
        var azureUiLocales = GetAzureUiLocales(_userContextService.LanguagePreference.GetValueOrDefault());
        if (!string.IsNullOrWhiteSpace(azureUiLocales))
        {
            query["ui_locales"] = azureUiLocales;
        }
        var azureMarket = GetAzureMarket(_userContextService.LanguagePreference.GetValueOrDefault());
        if (!string.IsNullOrWhiteSpace(azureMarket))
        {
            query["mkt"] = azureMarket;
        }

        var authUrl = $"https://login.microsoftonline.com/common/oauth2/v2.0/authorize?{query}";
        return Task.FromResult(new GetAzureAuthUrlResponseDto { Url = authUrl });
    }

    /// <summary>
    /// Same as GetAzureAuthUrlAsync except for two things. The tenant is stored with the state, and
    /// it replaces "common" in the authority path. Both builders must keep the same query
    /// parameters so the callback handles their codes alike.
    /// </summary>
    [RequireAuthenticated]
    public Task<GetAzureAuthUrlResponseDto> GetAzureAuthUrlForTenantAsync(GetAzureAuthUrlForTenantRequestDto request)
    {
        // A null request or a missing TenantId gives a null tenant. That falls back to the
        // "common" authority below and stores null in the state entry.
        var tenant = request?.TenantId;
        var (codeVerifier, codeChallenge) = GeneratePkcePair();
        var state = GenerateState();
        Utilities.OAuthStateStore.Set(state, codeVerifier, tenant);

        var clientId = _config.AzureOAuthClientId;
        var redirectUri = _config.AzureOAuthRedirectUri;
        const string scope = "https://management.azure.com/.default offline_access";

        var query = System.Web.HttpUtility.ParseQueryString(string.Empty);
        query["client_id"] = clientId;
        query["response_type"] = "code";
        query["redirect_uri"] = redirectUri;
        query["response_mode"] = "query";
        query["scope"] = scope;
        query["prompt"] = "login";
        query["code_challenge"] = codeChallenge;
        query["code_challenge_method"] = "S256";
        query["state"] = state;

        // Use Entra (AAD) UI locales and market when supported
        var azureUiLocales = GetAzureUiLocales(_userContextService.LanguagePreference.GetValueOrDefault());
        if (!string.IsNullOrWhiteSpace(azureUiLocales))
        {
            query["ui_locales"] = azureUiLocales;
        }
        var azureMarket = GetAzureMarket(_userContextService.LanguagePreference.GetValueOrDefault());
        if (!string.IsNullOrWhiteSpace(azureMarket))
        {
            query["mkt"] = azureMarket;
        }

        // For example, tenant "contoso.onmicrosoft.com" gives
        // /contoso.onmicrosoft.com/oauth2/v2.0/authorize, while a blank tenant gives
        // /common/oauth2/v2.0/authorize.
        var authority = string.IsNullOrWhiteSpace(tenant) ? "common" : tenant;
        var authUrl = $"https://login.microsoftonline.com/{authority}/oauth2/v2.0/authorize?{query}";
        return Task.FromResult(new GetAzureAuthUrlResponseDto { Url = authUrl });
    }

    /// <summary>
    /// Completes the login started by either URL builder. It validates the callback, exchanges the
    /// code, stores the Microsoft id, then builds per-tenant subscription lists. Every early exit
    /// returns the failure response set up first, so Success becomes true only at the end of the
    /// try block.
    /// </summary>
    [RequireAuthenticated]
    public async Task<AuthenticateAzureResponseDto> ExchangeAzureOAuthCallbackAsync(AzureOAuthCallbackRequestDto request)
    {
        var localizer = await _localizerFactory.CreateAsync();
        
        var responseDto = new AuthenticateAzureResponseDto
        {
            Success = false,
            Message = localizer.T(LocalStringKey.User_AzureOAuthTokenExchangeNotCompleted),
            Subscriptions = new List<SubscriptionDto>()
        };

        try
        {
            // new Uri throws on a null or relative callback URL. The outer catch turns that into
            // the formatted exception message.
            var uri = new Uri(request.CallbackUrl);
            var queryParams = HttpUtility.ParseQueryString(uri.Query);
            var code = queryParams["code"];
            var state = queryParams["state"];

            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(state))
            {
                responseDto.Message = localizer.T(LocalStringKey.User_AzureCallbackMissingCodeOrState);
                return responseDto;
            }

            // The state from the callback must match an entry stored by a URL builder. The stored
            // verifier and tenant come back from that entry, so an unknown state stops here before
            // any token request is made.
            if (!Utilities.OAuthStateStore.TryConsume(state, out var codeVerifier, out var stateTenantId))
            {
                responseDto.Message = localizer.T(LocalStringKey.User_AuthorizationStateInvalidOrExpired);
                return responseDto;
            }

            // The full callback URL is passed on rather than just the code. The stored tenant,
            // which may be null, selects the authority for the exchange.
            var (success, message, idToken, accessToken) = await _azureSdkAccessor.ExchangeOAuthCodeForTokenAsync(request.CallbackUrl, codeVerifier, stateTenantId);

            if (!success)
            {
                responseDto.Message = message;
                return responseDto;
            }

            // Persist Microsoft identity info via cloud layer
            var userId = _userContextService.UserId.ToString();
            var microsoftId = string.Empty;
            if (!string.IsNullOrWhiteSpace(idToken))
            {
                var handler = new JwtSecurityTokenHandler();
                if (handler.CanReadToken(idToken))
                {
                    var token = handler.ReadJwtToken(idToken);
                    // Prefers the oid claim, then sub, then an empty string. An id token that is
                    // missing or unreadable still leads to an update request, with an empty
                    // MicrosoftId.
                    microsoftId = token.Claims.FirstOrDefault(c => c.Type == "oid")?.Value
                                   ?? token.Claims.FirstOrDefault(c => c.Type == "sub")?.Value
                                   ?? string.Empty;
                }
            }

            var updateRequest = new UpdateMicrosoftAccountInfoRequestDto
            {
                UserId = userId,
                MicrosoftId = microsoftId
            };
            await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "UserManager",
                "UpdateMicrosoftAccountInfoAsync",
                updateRequest,
                false,
                false,
                false);

            // let's update all the tenants and subscriptions
            var tenants = await _azureSdkAccessor.GetTenantsAsync(accessToken);

            var tenantSubscriptions = new List<TenantSubscriptionsDto>();
            foreach (var tenant in tenants)
            {
                var entry = new TenantSubscriptionsDto
                {
                    Tenant = tenant,
                    Subscriptions = new List<SubscriptionDto>()
                };
                // Failures are caught per tenant and recorded on that tenant's entry, so one bad
                // tenant does not stop the loop. Every tenant returned still appears in the
                // result, with or without subscriptions.
                try
                {
                    // UserId!.Value throws InvalidOperationException when there is no user. The
                    // catch just below records that on the entry.
                    var (tenantAccessToken, tenantTokenError) = await _azureSdkAccessor.GenerateAccessTokenForTenant(_userContextService.UserId!.Value, tenant.TenantId);
                    if (!string.IsNullOrWhiteSpace(tenantTokenError) || string.IsNullOrWhiteSpace(tenantAccessToken))
                    {
                        // When the token is blank but no error text came back, the localized
                        // fallback is used instead.
                        entry.ErrorMessage = tenantTokenError ?? localizer.T(LocalStringKey.User_FailedToGenerateAccessTokenForTenant);
                    }
                    else
                    {
                        try
                        {
                            entry.Subscriptions = await _azureSdkAccessor.GetSubscriptionsAsync(tenant.TenantId, tenantAccessToken);
                        }
                        catch (Exception subEx)
                        {
                            entry.ErrorMessage = subEx.Message;
                        }
                    }
                }
                catch (Exception tenantEx)
                {
                    entry.ErrorMessage = tenantEx.Message;
                }

                tenantSubscriptions.Add(entry);
            }

            responseDto.TenantSubscriptions = tenantSubscriptions;
            // Flattens all tenants' subscriptions into one list. For example, tenants holding 2
            // and 0 subscriptions give 2 entries. Success is set even if every tenant entry
            // carries an error.
            responseDto.Subscriptions = [.. tenantSubscriptions.SelectMany(x => x.Subscriptions)];
            responseDto.Success = true;
            responseDto.Message = localizer.T(LocalStringKey.User_AzureAccountConnected);
        }
        catch (Exception ex)
        {
            // The localized text is a format string, and the exception message fills its
            // placeholder.
            responseDto.Message = string.Format(localizer.T(LocalStringKey.User_ExceptionDuringAzureOAuthExchange), ex.Message);
        }

        return responseDto;
    }

    /// <summary>
    /// Restores Azure access from tokens the accessor already holds, with no browser login. With no
    /// TenantId it covers every tenant visible to an organizations token. With a TenantId it covers
    /// only that tenant.
    /// </summary>
    [RequireAuthenticated]
    public async Task<AuthenticateAzureResponseDto> EnsureAzureAccessAsync(EnsureAzureAccessRequestDto request)
    {
        var localizer = await _localizerFactory.CreateAsync();
        var response = new AuthenticateAzureResponseDto
        {
            Success = false,
            Message = localizer.T(LocalStringKey.User_AzureAccessNotEnsured),
            Subscriptions = new List<SubscriptionDto>()
        };

        try
        {
            // A null UserId is folded into Guid.Empty, so the one check covers both a missing user
            // and an empty id.
            var userId = _userContextService.UserId ?? Guid.Empty;
            if (userId == Guid.Empty)
            {
                response.Message = localizer.T(LocalStringKey.User_MissingUserContext);
                return response;
            }

            var tenantId = request?.TenantId;
            if (string.IsNullOrWhiteSpace(tenantId))
            {
                // If the accessor cannot mint this token, the user has to go through the OAuth
                // flow again, which the fallback message reports.
                var (accessToken, accessError) = await _azureSdkAccessor.GenerateOrganizationsAccessToken(userId);
                if (!string.IsNullOrWhiteSpace(accessError) || string.IsNullOrWhiteSpace(accessToken))
                {
                    response.Message = accessError ?? localizer.T(LocalStringKey.User_NoAzureRefreshTokenReauthRequired);
                    return response;
                }

                var tenants = await _azureSdkAccessor.GetTenantsAsync(accessToken);

                var tenantSubscriptions = new List<TenantSubscriptionsDto>();
                // Same per-tenant loop as in the callback: errors are recorded on each entry and
                // the loop keeps going. The difference is that the user id here has already been
                // checked as non-empty.
                foreach (var tenant in tenants)
                {
                    var entry = new TenantSubscriptionsDto
                    {
                        Tenant = tenant,
                        Subscriptions = new List<SubscriptionDto>()
                    };
                    try
                    {
                        var (tenantAccessToken, tenantTokenError) = await _azureSdkAccessor.GenerateAccessTokenForTenant(userId, tenant.TenantId);
                        if (!string.IsNullOrWhiteSpace(tenantTokenError) || string.IsNullOrWhiteSpace(tenantAccessToken))
                        {
                            entry.ErrorMessage = tenantTokenError ?? localizer.T(LocalStringKey.User_FailedToMintTenantToken);
                        }
                        else
                        {
                            try
                            {
                                entry.Subscriptions = await _azureSdkAccessor.GetSubscriptionsAsync(tenant.TenantId, tenantAccessToken);
                            }
                            catch (Exception subEx)
                            {
                                entry.ErrorMessage = subEx.Message;
                            }
                        }
                    }
                    catch (Exception tenantEx)
                    {
                        entry.ErrorMessage = tenantEx.Message;
                    }

                    tenantSubscriptions.Add(entry);
                }

                response.TenantSubscriptions = tenantSubscriptions;
                response.Subscriptions = [.. tenantSubscriptions.SelectMany(x => x.Subscriptions)];
                response.Success = true;
                response.Message = localizer.T(LocalStringKey.User_AzureAccessEnsuredFromExistingTokens);
                return response;
            }

            // The ! is sound here because the blank case returned inside the branch above.
            var (accessTokenForTenant, errForTenant) = await _azureSdkAccessor.GenerateAccessTokenForTenant(userId, tenantId!);
            if (!string.IsNullOrWhiteSpace(errForTenant) || string.IsNullOrWhiteSpace(accessTokenForTenant))
            {
                response.Message = errForTenant ?? localizer.T(LocalStringKey.User_NoAzureRefreshTokenForTenantReauthRequired);
                return response;
            }

            // enrich with tenant info and subs
            try
            {
                var subs = await _azureSdkAccessor.GetSubscriptionsAsync(tenantId, accessTokenForTenant);
                response.TenantSubscriptions = new List<TenantSubscriptionsDto>
                {
                    new TenantSubscriptionsDto
                    {
                        // Only the id is filled in for this tenant. The branch above instead
                        // carries the full tenant objects from GetTenantsAsync.
                        Tenant = new AzureTenantDto { TenantId = tenantId },
                        Subscriptions = subs
                    }
                };
                response.Subscriptions = subs;
            }
            catch
            {
            }

            response.Success = true;
            response.Message = localizer.T(LocalStringKey.User_AzureTenantAccessEnsuredFromExistingTokens);
        }
        catch (Exception ex)
        {
            // Unlike the callback method, this returns the raw exception message with no localized
            // wrapper.
            response.Message = ex.Message;
        }

        return response;
    }

    /// <summary>
    /// Stores the token as the Pat of a SupabasePatDto, keyed by the user id string, or by an empty
    /// string when there is no user. The two Supabase methods below read it back with that same
    /// key. Any storage exception becomes a failed result with the message formatted in.
    /// </summary>
    [RequireAuthenticated]
    public async Task<OperationResultDto> SaveSupabaseTokenConfig(SaveSupabaseTokenConfigRequestDto dto)
    {
        var localizer = await _localizerFactory.CreateAsync();
        try
        {
            SecureLocalStorage.SaveToken(_userContextService.UserId?.ToString() ?? "", new SupabasePatDto { Pat =  dto.Token });
            return new OperationResultDto { Success = true, Message = localizer.T(LocalStringKey.User_SupabaseTokenSavedSuccessfully) };
        }
        catch (Exception ex)
        {
            return new OperationResultDto { Success = false, Message = string.Format(localizer.T(LocalStringKey.User_FailedToSaveSupabaseToken), ex.Message) };
        }
    }

    /// <summary>
    /// Reads the stored token, then lists organizations with it. A missing or blank token returns a
    /// failure without calling the API.
    /// </summary>
    [RequireAuthenticated]
    public async Task<ListSupabaseOrganizationsResponseDto> ListSupabaseOrganizationsAsync(ListSupabaseOrganizationsRequestDto dto)
    {
        var localizer = await _localizerFactory.CreateAsync();
        var response = new ListSupabaseOrganizationsResponseDto();
        var userId = _userContextService.UserId?.ToString() ?? "";
        _logger.LogInformation("ListSupabaseOrganizationsAsync called for user {UserId}", userId);
        try
        {
            var tokenDto = SecureLocalStorage.GetSupabaseToken(userId);
            // Logs only whether a usable token exists, never the token value.
            _logger.LogDebug("Supabase token set {TokenFound} for user {UserId}", tokenDto != null && !string.IsNullOrWhiteSpace(tokenDto.Pat), userId);
            if (tokenDto == null || string.IsNullOrWhiteSpace(tokenDto.Pat))
            {
                response.Success = false;
                response.ErrorMessage = localizer.T(LocalStringKey.User_SupabaseTokenNotFoundForUser);
                _logger.LogWarning("Supabase token not found for user {UserId}", userId);
                return response;
            }

            var orgs = await _localSupabaseApiAccessor.ListOrganizationsAsync(tokenDto.Pat);
            // Null ids or names from the API become empty strings, so callers never see nulls in
            // the list.
            response.Organizations = orgs.Select(o => new SupabaseOrganizationDto { Id = o.Id ?? string.Empty, Name = o.Name ?? string.Empty }).ToList();
            response.Success = true;
            _logger.LogInformation("Supabase orgs retrieved for user {UserId}, count: {Count}", userId, response.Organizations.Count);
        }
        catch (Exception ex)
        {
            response.Success = false;
            response.ErrorMessage = ex.Message;
            _logger.LogError(ex, "Error in ListSupabaseOrganizationsAsync for user {UserId}", userId);
        }

        return response;
    }

    /// <summary>
    /// Needs the same stored token as the listing method and fails the same way when it is absent.
    /// The new organization's id and name are returned, with null values turned into empty strings.
    /// </summary>
    [RequireAuthenticated]
    public async Task<CreateSupabaseOrganizationResponseDto> CreateSupabaseOrganizationAsync(CreateSupabaseOrganizationRequestDto dto)
    {
        var localizer = await _localizerFactory.CreateAsync();
        var response = new CreateSupabaseOrganizationResponseDto();
        try
        {
            var tokenDto = SecureLocalStorage.GetSupabaseToken(_userContextService.UserId?.ToString() ?? "");
            if (tokenDto == null || string.IsNullOrWhiteSpace(tokenDto.Pat))
            {
                response.Success = false;
                response.ErrorMessage = localizer.T(LocalStringKey.User_SupabaseTokenNotFoundForUser);
                return response;
            }

            var created = await _localSupabaseApiAccessor.CreateOrganizationAsync(dto.Name, tokenDto.Pat);
            response.Success = true;
            response.Id = created.Id ?? string.Empty;
            response.Name = created.Name ?? string.Empty;
        }
        catch (Exception ex)
        {
            response.Success = false;
            response.ErrorMessage = ex.Message;
        }

        return response;
    }

    /// <summary>
    /// Unlike the other public methods, this one carries no RequireAuthenticated attribute. The
    /// cloud creates the user and returns its id along with a Gitea password, which is saved
    /// locally under that id. If the save throws after the cloud call succeeded, the result reports
    /// failure even though the cloud user already exists.
    /// </summary>
    public async Task<OperationResultDto> NewUserSignUp(NewUserSignUpRequestDto request)
    {
        var localizer = await _localizerFactory.CreateAsync();
        try {
            CreateUserResponseDto userDto = await _cloudServiceAccessor.InvokeCloudMethodAsync<CreateUserResponseDto>(
            "UserManager","CreateUserAsync",request, false, false, false);
            
            // Save Gitea password securely 
            SecureLocalStorage.SaveGiteaPassword(userDto.User.Id.ToString(), userDto.GiteaPassword);
            return new OperationResultDto { Success = true, Message = localizer.T(LocalStringKey.User_CreatedSuccessfully) };
        }
        catch (Exception ex)
        {
            return new OperationResultDto { Success = false, Message = string.Format(localizer.T(LocalStringKey.User_ErrorCreatingUser), ex.Message) };
        }
    }
}
