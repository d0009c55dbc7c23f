using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace App.Local.Tests;

/// <summary>
/// For the task tests: the sample project's clone (~/RideProjects/SampleProject, put in place by samples/setup.sh),
/// its bare remote, and the seed task "Add login page" whose branch is task/add-login-page.
/// </summary>
public sealed class TaskRepo(AppFixture app)
{
    public static readonly Guid ProjectId = Guid.Parse("ab0084c5-0e62-4569-832f-64da3ff294e7");
    public static readonly Guid TaskId = Guid.Parse("eaade572-3501-426d-bf91-5ac1fb7600e1");
    public const string Branch = "task/add-login-page";
    public const string LoginView = "react-app/src/views/LoginView.tsx";
    public const string MainTitle = "# SampleProject (main)";
    public const string FeatureTitle = "# SampleProject (login page)";

    public string Root { get; } = Path.Combine(app.Home, "RideProjects", AppFixture.ProjectName);
    /// <summary>
    /// The clone's origin; Remote runs git on it directly to see what was actually pushed.
    /// </summary>
    private string Bare => Path.Combine(app.GiteaRoot, "sample-org", "SampleProject.git");

    /// <summary>The sample on main, and the task branch started afresh from it.</summary>
    public void Reset()
    {
        Run("bash", Path.Combine(AppFixture.RepoRoot, "samples", "setup.sh"), app.GiteaRoot);
        // Forced, because the task branch may still hold commits from an earlier test; afterwards
        // it starts again at main's tip.
        Git("push", "-q", "-f", "origin", $"main:refs/heads/{Branch}");
    }

    /// <summary>The task branch adds a login view and retitles the README; main retitles it otherwise. The clone is left on main.</summary>
    public void MakeConflictWithMain()
    {
        // Starts from a reset so both sides branch from the same main commit.
        Reset();
        Git("checkout", "-q", "-b", Branch);
        Write(LoginView, "export default function LoginView() {\n  return <form />;\n}\n");
        // Both commits rewrite only the README's first line, to different text, so merging the two
        // sides conflicts on that line.
        Commit(FeatureTitle, "Login page");
        Git("push", "-q", "origin", Branch);
        // Left on main so that the code under test has to switch to the task branch itself.
        Git("checkout", "-q", "main");
        Commit(MainTitle, "Retitle the README");
        Git("push", "-q", "origin", "main");
    }

    /// <summary>Calls the cloud stand-in as App.Local does, as the seed user.</summary>
    public async Task<JsonNode> Cloud(string manager, string method, object payload)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/invoke") { Content = JsonContent.Create(new { ManagerName = manager, MethodName = method, Parameters = new[] { payload } }, options: App.ServiceInvoker.ServiceInvokerEndpoints.Json) };
        request.Headers.Authorization = new("Bearer", AppFixture.Token());
        var response = await app.Stub.SendAsync(request);
        // A non-success status throws here, which fails the calling test.
        return JsonNode.Parse(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync())!;
    }

    public void Write(string relative, string text) => File.WriteAllText(Path.Combine(Root, relative), text);

    private void Commit(string title, string message)
    {
        var readme = File.ReadAllLines(Path.Combine(Root, "README.md"));
        Write("README.md", string.Join("\n", [title, .. readme.Skip(1)]) + "\n");
        Git("add", "-A");
        Git("commit", "-q", "-m", message);
    }

    public string Git(params string[] args) => Run("git", ["-C", Root, .. args]);

    public string Remote(params string[] args) => Run("git", ["-C", Bare, .. args]);

    private static string Run(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Author and committer are set here so commits work on machines with no git identity
        // configured.
        foreach (var v in new[] { "GIT_AUTHOR_NAME", "GIT_COMMITTER_NAME" }) psi.Environment[v] = "Task tests";
        foreach (var v in new[] { "GIT_AUTHOR_EMAIL", "GIT_COMMITTER_EMAIL" }) psi.Environment[v] = "tests@ride.example";
        using var p = Process.Start(psi)!;
        // stderr is drained in the background while stdout is read. Reading them one after the
        // other can hang once the unread pipe fills.
        var error = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"{file} {string.Join(' ', args)}: {output}{error.Result}");
        // Trimmed so single-line output such as rev-parse compares directly with a name or sha.
        return output.Trim();
    }
}
