/*
 * Holds a named term with its description and renders it as one dash-prefixed line.
 */
using System.Text;

namespace Contracts.Domain.Logic.SystemContext
{
    public class TermDefinition
    {
        public string Name { get; set; }
        public string Description { get; set; }

        public TermDefinition() { }

        public string ToReadableString()
        {
            var readableString = new StringBuilder();

            // AppendLine adds a line break, so Name Cache with Description fast store yields "-
            // Cache: fast store" plus a newline.
            readableString.AppendLine($"- {Name}: {Description}");

            return readableString.ToString();
        }
    }
}
