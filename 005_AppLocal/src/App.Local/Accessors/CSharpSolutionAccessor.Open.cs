using Microsoft.CodeAnalysis;

namespace Services.App.Local.Accessors;

public partial class CSharpSolutionAccessor
{
    private readonly SemaphoreSlim _openLock = new(1, 1);

    /// <summary>
    /// Opens the user project's Services.sln unless it is the solution already open.
    /// </summary>
    public async Task EnsureSolutionOpenAsync(string projectName)
    {
        var solutionPath = global::App.Local.Utilities.Helpers.ProjectPathHelper.GetSolutionFilePath(projectName);
        await _openLock.WaitAsync();
        try
        {
            if (!IsSolutionLoaded || SolutionPath != solutionPath)
                await OpenSolutionAsync(projectName);
        }
        finally
        {
            _openLock.Release();
        }
    }

    /// <summary>
    /// Removes the document at <paramref name="filePath"/> from its project and its file from disk.
    /// False when no document of the solution has that path.
    /// </summary>
    public bool DeleteClass(string filePath)
    {
        var document = GetDocumentByPath(filePath);
        if (document is null) return false;

        ApplySolutionWithCheck(document.Project.RemoveDocument(document.Id).Solution, $"DeleteClass on '{filePath}'");
        if (File.Exists(filePath))
            File.Delete(filePath);
        return true;
    }
}
