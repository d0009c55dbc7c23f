namespace Contracts.Domain.Enums;

/// <summary>
/// Where a project's configuration value lives: react-app/.env or Services/App.Api/appsettings.json.
/// </summary>
public enum ConfigType
{
    EnvSettings,
    AppSettings,
    Client = EnvSettings,
    Server = AppSettings,
    Variable = EnvSettings,
    Secret = AppSettings
}

public enum ConfigDiffOperation
{
    AddConfig,
    EditConfig,
    DeleteConfig
}

public enum AgentType
{
    Coding
}
