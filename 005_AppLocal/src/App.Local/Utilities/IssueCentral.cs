namespace Contracts.Issues;

/// <summary>An issue a job ran into: its code, its message, when, and the data it concerns (e.g. "Id" of the project).</summary>
public class Issue
{
    public string Code { get; set; } = string.Empty;
    public string? Message { get; set; }
    public DateTime date { get; set; } = DateTime.UtcNow;
    public Dictionary<string, object?> SupportingData { get; set; } = new();
}

/// <summary>The issues that the app's steps record while it runs, held in memory.</summary>
public static class IssueCentral
{
    private static readonly List<Issue> Issues = new();

    /// <summary>The recorded issues, read anew each time it is enumerated: a caller that took it before a step sees what that step records.</summary>
    public static IEnumerable<Issue> GetAll()
    {
        Issue[] issues;
        lock (Issues)
            issues = Issues.ToArray();
        foreach (var issue in issues)
            yield return issue;
    }

    /// <summary>Records an issue in place of an earlier one of the same code about the same "Id".</summary>
    public static void Record(Issue issue)
    {
        lock (Issues)
        {
            Issues.RemoveAll(i => i.Code == issue.Code && Equals(i.SupportingData.GetValueOrDefault("Id"), issue.SupportingData.GetValueOrDefault("Id")));
            Issues.Add(issue);
        }
    }
}
