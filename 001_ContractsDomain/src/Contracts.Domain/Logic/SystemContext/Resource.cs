/*
 * Holds a name and description pair; the parameterless constructor leaves both null, the other
 * sets both.
 */
namespace Contracts.Domain.Logic.SystemContext
{
    public class Resource
    {
        public Resource() { }

        public Resource(string name, string description)
        {
            Name = name;
            Description = description;
        }


        public string Name { get; set; }

        public string Description { get; set; }


    }


}
