/*
 * Data shapes for C# source: a file holds its text with its classes and enums, a class holds
 * properties and methods, and a method holds parameters. Files, classes and methods keep their raw
 * or original text beside the parsed parts.
 */
namespace Contracts.Domain.Logic.CSharp;

/// <summary>
/// A C# source file of a user's project as RoslynProjectAccessor reads it, for generating the front end's TypeScript API.
/// </summary>
public class CSharpFile
{
    public string FilePath { get; set; } = string.Empty;
    public string OriginalText { get; set; } = string.Empty;
    public List<CSharpClass> Classes { get; set; } = new();
    public List<CSharpEnum> Enums { get; set; } = new();
}

public class CSharpClass
{
    public string Name { get; set; } = string.Empty;
    public string RawText { get; set; } = string.Empty;
    public AccessibilityEnum Accessibility { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public bool IsAbstract { get; set; }
    /// <summary>
    /// Only a flag; nothing here checks the interface.
    /// </summary>
    public bool ImplementsIManagerService { get; set; }
    public List<CSharpProperty> Properties { get; set; } = new();
    public List<CSharpMethod> Methods { get; set; } = new();
}

public class CSharpMethod
{
    public string Name { get; set; } = string.Empty;
    public string RawText { get; set; } = string.Empty;
    public AccessibilityEnum Accessibility { get; set; }
    public string ReturnType { get; set; } = string.Empty;
    public List<CSharpParameter> Parameters { get; set; } = new();
}

public class CSharpParameter
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    /// <summary>
    /// Check HasDefaultValue before reading DefaultValue, which starts as an empty string.
    /// </summary>
    public bool HasDefaultValue { get; set; }
    public string DefaultValue { get; set; } = string.Empty;
}

public class CSharpProperty
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    /// <summary>
    /// Properties keep no raw text, unlike classes and methods.
    /// </summary>
    public AccessibilityEnum Accessibility { get; set; }
}

public class CSharpEnum
{
    public string Name { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    /// <summary>
    /// Members holds names only; enum values are not kept.
    /// </summary>
    public List<string> Members { get; set; } = new();
}
