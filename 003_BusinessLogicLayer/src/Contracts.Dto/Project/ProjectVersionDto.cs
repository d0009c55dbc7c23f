namespace Contracts.Dto
{
    /// <summary>
    /// Represents the overall project version, computed as the count of all Tasks/Workflows in the project.
    /// </summary>
    public class ProjectVersionDto
    {
        /// <summary>
        /// Lets the type be created without arguments, for example by serializers. Version then
        /// stays 0.
        /// </summary>
        public ProjectVersionDto()
        {
        }
        public ProjectVersionDto(int version)
        {
            Version = version;
        }
        /// <summary>
        /// Project version number (0 if there are no tasks/workflows)
        /// </summary>
        public int Version { get; set; } = 0;
    }
}
