using Contracts.Domain.Database;
using Contracts.Domain.Logic.SystemContext;

namespace Contracts.Dto
{
    /// <summary>
    /// DTO representation of the system context for presentation layer serialization.
    /// </summary>
    public class SystemContextDto
    {
        /// <summary>
        /// Constructor assignments run after the property initializers, so an instance created with
        /// new starts with empty lists and an empty Overview instead of null.
        /// </summary>
        public SystemContextDto()
        {
            TermDefinitions = new List<TermDefinitionDto>();
            UserTypes = new List<UserTypeDto>();
            Workflows = new List<WorkflowDto>();
            UserStories = new List<UserStoryDto>();
            Resources = new List<ResourceDto>();
            Overview = string.Empty;
        }

        /// <summary>
        /// List of term definitions in this context.
        /// </summary>
        public List<TermDefinitionDto> TermDefinitions { get; set; } = null!;

        /// <summary>
        /// List of user types in this context.
        /// </summary>
        public List<UserTypeDto> UserTypes { get; set; } = null!;

        /// <summary>
        /// List of workflows in this context.
        /// </summary>
        public List<WorkflowDto> Workflows { get; set; } = null!;

        /// <summary>
        /// List of standalone user stories in this context.
        /// </summary>
        public List<UserStoryDto> UserStories { get; set; } = null!;

        /// <summary>
        /// List of resources in this context.
        /// </summary>
        public List<ResourceDto> Resources { get; set; } = null!;

        /// <summary>
        /// Detailed overview of the system context.
        /// </summary>
        public string Overview { get; set; } = null!;

        /// <summary>
        /// Expects a non-null context; a null one throws NullReferenceException on first member
        /// access.
        /// </summary>
        public static SystemContextDto FromLogic(Contracts.Domain.Database.SystemContext context)
        {
            // Any null collection on the context maps to an empty list, so consumers can enumerate
            // every list without null checks. Resources are copied by Name and Description only.
            return new SystemContextDto
            {
                TermDefinitions = context.TermDefinitions?.Select(t => TermDefinitionDto.FromLogic(t)).ToList() ?? new List<TermDefinitionDto>(),
                UserTypes = context.UserTypes?.Select(u => UserTypeDto.FromLogic(u)).ToList() ?? new List<UserTypeDto>(),
                Workflows = context.Workflows?.Select(w => WorkflowDto.FromLogic(w)).ToList() ?? new List<WorkflowDto>(),
                Overview = context.Overview,
                Resources = context.Resources?.Select(r => new ResourceDto { Name = r.Name, Description = r.Description }).ToList() ?? new List<ResourceDto>()
            };
        }
    }
}
