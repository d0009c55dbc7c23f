/*
 * Carries a project's configuration, file, Azure and user-story data between layers.
 * ConfigValueDto and UserStoryDto convert both ways with their domain or logic counterparts, and
 * UserTypeDto converts only from its logic type. The remaining types only hold values and do no
 * work of their own.
 */
using Contracts.Domain.Database;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic.SystemContext;

namespace Contracts.Dto;

public class ConfigValueDto
{
    /// <summary>
    /// ConfigDiffDto's default Value is built through this constructor, and it leaves every member
    /// at its default.
    /// </summary>
    public ConfigValueDto() { }

    public ConfigValueDto(string name, ConfigType type, string? value, bool isSecret, Guid? secretId, string? description)
    {
        Name = name;
        Type = type;
        Value = value;
        IsSecret = isSecret;
        SecretId = secretId;
        Description = description;
    }

    public string Name { get; set; } = string.Empty;
    public ConfigType Type { get; set; }
    public string? Value { get; set; }
    public bool IsSecret { get; set; }
    /// <summary>
    /// IsSetup is set by neither constructor nor FromEntity, and ToEntity does not pass it on. It
    /// stays false after a round trip through ConfigValue unless a caller sets it afterwards.
    /// </summary>
    public bool IsSetup { get; set; }
    public Guid? SecretId { get; set; }
    public string? Description { get; set; }

    /// <summary>
    /// Maps member by member through the six-argument constructor, in the same order that ToEntity
    /// passes them back.
    /// </summary>
    public static ConfigValueDto FromEntity(ConfigValue c) => new(c.Name, c.Type, c.Value, c.IsSecret, c.SecretId, c.Description);

    public ConfigValue ToEntity() => new(Name, Type, Value, IsSecret, SecretId, Description);
}

public class ConfigDiffDto
{
    public ConfigDiffOperation Operation { get; set; }
    /// <summary>
    /// Starts as an empty ConfigValueDto, so a freshly created diff never has a null Value.
    /// </summary>
    public ConfigValueDto Value { get; set; } = new();
}

public class ConfigItemDto
{
    public string Name { get; set; } = string.Empty;
    public string? Value { get; set; }
    public ConfigType Type { get; set; }
    public bool IsSecret { get; set; }
    public Guid? SecretId { get; set; }
    public string? Description { get; set; }
}

public class FileContentDto
{
    public string Name { get; set; } = string.Empty;
    public string RelativeFilePath { get; set; } = string.Empty;
    public string? Content { get; set; }
    public int? StartLine { get; set; }
    public int? EndLine { get; set; }
    /// <summary>
    /// TotalLineCount is a plain int, while StartLine and EndLine are nullable, so a result can
    /// carry a count without any range.
    /// </summary>
    public int TotalLineCount { get; set; }
    public bool IsTruncated { get; set; }
    public bool FileExists { get; set; }
    public string? ErrorMessage { get; set; }
}

public class AzureTenantDto
{
    public string TenantId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string DefaultDomain { get; set; } = string.Empty;
    public string TenantCategory { get; set; } = string.Empty;
    public string CountryCode { get; set; } = string.Empty;
    public List<SubscriptionDto> Subscriptions { get; set; } = new();
}

public class FrontEndFileDto
{
    public string Name { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}

public class EnvironmentResourceDto
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Sku { get; set; } = string.Empty;
}

public class UserTypeDto
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Copies only the name and description, and there is no conversion back to UserType.
    /// </summary>
    public static UserTypeDto FromLogic(UserType userType) =>
        new() { Name = userType.Name, Description = userType.Description };
}

public class UserStoryDto
{
    public int Id { get; set; }
    public string? UserTypeName { get; set; }
    public string? Action { get; set; }
    public string? Benefit { get; set; }
    /// <summary>
    /// Declared nullable but starts as an empty list. FromLogic and ToLogic overwrite it with
    /// whatever the other side holds, null included.
    /// </summary>
    public List<string>? AcceptanceCriteria { get; set; } = new();

    public static UserStoryDto FromLogic(UserStory story) =>
        new() { Id = story.Id, UserTypeName = story.UserTypeName, Action = story.Action, Benefit = story.Benefit, AcceptanceCriteria = story.AcceptanceCriteria };

    /// <summary>
    /// The inverse of FromLogic, over the same five members.
    /// </summary>
    public UserStory ToLogic() =>
        new() { Id = Id, UserTypeName = UserTypeName, Action = Action, Benefit = Benefit, AcceptanceCriteria = AcceptanceCriteria };
}
