using System.Collections.Generic;
using System.Text;

namespace Contracts.Domain.Logic.SystemContext
{
    public class UserStory
    {
        public int Id { get; set; }
        public string? UserTypeName { get; set; }
        public string? Action { get; set; }
        public string? Benefit { get; set; }
        public List<string>? AcceptanceCriteria { get; set; } = new List<string>();

        public UserStory() { }

        public string ToReadableString()
        {
            var storyString = new StringBuilder();

            var userType = string.IsNullOrWhiteSpace(UserTypeName) ? "user" : UserTypeName.Trim();
            var action = string.IsNullOrWhiteSpace(Action) ? "do something" : Action.Trim();
            var benefit = string.IsNullOrWhiteSpace(Benefit) ? "achieve a goal" : Benefit.Trim();

            storyString.AppendLine($"- As a {userType}, I want to {action} so that {benefit}.");

            // The criteria header appears only for a non-null, non-empty list; each criterion is
            // written untrimmed, and a null entry prints as an empty item.
            if (AcceptanceCriteria != null && AcceptanceCriteria.Count > 0)
            {
                storyString.AppendLine("  Acceptance Criteria:");

                foreach (var criterion in AcceptanceCriteria)
                {
                    storyString.AppendLine($"  - {criterion}");
                }
            }

            return storyString.ToString();
        }
    }
}
