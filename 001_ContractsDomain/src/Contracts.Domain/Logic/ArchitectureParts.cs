/*
 * Plain data for the architecture model. Class, Method, Parameter and Property hold parsed C#
 * members beside their raw text; the Manager, Engine, Accessor, Utility and Contract wrappers pair
 * a Class with a summary; and View with its subclasses holds frontend source. ArchitectureModel
 * gathers them and prints their names.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic
{
    /// <summary>
    /// A C# class of a user's project as the architecture model holds it.
    /// </summary>
    public class Class
    {
        public string Name { get; set; } = string.Empty;
        public Visibility Visibility { get; set; }
        public string FilePath { get; set; } = string.Empty;
        /// <summary>
        /// The class's full source text, kept next to the parsed members.
        /// </summary>
        public string OriginalText { get; set; } = string.Empty;
        public List<Method> Methods { get; set; } = new();
        public List<Property> Properties { get; set; } = new();
    }

    public class Method
    {
        public string Name { get; set; } = string.Empty;
        public string ReturnType { get; set; } = string.Empty;
        public Visibility Visibility { get; set; }
        public string BodyText { get; set; } = string.Empty;
        public List<Parameter> Parameters { get; set; } = new();
    }

    public class Parameter
    {
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        /// <summary>
        /// HasDefaultValue tells whether a default exists; DefaultValue is empty unless set, so
        /// check the flag first.
        /// </summary>
        public bool HasDefaultValue { get; set; }
        public string DefaultValue { get; set; } = string.Empty;
    }

    public class Property
    {
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public Visibility Visibility { get; set; }
        public string BodyText { get; set; } = string.Empty;
        public bool HasGetter { get; set; }
        public bool HasSetter { get; set; }
    }

    public class Manager
    {
        /// <summary>
        /// No initializer, so Class is null until set; ArchitectureModel's overview guards with
        /// Class?.Name.
        /// </summary>
        public Class Class { get; set; }
        public string Summary { get; set; } = string.Empty;
    }

    public class Engine
    {
        public Class Class { get; set; }
        public string Summary { get; set; } = string.Empty;
    }

    public class Accessor
    {
        public Class Class { get; set; }
        public string Summary { get; set; } = string.Empty;
    }

    public class Utility
    {
        public Class Class { get; set; }
        public string Summary { get; set; } = string.Empty;
    }

    public class Contract
    {
        public ContractKind Kind { get; set; }
        /// <summary>
        /// Kind tells which contract set this belongs to; the overview prints it after the class
        /// name.
        /// </summary>
        public Class Class { get; set; }
        public string Summary { get; set; } = string.Empty;
    }

    /// <summary>
    /// Named Enum, it shadows System.Enum for code in this namespace.
    /// </summary>
    public class Enum
    {
        public string Name { get; set; } = string.Empty;
        public Visibility Visibility { get; set; }
        public List<string> Members { get; set; } = new();
        public string Summary { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
    }

    /// <summary>
    /// A React view, component or store file of the frontend.
    /// </summary>
    public class View
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// FilePath has no initializer and is null until set, unlike the other strings.
        /// </summary>
        public string FilePath { get; set; }
        public string SourceText { get; set; } = string.Empty;
        public string Summary { get; set; } = string.Empty;
    }

    /// <summary>
    /// Component and Store add no members; the type alone tells them apart from a View.
    /// </summary>
    public class Component : View
    {
    }

    public class Store : View
    {
    }
}
