/*
 * Results of building a user's project: BuildResult lists parsed BuildErrors, while the two
 * toolchain results keep raw stdout and stderr with an optional error message.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.BuildRun;

public class BuildResult
{
    public bool Succeeded { get; set; }
    public List<BuildError> Errors { get; set; } = new();
}

public class BuildError
{
    public string? FilePath { get; set; }
    /// <summary>
    /// Line and Column are plain ints, so an unknown position reads as zero.
    /// </summary>
    public int Line { get; set; }
    public int Column { get; set; }
    public string? ErrorCode { get; set; }
    public string Message { get; set; } = string.Empty;
    public ErrorSeverity Severity { get; set; }
}

/// <summary>npm install (when needed) and one TypeScript check of react-app.</summary>
public class FrontendTypecheckResult
{
    public bool Success { get; set; }
    /// <summary>
    /// ErrorMessage is nullable; Stdout and Stderr start empty rather than null.
    /// </summary>
    public string? ErrorMessage { get; set; }
    public string Stdout { get; set; } = string.Empty;
    public string Stderr { get; set; } = string.Empty;
}

/// <summary>dotnet restore and build of Services/App.Api.</summary>
public class BackendBuildResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string Stdout { get; set; } = string.Empty;
    public string Stderr { get; set; } = string.Empty;
}
