// Stand-in for the product's cloud API, for local runs and tests: WorkspaceManager.SetSupabaseOrganizationOnWorkspaceAsync, which the
// front end calls when the user picks the workspace's Supabase organization (the environment jobs read it from the provisioning info).
using System.Text.Json.Nodes;

namespace CloudApi;

public static partial class Api
{
    public static void AddEnvironmentHandlers() =>
        Handlers["WorkspaceManager.SetSupabaseOrganizationOnWorkspaceAsync"] = SetSupabaseOrganizationOnWorkspace;

    static JsonNode SetSupabaseOrganizationOnWorkspace(JsonObject p, Caller c)
    {
        Workspace(p)["SupabaseOrganizationId"] = p.Req("SupabaseOrganizationId");
        return Store.Ok("Supabase organization set on workspace");
    }
}
