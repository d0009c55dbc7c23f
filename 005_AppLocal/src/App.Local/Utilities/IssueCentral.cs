namespace Contracts.Issues;

/// <summary>An issue a job ran into: its code, its message, when, and the data it concerns (e.g. "Id" of the project).</summary>
public class Issue
{
    public string Code { get; set; } = string.Empty;
    public string? Message { get; set; }
    public DateTime date { get; set; } = DateTime.UtcNow;
    public Dictionary<string, object?> SupportingData { get; set; } = new();
}

/// <summary>The issues recorded while the app runs, held in memory (none until something records one).</summary>
public static class IssueCentral
{
    private static readonly List<Issue> Issues = new();

    public static List<Issue> GetAll()
    {
        lock (Issues)
            return Issues.ToList();
    }
}
