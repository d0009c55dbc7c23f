/*
 * Holds a project's named configuration values. The two ConfigValue constructors differ only in
 * that the short one leaves SecretId and Description null and stores its sensitivity flag in
 * IsSecret.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Database;

/// <summary>
/// A project as the cloud's ProjectManager.GetProjectFull answers it, with the configuration values it keeps.
/// </summary>
public class Project
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<ConfigValue> ConfigValues { get; set; } = new();
}

public class ConfigValue
{
    public ConfigValue() { }

    public ConfigValue(string name, ConfigType type, string? value, bool isSecret, Guid? secretId, string? description)
    {
        Name = name;
        Type = type;
        Value = value;
        IsSecret = isSecret;
        SecretId = secretId;
        Description = description;
    }

    /// <summary>
    /// Chains to the full constructor, so new ConfigValue("X", ConfigType.Client, "v") gives
    /// IsSecret false, SecretId null and Description null.
    /// </summary>
    public ConfigValue(string Name, ConfigType Type, string? Value, bool IsSensitive = false)
        : this(Name, Type, Value, IsSensitive, null, null) { }

    public string Name { get; set; } = string.Empty;
    public ConfigType Type { get; set; }
    public string? Value { get; set; }
    public bool IsSecret { get; set; }
    public Guid? SecretId { get; set; }
    public string? Description { get; set; }
}
