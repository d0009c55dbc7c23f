using Contracts.Domain.Enums;

namespace App.Local.Utilities.Helpers;

/// <summary>
/// Where a user's project lives on this machine: ~/RideProjects/&lt;project name&gt;, and where its parts are inside it:
/// Services/Services.sln, Services/&lt;service&gt;/{Managers,Engines,Accessors,Utilities,Program.cs},
/// Services/Contracts.Domain/{Enums,Database,Logic}, Services/Contracts.Dto, react-app/src/{views,components,stores,utils}.
/// </summary>
public static class ProjectPathHelper
{
    public static string ProjectsRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "RideProjects");

    public static string GetProjectRoot(string projectName) => Path.Combine(ProjectsRoot, projectName);

    public static string GetReactAppRoot(string projectName) => Path.Combine(GetProjectRoot(projectName), "react-app");

    public static string GetSolutionFilePath(string projectName, string solutionFileName = "Services.sln") =>
        Path.Combine(GetProjectRoot(projectName), "Services", solutionFileName);

    public static string GetProgramCsPath(string projectName, string serviceName) =>
        Path.Combine(GetProjectRoot(projectName), "Services", serviceName, "Program.cs");

    /// <summary>
    /// The artifact's folder inside its project: "Managers" for a manager under Services/&lt;service&gt;, "Enums" under
    /// Services/Contracts.Domain, "" for a DTO (Services/Contracts.Dto itself), "views" under react-app/src.
    /// </summary>
    public static string ArtifactFolderName(ArtifactType artifactType) => artifactType switch
    {
        ArtifactType.Manager => "Managers",
        ArtifactType.Engine => "Engines",
        ArtifactType.Accessor => "Accessors",
        ArtifactType.BackendUtility => "Utilities",
        ArtifactType.Enum => "Enums",
        ArtifactType.DatabaseContract => "Database",
        ArtifactType.LogicContract => "Logic",
        ArtifactType.Dto => "",
        ArtifactType.View => "views",
        ArtifactType.Component => "components",
        ArtifactType.Store => "stores",
        ArtifactType.FrontendUtility => "utils",
        _ => throw new NotSupportedException($"Unknown artifact type: {artifactType}")
    };

    public static bool IsFrontend(ArtifactType artifactType) =>
        artifactType is ArtifactType.View or ArtifactType.Component or ArtifactType.Store or ArtifactType.FrontendUtility;

    /// <summary>
    /// The back end's artifacts are in the Roslyn project named <paramref name="serviceName"/> (App.Api, Contracts.Domain,
    /// Contracts.Dto); the front end's in react-app/src, whatever the service.
    /// </summary>
    public static string GetArtifactFolder(string projectName, string serviceName, ArtifactType artifactType) =>
        IsFrontend(artifactType)
            ? Path.Combine(GetReactAppRoot(projectName), "src", ArtifactFolderName(artifactType))
            : Path.Combine(GetProjectRoot(projectName), "Services", serviceName, ArtifactFolderName(artifactType));

    public static string GetArtifactFilePath(string projectName, string serviceName, ArtifactType artifactType, string artifactName)
    {
        var extension = artifactType switch
        {
            ArtifactType.View or ArtifactType.Component => ".tsx",
            ArtifactType.Store or ArtifactType.FrontendUtility => ".ts",
            _ => ".cs"
        };
        return Path.Combine(GetArtifactFolder(projectName, serviceName, artifactType), artifactName + extension);
    }
}
