namespace App.Local.Utilities.Helpers;

/// <summary>
/// Where a user's project lives on this machine: ~/RideProjects/&lt;project name&gt;.
/// </summary>
public static class ProjectPathHelper
{
    public static string ProjectsRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "RideProjects");

    public static string GetProjectRoot(string projectName) => Path.Combine(ProjectsRoot, projectName);

    public static string GetReactAppRoot(string projectName) => Path.Combine(GetProjectRoot(projectName), "react-app");
}
