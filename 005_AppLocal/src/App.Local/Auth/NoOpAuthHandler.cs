/*
 * Implements the auth handler contract with both methods doing nothing, so no access is checked
 * and no request token is read or stored.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Tokens;
using App.ServiceInvoker.Interfaces;
using App.ServiceInvoker.Reflection;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace App.Local.Auth
{
    public class NoOpAuthHandler : IAuthHandler
    {
        public void ValidateAccess(MethodMetadata methodMetadata)
        {
            // No-op for local environment
        }

        public void ParseToken(HttpRequest request)
        {
            // No-op for local environment
        }
    }
}
