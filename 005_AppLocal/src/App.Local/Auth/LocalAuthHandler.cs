/*
 * Turns a request's bearer token into a request identity and per-user context for the local
 * environment, with no access checks. ParseToken strips the "Bearer " text and stores the raw
 * token. It then decodes the claims into the request's ClaimsPrincipal and calls SetUserContext.
 * SetUserContext decodes the token a second time to fill the user context service with id, email,
 * roles and language preference. A token that cannot be decoded is still stored, while the
 * principal and the user context are left untouched.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Tokens;
using App.ServiceInvoker.Interfaces;
using System.Reflection;
using App.ServiceInvoker.Reflection;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using App.Local.Utilities;
using System.Text.Json;
using Contracts.Domain.Enums;
using Microsoft.Extensions.Primitives;

namespace App.Local.Auth
{
    public class LocalAuthHandler : IAuthHandler
    {
        /// <summary>
        /// Holds the most recent non-blank token that ParseToken found; each later call overwrites
        /// it.
        /// </summary>
        private readonly TokenStoreService _tokenStoreService;
        /// <summary>
        /// Filled field by field by SetUserContext. Fields whose claims are missing or unreadable
        /// keep their earlier values, except UserEmail, which is overwritten even with null.
        /// </summary>
        private readonly LocalUserContextService _userContextService;

        public LocalAuthHandler(TokenStoreService tokenStoreService, LocalUserContextService userContextService)
        {
            _tokenStoreService = tokenStoreService;
            _userContextService = userContextService;
        }

        public void ValidateAccess(MethodMetadata methodMetadata)
        {
            // No-op for local environment
        }

        public void ParseToken(HttpRequest request)
        {
            if (request.Headers.TryGetValue("Authorization", out var authHeader))
            {
                // Removes every case-sensitive occurrence of "Bearer ", so "Bearer abc" becomes
                // "abc", and a header without the prefix is used as it stands.
                var token = authHeader.ToString().Replace("Bearer ", string.Empty);
                if (!string.IsNullOrWhiteSpace(token))
                {
                    // Stored before any decoding, so the store holds the token even when it turns
                    // out not to be a readable JWT.
                    _tokenStoreService.Token = token;

                    // Set the ClaimsPrincipal for the request
                    try
                    {
                        var handler = new JwtSecurityTokenHandler();
                        // ReadJwtToken only decodes the token; signature, issuer and lifetime are
                        // not checked here.
                        var jwtToken = handler.ReadJwtToken(token);
                        // Giving the identity an authentication type ("jwt") makes IsAuthenticated
                        // true for the resulting principal.
                        var identity = new ClaimsIdentity(jwtToken.Claims, "jwt");
                        request.HttpContext.User = new ClaimsPrincipal(identity);
                    }
                    catch
                    {
                        // If token parsing fails, leave user unauthenticated
                    }

                    // Runs whether or not the principal was set above, since it decodes the token
                    // on its own and has its own failure handling.
                    SetUserContext(token);

                }
            }
        }

        private void SetUserContext(string token)
        {
            try
            {
                var handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(token);
                var claims = jwtToken.Claims;

                // Extract user ID from the 'sub' or 'uid' claim
                var userIdClaim = claims.FirstOrDefault(c => c.Type == "sub" || c.Type == "uid")?.Value;

                // The first claim of either type wins, in the token's claim order. A missing claim
                // or a value that is not a GUID leaves UserId unchanged.
                if (Guid.TryParse(userIdClaim, out var userId))
                {
                    _userContextService.UserId = userId;
                }

                var email = claims.FirstOrDefault(c => c.Type == "email")?.Value;
                _userContextService.UserEmail = email;

                // Malformed JSON here throws JsonException, which is caught below after UserId and
                // UserEmail have already been set.
                var userMetadata = claims.FirstOrDefault(c => c.Type == "user_metadata")?.Value;

                if (!string.IsNullOrEmpty(userMetadata))
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(userMetadata);
                        if (doc.RootElement.TryGetProperty("roles", out var rolesProp) && rolesProp.ValueKind == JsonValueKind.Array)
                        {
                            // Null and empty entries are dropped, so ["admin", null, ""] yields
                            // ["admin"]. A non-string entry makes GetString throw, which the outer
                            // catch absorbs, leaving UserRoles unchanged.
                            _userContextService.UserRoles = rolesProp.EnumerateArray()
                                .Select(r => r.GetString())
                                .Where(r => !string.IsNullOrEmpty(r))
                                .Select(r => r!)
                                .ToList();
                        }

                        if (doc.RootElement.TryGetProperty("languagePreference", out var languageProp))
                        {
                            var languagePreference = ParseLanguagePreference(languageProp);
                            // An unrecognized value yields null and leaves LanguagePreference
                            // unchanged.
                            if (languagePreference.HasValue)
                            {
                                _userContextService.LanguagePreference = languagePreference.Value;
                            }
                        }
                    }
                    catch (JsonException)
                    {
                        // If claims parsing fails, ignore custom claims
                    }
                }
            }
            catch
            {
                // If token parsing fails, user context will remain null
            }
        }

        /// <summary>
        /// Accepts a JSON integer that is a defined enum value, a numeric string such as "1" when
        /// that number is defined, or a member name in any letter case. Fractional numbers, blank
        /// strings and other JSON kinds such as booleans return null.
        /// </summary>
        private static LanguagePreference? ParseLanguagePreference(JsonElement element)
        {
            try
            {
                if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var numeric))
                {
                    if (Enum.IsDefined(typeof(LanguagePreference), numeric))
                    {
                        return (LanguagePreference)numeric;
                    }
                }
                else if (element.ValueKind == JsonValueKind.String)
                {
                    var raw = element.GetString();
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        return null;
                    }

                    if (int.TryParse(raw, out var parsedInt) && Enum.IsDefined(typeof(LanguagePreference), parsedInt))
                    {
                        return (LanguagePreference)parsedInt;
                    }

                    if (Enum.TryParse<LanguagePreference>(raw, ignoreCase: true, out var parsedEnum))
                    {
                        return parsedEnum;
                    }
                }
            }
            catch
            {
                // Ignore parsing issues and fall back to null
            }

            return null;
        }

    }
}
