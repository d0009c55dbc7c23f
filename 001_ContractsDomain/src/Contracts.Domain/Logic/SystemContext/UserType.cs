/*
 * Holds a named user type with its description, rendered as one dash-prefixed line.
 */
namespace Contracts.Domain.Logic.SystemContext
{
    public class UserType
    {
        public string Name { get; set; }
        public string Description { get; set; }

        public UserType() { }

        public UserType(string name, string description)
        {
            Name = name;
            Description = description;
        }

        /// <summary>
        /// No trailing newline is added here, so callers joining several lines must add separators.
        /// </summary>
        public string ToReadableString()
        {
            return $"- {Name}: {Description}";
        }
    }
}
