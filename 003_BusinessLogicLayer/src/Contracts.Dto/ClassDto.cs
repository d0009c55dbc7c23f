/*
 * Carries a parsed class, its methods and properties across the JSON boundary and back. Each DTO
 * has a parameterless constructor for the serializer, a constructor that copies a domain object,
 * and ToLogic, which builds a fresh domain object from the DTO. Conversion recurses from ClassDto
 * into MethodDto and PropertyDto.
 */
using System.Text.Json.Serialization;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;

namespace Contracts.Dto;

public class ClassDto
{
    public string Name { get; set; } = null!;
    /// <summary>
    /// JsonStringEnumConverter reads and writes Visibility as the member's name instead of its
    /// number, so reordering the enum leaves stored JSON valid, but renaming a member does not.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Visibility Visibility { get; set; }
    /// <summary>
    /// null! only silences nullable warnings: a payload without this field leaves it null, and
    /// ToLogic passes that null on unchanged.
    /// </summary>
    public string FilePath { get; set; } = null!;
    public string OriginalText { get; set; } = null!;
    public List<MethodDto> Methods { get; set; } = new();
    public List<PropertyDto> Properties { get; set; } = new();

    public ClassDto() { }
    public ClassDto(Class cls)
    {
        Name         = cls.Name;
        Visibility   = cls.Visibility;
        FilePath     = cls.FilePath;
        OriginalText = cls.OriginalText;
        Methods      = cls.Methods.Select(m => new MethodDto(m)).ToList();
        Properties   = cls.Properties.Select(p => new PropertyDto(p)).ToList();
    }
    public Class ToLogic() => new()
    {
        Name         = Name,
        Visibility   = Visibility,
        FilePath     = FilePath,
        OriginalText = OriginalText,
        Methods      = Methods?.Select(m => m.ToLogic()).ToList() ?? new(),
        Properties   = Properties?.Select(p => p.ToLogic()).ToList() ?? new()
    };
}

public class MethodDto
{
    public string Name { get; set; } = null!;
    public string ReturnType { get; set; } = null!;
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Visibility Visibility { get; set; }
    public List<ParameterDto> Parameters { get; set; } = new();

    public MethodDto() { }
    public MethodDto(Method method)
    {
        Name       = method.Name;
        ReturnType = method.ReturnType;
        Visibility = method.Visibility;
        // ParameterDto has no HasDefaultValue flag of its own; a null DefaultValue stands for "no
        // default", so the value is copied only when HasDefaultValue is set.
        Parameters = method.Parameters.Select(p => new ParameterDto { Name = p.Name, Type = p.Type, DefaultValue = p.HasDefaultValue ? p.DefaultValue : null }).ToList();
    }
    public Method ToLogic() => new()
    {
        Name       = Name,
        ReturnType = ReturnType,
        Visibility = Visibility,
        Parameters = Parameters?.Select(p => new Parameter { Name = p.Name, Type = p.Type, HasDefaultValue = p.DefaultValue != null, DefaultValue = p.DefaultValue ?? "" }).ToList() ?? new()
    };
}

public class ParameterDto
{
    public string Name { get; set; } = null!;
    public string Type { get; set; } = null!;
    public string? DefaultValue { get; set; }
}

public class PropertyDto
{
    public string Name { get; set; } = null!;
    public string Type { get; set; } = null!;
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Visibility Visibility { get; set; }

    public PropertyDto() { }
    public PropertyDto(Property property)
    {
        Name       = property.Name;
        Type       = property.Type;
        Visibility = property.Visibility;
    }
    public Property ToLogic() => new() { Name = Name, Type = Type, Visibility = Visibility };
}
