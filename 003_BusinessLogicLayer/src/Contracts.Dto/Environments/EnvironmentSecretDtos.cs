using Contracts.Domain.Enums;

namespace Contracts.Dto.Environments;

/// <summary>Keeps a secret value of one environment's config key in the cloud (ProjectManager.SetEnvironmentSecretValueAsync).</summary>
public class SetEnvironmentSecretValueRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    public string ConfigKey { get; set; } = string.Empty;
    public ConfigType Type { get; set; }
    public string SecretValue { get; set; } = string.Empty;
}

public class SecretOperationResultDto
{
    public bool Success { get; set; }
}
