/*
 * Calls LocalUserManager's Supabase methods through the local app, with the token kept in
 * SecureLocalStorage under AppFixture.UserId. Pat is the token the stub accepts, so saving it
 * first lets listing and creating succeed. Removing the stored key, or saving another token, gives
 * the two failure cases.
 */
using App.Local.Accessors;
using App.Local.Utilities.I18n;
using Contracts.Dto;

namespace App.Local.Tests;

[Collection("App")]
public class SupabaseTests(AppFixture app)
{
    // The personal access token that the Supabase stand-in knows (stubs/CloudApi/SupabaseRoutes.cs).
    const string Pat = "sbp_local0000000000000000000000000000000000";

    Task<ListSupabaseOrganizationsResponseDto> ListAsync() =>
        app.Invoke<ListSupabaseOrganizationsResponseDto>("LocalUserManager", "ListSupabaseOrganizationsAsync", new ListSupabaseOrganizationsRequestDto());

    Task<OperationResultDto> SaveAsync(string token) =>
        app.Invoke<OperationResultDto>("LocalUserManager", "SaveSupabaseTokenConfig", new SaveSupabaseTokenConfigRequestDto { Token = token });

    [Fact]
    public async Task SaveSupabaseTokenConfig_KeepsTheTokenInSecureStorage()
    {
        Assert.True((await SaveAsync(Pat)).Success);
        // Reads storage directly to show the call saved the token rather than only reporting
        // success.
        Assert.Equal(Pat, SecureLocalStorage.GetSupabaseToken(AppFixture.UserId).Pat);
    }

    [Fact]
    public async Task ListSupabaseOrganizations_ListsTheTokensOrganizations()
    {
        await SaveAsync(Pat);
        var result = await ListAsync();
        Assert.True(result.Success, result.ErrorMessage);
        Assert.Contains(result.Organizations, o => o.Name == "Sample Org");
    }

    [Fact]
    public async Task ListSupabaseOrganizations_SaysSoWithNoOrABadToken()
    {
        // The key is removed first because earlier tests may have saved one.
        SecureLocalStorage.RemoveKey(AppFixture.UserId, "SupabaseToken");
        var none = await ListAsync();
        Assert.Equal((false, LocalStrings.Get(LocalStringKey.User_SupabaseTokenNotFoundForUser)), (none.Success, none.ErrorMessage));

        await SaveAsync("sbp_not_a_token");
        var bad = await ListAsync();
        Assert.False(bad.Success);
        // For an unknown token, the stub's Unauthorized text is passed through in ErrorMessage.
        Assert.Contains("Unauthorized", bad.ErrorMessage);
    }

    [Fact]
    public async Task CreateSupabaseOrganization_IsThenListed()
    {
        await SaveAsync(Pat);
        var created = await app.Invoke<CreateSupabaseOrganizationResponseDto>("LocalUserManager", "CreateSupabaseOrganizationAsync", new CreateSupabaseOrganizationRequestDto { Name = "Team Org" });

        Assert.True(created.Success, created.ErrorMessage);
        // The new organization must be listed under the Id the create call returned.
        Assert.Contains((await ListAsync()).Organizations, o => o.Id == created.Id && o.Name == "Team Org");
    }
}
