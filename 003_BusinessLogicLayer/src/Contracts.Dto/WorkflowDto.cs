using Contracts.Domain.Enums;
using Contracts.Domain.Logic.SystemContext;

namespace Contracts.Dto
{
    /// <summary>
    /// DTO representation of a workflow for presentation layer serialization.
    /// </summary>
    public class WorkflowDto
    {
        /// <summary>
        /// Unique identifier for the workflow.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Name of the workflow.
        /// </summary>
        public string Name { get; set; } = null!;

        /// <summary>
        /// Description of the workflow at a high level.
        /// </summary>
        public string Description { get; set; } = null!;

        /// <summary>
        /// List of user stories required to complete this workflow.
        /// </summary>
        public List<UserStoryDto> UserStories { get; set; } = new List<UserStoryDto>();

        /// <summary>
        /// Proposed new name for the workflow. Only applies when PendingChange is Update.
        /// </summary>
        public string? NewName { get; set; }

        /// <summary>
        /// Proposed new description for the workflow. Only applies when PendingChange is Update.
        /// </summary>
        public string? NewDescription { get; set; }

        /// <summary>
        /// Proposed new user stories for the workflow. Only applies when PendingChange is Update.
        /// </summary>
        public List<UserStoryDto>? NewUserStories { get; set; }

        /// <summary>
        /// The type of pending change associated with this workflow.
        /// </summary>
        public PendingChangeStatus PendingChange { get; set; } = PendingChangeStatus.None;

        /// <summary>
        /// Indicates whether any pending change is associated with this workflow.
        /// </summary>
        public bool HasPendingChange => PendingChange != PendingChangeStatus.None;

        /// <summary>
        /// Indicates whether the changes are planned and still stored directly in the workflow.
        /// </summary>
        public bool IsPlanned { get; set; }

        /// <summary>
        /// Copies every stored field one to one, so a round trip through ToLogic keeps Id, the
        /// pending-change fields and IsPlanned.
        /// </summary>
        public static WorkflowDto FromLogic(Workflow workflow)
        {
            // Fails fast with ArgumentNullException here.
            if (workflow == null)
            {
                throw new ArgumentNullException(nameof(workflow));
            }

            // A null UserStories becomes an empty list, but a null NewUserStories stays null, so
            // "no proposed stories" remains distinct from "proposed an empty list". ConvertAll
            // builds new lists, so adding or removing items on the DTO does not change the
            // workflow's lists.
            return new WorkflowDto
            {
                Id = workflow.Id,
                Name = workflow.Name,
                Description = workflow.Description,
                UserStories = workflow.UserStories?.ConvertAll(UserStoryDto.FromLogic) ?? new List<UserStoryDto>(),
                NewName = workflow.NewName,
                NewDescription = workflow.NewDescription,
                NewUserStories = workflow.NewUserStories?.ConvertAll(UserStoryDto.FromLogic),
                PendingChange = workflow.PendingChange,
                IsPlanned = workflow.IsPlanned
            };
        }

        /// <summary>
        /// Uses the same null rules as FromLogic. HasPendingChange is computed from PendingChange,
        /// so it is not copied.
        /// </summary>
        public Workflow ToLogic()
        {
            return new Workflow
            {
                Id = Id,
                Name = Name,
                Description = Description,
                UserStories = UserStories?.ConvertAll(u => u.ToLogic()) ?? new List<Contracts.Domain.Logic.SystemContext.UserStory>(),
                NewName = NewName,
                NewDescription = NewDescription,
                NewUserStories = NewUserStories?.ConvertAll(u => u.ToLogic()),
                PendingChange = PendingChange,
                IsPlanned = IsPlanned
            };
        }
    }
}
