// Stand-in for the product's cloud API, for local runs and tests: UserManager, WorkspaceManager and InsightsManager handlers.
using System.Text.Json.Nodes;

namespace CloudApi;

public static partial class Api
{
    static readonly string[] UserInternals = ["GiteaPassword"];

    static JsonObject UserById(Guid id) => Store.Find(Store.Users, id, "User");
    static JsonObject Workspace(JsonObject p) => Store.Find(Store.Workspaces, p.G("WorkspaceId"), "Workspace");

    static JsonNode GetUserById(JsonObject p, Caller c) => UserById(p.G("UserId")).Without(UserInternals);

    /// The caller (JWT sub); UserInfoDto spells the Gitea name GiteaUserName, UserDto GiteaUsername.
    static JsonNode GetUserInfo(JsonObject p, Caller c)
    {
        var user = UserById(c.UserId).Without(UserInternals);
        user["GiteaUserName"] = user.S("GiteaUsername");
        return user;
    }

    static JsonNode ResetUserGitPassword(JsonObject p, Caller c)
    {
        var user = UserById(p.G("UserId"));
        if (p.S("NewPassword") is not { Length: > 0 } password) return Store.Fail("NewPassword is required");
        user["GiteaPassword"] = password;
        return Store.Ok("Gitea password reset");
    }

    static JsonNode UpdateMicrosoftAccountInfo(JsonObject p, Caller c)
    {
        UserById(p.G("UserId"))["MicrosoftId"] = p.S("MicrosoftId");
        return Store.Ok("Microsoft account info updated");
    }

    /// Signs up the caller (or the UserId/Id sent); the Gitea name comes from the e-mail, the Gitea password is generated.
    static JsonNode CreateUser(JsonObject p, Caller c)
    {
        var id = Store.Gid(p["UserId"]) ?? Store.Gid(p["Id"]) ?? c.UserId;
        if (Store.FindOrNull(Store.Users, id) != null) throw new StubException(409, $"User {id} already exists");
        var email = p.Txt("Email");
        var gitea = new string(email.Split('@')[0].Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        var password = Guid.NewGuid().ToString("N") + "Aa1!";
        var user = new JsonObject
        {
            ["Id"] = id, ["Email"] = email, ["Name"] = p.S("Name") ?? p.S("UserName") ?? email,
            ["GiteaUsername"] = gitea.Length > 0 ? gitea : $"user{id:N}"[..12], ["GiteaPassword"] = password,
        };
        Store.Users.Add(user);
        return new JsonObject { ["Success"] = true, ["User"] = user.Without(UserInternals), ["GiteaPassword"] = password };
    }

    static JsonNode GetWorkspaceById(JsonObject p, Caller c) => Workspace(p).DeepClone();

    static JsonNode SetAzureSubscriptionOnWorkspace(JsonObject p, Caller c)
    {
        var ws = Workspace(p);
        foreach (var key in new[] { "AzureSubscriptionId", "AzureSubscriptionName", "AzureTenantId" })
            if (p.S(key) is { } value) ws[key] = value;
        return Store.Ok("Azure subscription set on workspace");
    }

    /// Recorded as sent; GET /stub/insights lists the records.
    static JsonNode LogInvocation(JsonObject p, Caller c)
    {
        Store.Insights.Add(new JsonObject { ["ReceivedUtc"] = DateTime.UtcNow, ["UserId"] = c.UserId, ["Internal"] = c.Internal, ["Request"] = p.DeepClone() });
        return Store.Ok("Invocation logged");
    }
}
