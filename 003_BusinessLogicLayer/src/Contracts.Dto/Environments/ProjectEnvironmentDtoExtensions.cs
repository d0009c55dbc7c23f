using Contracts.Domain.Enums;

namespace Contracts.Dto;

public static class ProjectEnvironmentDtoExtensions
{
    public static bool MatchesEnvironment(this ProjectEnvironmentDto environment, string environmentName) =>
        string.Equals(environment.Name, environmentName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Sets the environment's config value of that name and type, adding it when it is not there yet.</summary>
    public static Task SetConfigValueAsync(this ProjectEnvironmentDto environment, string configName, ConfigType configType, string? configValue, bool isSecret)
    {
        var config = environment.ConfigValues.FirstOrDefault(c => c.Name == configName && c.Type == configType);
        if (config == null)
            environment.ConfigValues.Add(config = new ConfigValueDto { Name = configName, Type = configType });
        config.Value = configValue;
        config.IsSecret = isSecret;
        return Task.CompletedTask;
    }
}
