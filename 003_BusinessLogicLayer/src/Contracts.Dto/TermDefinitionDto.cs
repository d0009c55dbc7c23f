/*
 * Mirrors a TermDefinition's name and description and converts in both directions by copying the
 * two values.
 */
using Contracts.Domain.Logic.SystemContext;

namespace Contracts.Dto
{
    public class TermDefinitionDto
    {
        public string? Name { get; set; }
        public string? Description { get; set; }

        /// <summary>
        /// Copies the two values with no null handling, so null strings stay null.
        /// </summary>
        public static TermDefinitionDto FromLogic(TermDefinition entity)
        {
            return new TermDefinitionDto
            {
                Name = entity.Name,
                Description = entity.Description
            };
        }

        public TermDefinition ToLogic()
        {
            return new TermDefinition
            {
                Name = Name,
                Description = Description
            };
        }
    }
}
