namespace Services.App.Local.Accessors;

public partial class CSharpSolutionAccessor
{
    private readonly SemaphoreSlim _openLock = new(1, 1);

    /// <summary>
    /// Opens the user project's Services.sln unless it is the solution already open, or again when <paramref name="reopen"/>.
    /// Files added or deleted on disk join or leave the solution by reopening it, through the projects' own globs:
    /// applying an added or removed document through MSBuildWorkspace writes Compile items into an SDK-style csproj.
    /// </summary>
    public async Task EnsureSolutionOpenAsync(string projectName, bool reopen = false)
    {
        var solutionPath = global::App.Local.Utilities.Helpers.ProjectPathHelper.GetSolutionFilePath(projectName);
        await _openLock.WaitAsync();
        try
        {
            if (reopen || !IsSolutionLoaded || SolutionPath != solutionPath)
                await OpenSolutionAsync(projectName);
        }
        finally
        {
            _openLock.Release();
        }
    }

    /// <summary>
    /// Deletes the file of the solution's document at <paramref name="filePath"/> and reopens the solution without it.
    /// False when no document of the solution has that path.
    /// </summary>
    public async Task<bool> DeleteClassAsync(string projectName, string filePath)
    {
        if (GetDocumentByPath(filePath) is null) return false;

        File.Delete(filePath);
        await EnsureSolutionOpenAsync(projectName, reopen: true);
        return true;
    }
}
