// Stand-in for the product's cloud API, for local runs and tests: Gitea replaced by bare repositories <GiteaRoot>/<owner>/<repo>.git, driven with the git CLI.
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace CloudApi;

public static class Gitea
{
    public static string Root = "";

    static readonly Dictionary<string, string> Env = new()
    {
        ["GIT_AUTHOR_NAME"] = "rIDE Cloud (stand-in)", ["GIT_AUTHOR_EMAIL"] = "cloud@ride.example",
        ["GIT_COMMITTER_NAME"] = "rIDE Cloud (stand-in)", ["GIT_COMMITTER_EMAIL"] = "cloud@ride.example",
        ["GIT_TERMINAL_PROMPT"] = "0",
    };

    public static string RepoPath(string owner, string repo) => Path.Combine(Root, Segment(owner), Segment(repo) + ".git");

    public static string? RepoPath(JsonObject project) =>
        project.S("GiteaRepoOwner") is { Length: > 0 } owner && project.S("GiteaRepoName") is { Length: > 0 } repo ? RepoPath(owner, repo) : null;

    public static string CloneUrl(string path) => new Uri(Path.GetFullPath(path)).AbsoluteUri;

    static string Segment(string s) =>
        s.Length > 0 && s.IndexOfAny(['/', '\\']) < 0 && s != "." && s != ".." ? s : throw new StubException(400, $"Invalid repository name segment '{s}'");

    public static (int Code, string Output) Git(string? cwd, params string[] args)
    {
        var psi = new ProcessStartInfo("git") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        if (cwd != null) psi.WorkingDirectory = cwd;
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var (k, v) in Env) psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd() + err.Result;
        p.WaitForExit();
        return (p.ExitCode, output.Trim());
    }

    public static string Run(string? cwd, params string[] args)
    {
        var (code, output) = Git(cwd, args);
        return code == 0 ? output : throw new StubException(500, $"git {string.Join(' ', args)} failed: {output}");
    }

    public static void InitBare(string path) => Run(null, "init", "-q", "--bare", "-b", "main", path);

    public static void DeleteDir(string dir)
    {
        if (!Directory.Exists(dir)) return;
        foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)) File.SetAttributes(f, FileAttributes.Normal);
        Directory.Delete(dir, true);
    }

    static T InTempDir<T>(Func<string, T> work)
    {
        var dir = Path.Combine(Path.GetTempPath(), "cloudapi-" + Guid.NewGuid().ToString("N"));
        try { return work(dir); }
        finally { DeleteDir(dir); }
    }

    static T WithClone<T>(string bare, Func<string, T> work) => InTempDir(dir => { Run(null, "clone", "-q", bare, dir); return work(dir); });

    /// Creates the bare repos of seeded projects that do not exist yet: main with a README, plus each seeded task branch at main.
    public static void EnsureSeedRepos()
    {
        foreach (var project in Store.Projects.OfType<JsonObject>())
        {
            if (RepoPath(project) is not { } bare || Directory.Exists(bare)) continue;
            InitBare(bare);
            InTempDir(dir =>
            {
                Run(null, "init", "-q", "-b", "main", dir);
                File.WriteAllText(Path.Combine(dir, "README.md"), $"# {project.S("Name")}\n\n{project.S("Description")}\n");
                Run(dir, "add", "-A");
                Run(dir, "commit", "-q", "-m", "Initial commit");
                var branches = Store.Of(Store.Tasks, project.G("Id")).Select(t => t.S("BranchName")).Where(b => !string.IsNullOrWhiteSpace(b));
                return Run(dir, ["push", "-q", bare, "main", .. branches.Select(b => $"main:refs/heads/{b}")]);
            });
        }
    }

    /// Writes files on main in the bare repo (one commit, pushed); returns the head commit of main.
    public static string CommitFiles(string bare, IDictionary<string, string> files, string message) => WithClone(bare, dir =>
    {
        foreach (var (path, content) in files)
        {
            var full = Path.Combine(dir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, content);
        }
        Run(dir, "add", "-A");
        if (Git(dir, "diff", "--cached", "--quiet").Code != 0)
        {
            Run(dir, "commit", "-q", "-m", message);
            Run(dir, "push", "-q", "origin", "HEAD:main");
        }
        return Run(dir, "rev-parse", "HEAD");
    });

    /// What the cloud does through a Gitea pull request: merge --no-ff the branch into main and push.
    public static (bool Ok, string Message, string? Sha) MergeIntoMain(string bare, string branch, string message) =>
        WithClone<(bool, string, string?)>(bare, dir =>
        {
            if (Git(dir, "rev-parse", "-q", "--verify", "origin/main").Code != 0) return (false, "The remote repository has no main branch.", null);
            if (Git(dir, "rev-parse", "-q", "--verify", $"origin/{branch}").Code != 0) return (false, $"Branch '{branch}' was not found in the remote repository.", null);
            Run(dir, "checkout", "-q", "-B", "main", "origin/main");
            var (code, output) = Git(dir, "merge", "--no-ff", "-m", message, $"origin/{branch}");
            if (code != 0) return (false, $"Could not merge '{branch}' into main: {output}", null);
            Run(dir, "push", "-q", "origin", "main");
            return (true, $"Merged '{branch}' into main.", Run(dir, "rev-parse", "HEAD"));
        });
}
