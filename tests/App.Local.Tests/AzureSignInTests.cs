/*
 * Checks LocalUserManager's Azure sign-in against the fixture's stubs. It covers the authorize
 * URLs the manager builds, the exchange of a callback code for tokens kept in SecureLocalStorage,
 * and EnsureAzureAccessAsync both before and after a token exists. app.SignInToAzureAsync supplies
 * a callback URL carrying an issued code, and cloud-side effects are read back through
 * app.CloudAsync.
 */
using System.Web;
using App.Local.Accessors;
using App.Local.Utilities.I18n;
using Contracts.Dto;

namespace App.Local.Tests;

[Collection("App")]
public class AzureSignInTests(AppFixture app)
{
    [Fact]
    public async Task GetAzureAuthUrl_HasTheConfiguredClientRedirectAndTenant()
    {
        // Without a tenant the authority path uses "common"; the tenant variant puts the given id
        // in that segment instead.
        var common = new Uri((await app.Invoke<GetAzureAuthUrlResponseDto>("LocalUserManager", "GetAzureAuthUrlAsync")).Url);
        var tenant = new Uri((await app.Invoke<GetAzureAuthUrlResponseDto>("LocalUserManager", "GetAzureAuthUrlForTenantAsync", new GetAzureAuthUrlForTenantRequestDto { TenantId = "contoso-tenant" })).Url);

        Assert.Equal("https://login.microsoftonline.com/common/oauth2/v2.0/authorize", common.GetLeftPart(UriPartial.Path));
        Assert.Equal("/contoso-tenant/oauth2/v2.0/authorize", tenant.AbsolutePath);
        var query = HttpUtility.ParseQueryString(tenant.Query);
        // The query must carry the configured client id and loopback redirect, and S256 names a
        // SHA-256 PKCE challenge.
        Assert.Equal(("local-client-id", "http://127.0.0.1:5100/azure/callback", "S256"), (query["client_id"], query["redirect_uri"], query["code_challenge_method"]));
    }

    [Fact]
    public async Task ExchangeAzureOAuthCallback_KeepsTheTokensListsSubscriptionsAndTellsTheCloud()
    {
        var result = await app.Invoke<AuthenticateAzureResponseDto>("LocalUserManager", "ExchangeAzureOAuthCallbackAsync", new AzureOAuthCallbackRequestDto { CallbackUrl = await app.SignInToAzureAsync() });

        Assert.True(result.Success, result.Message);
        Assert.Equal(["Contoso Dev", "Contoso Prod"], result.Subscriptions.Select(s => s.DisplayName));
        // The refresh token is stored per user id, under the AzureRefreshToken key.
        Assert.StartsWith("azrt_", SecureLocalStorage.GetStringValue(AppFixture.UserId, "AzureRefreshToken"));
        var user = await app.CloudAsync("UserManager", "GetUserByIdAsync", new { UserId = AppFixture.UserId });
        // The exchange also writes the Microsoft account id from the stubbed sign-in onto the
        // cloud user.
        Assert.Equal("3f7d1f3e-5b9a-4c1e-9a57-2a0c6f1d2b11", user["MicrosoftId"]!.GetValue<string>());
    }

    [Fact]
    public async Task ExchangeAzureOAuthCallback_RefusesACodeThatWasNotIssued()
    {
        var callback = await app.SignInToAzureAsync();
        // Only the code value is swapped, so the rest of the callback stays as issued and the
        // exchange fails with the token endpoint's invalid_grant.
        var wrong = callback.Replace(HttpUtility.ParseQueryString(new Uri(callback).Query)["code"]!, "code_not_issued");

        var result = await app.Invoke<AuthenticateAzureResponseDto>("LocalUserManager", "ExchangeAzureOAuthCallbackAsync", new AzureOAuthCallbackRequestDto { CallbackUrl = wrong });

        Assert.False(result.Success);
        Assert.Contains("invalid_grant", result.Message);
    }

    [Fact]
    public async Task EnsureAzureAccess_SaysSignInIsNeededWithoutTokens_AndListsSubscriptionsWithThem()
    {
        // Removing the stored token first guarantees the no-token branch, whatever earlier tests
        // left behind.
        SecureLocalStorage.RemoveKey(AppFixture.UserId, "AzureRefreshToken");
        var without = await app.Invoke<AuthenticateAzureResponseDto>("LocalUserManager", "EnsureAzureAccessAsync", new EnsureAzureAccessRequestDto());
        Assert.False(without.Success);
        Assert.Equal(LocalStrings.Get(LocalStringKey.Azure_RefreshTokenNotFoundReauthRequired), without.Message);

        await app.Invoke<AuthenticateAzureResponseDto>("LocalUserManager", "ExchangeAzureOAuthCallbackAsync", new AzureOAuthCallbackRequestDto { CallbackUrl = await app.SignInToAzureAsync() });
        var with = await app.Invoke<AuthenticateAzureResponseDto>("LocalUserManager", "EnsureAzureAccessAsync", new EnsureAzureAccessRequestDto());

        Assert.True(with.Success, with.Message);
        // A single tenant is expected, and its last subscription is the one chosen.
        var chosen = with.TenantSubscriptions.Single().Subscriptions.Last();
        Assert.Equal("Contoso Prod", chosen.DisplayName);
        // The front end then sets the chosen subscription on the workspace in the cloud.
        await app.CloudAsync("WorkspaceManager", "SetAzureSubscriptionOnWorkspaceAsync", new { WorkspaceId = WorkspaceId, AzureSubscriptionId = chosen.SubscriptionId, AzureSubscriptionName = chosen.DisplayName, AzureTenantId = with.TenantSubscriptions[0].Tenant.TenantId });
        Assert.Equal(chosen.SubscriptionId, (await app.CloudAsync("WorkspaceManager", "GetWorkspaceByIdAsync", new { WorkspaceId }))["AzureSubscriptionId"]!.GetValue<string>());
    }

    /// <summary>
    /// Id of the cloud stub's workspace that the chosen subscription is set on.
    /// </summary>
    const string WorkspaceId = "a29b1249-e791-44fa-bac1-6da27e74f3ab";
}
