/*
 * A resource's name and description; both start null, having no default.
 */
namespace Contracts.Dto
{
    public class ResourceDto
    {
        public string Name { get; set; }

        public string Description { get; set; }
    }
}
