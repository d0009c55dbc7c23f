using Contracts.Domain.Logic.SystemContext;

namespace Contracts.Dto;

public class ConfigValueDto
{
    public string Name { get; set; } = string.Empty;
    public string? Value { get; set; }
    public bool IsSecret { get; set; }
}

public class FileContentDto
{
    public string Name { get; set; } = string.Empty;
    public string RelativeFilePath { get; set; } = string.Empty;
    public string? Content { get; set; }
    public int? StartLine { get; set; }
    public int? EndLine { get; set; }
    public int TotalLineCount { get; set; }
    public bool IsTruncated { get; set; }
    public bool FileExists { get; set; }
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

    public static UserTypeDto FromLogic(UserType userType) =>
        new() { Name = userType.Name, Description = userType.Description };
}

public class UserStoryDto
{
    public int Id { get; set; }
    public string? UserTypeName { get; set; }
    public string? Action { get; set; }
    public string? Benefit { get; set; }
    public List<string>? AcceptanceCriteria { get; set; } = new();

    public static UserStoryDto FromLogic(UserStory story) =>
        new() { Id = story.Id, UserTypeName = story.UserTypeName, Action = story.Action, Benefit = story.Benefit, AcceptanceCriteria = story.AcceptanceCriteria };

    public UserStory ToLogic() =>
        new() { Id = Id, UserTypeName = UserTypeName, Action = Action, Benefit = Benefit, AcceptanceCriteria = AcceptanceCriteria };
}
