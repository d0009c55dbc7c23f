using Contracts.Domain.Logic.SystemContext;

namespace Contracts.Domain.Database
{
    /// <summary>
    /// The stored system context of a project: its overview, terms, user types, workflows and resources.
    /// </summary>
    public class SystemContext : BaseEntity
    {
        public string Overview { get; set; } = string.Empty;
        public List<TermDefinition> TermDefinitions { get; set; } = new();
        public List<UserType> UserTypes { get; set; } = new();
        public List<Workflow> Workflows { get; set; } = new();
        public List<Resource> Resources { get; set; } = new();
    }
}
