namespace Contracts.Dto.Environments;

/// <summary>What an engine's environment step did: the progress items it reports, whether it succeeded, and what it made.</summary>
public class EnvironmentStepResultDto<T>
{
    public List<EnvironmentOperationProgressDto> EnvironmentOperationProgressDtos { get; set; } = new();
    public bool Success { get; set; }
    public T? Result { get; set; }
}

/// <summary>An Azure resource made for an environment (the App Service plan's id, where there is one).</summary>
public class ProvisionResourceGroupResultDto
{
    public string? AzureServicePlanId { get; set; }
}

/// <summary>A Supabase project made for an environment: the project, its API keys and its database password.</summary>
public class CreatedSupabaseProjectDto
{
    public SupabaseProjectInfoDto Project { get; set; } = new();
    public List<SupabaseApiKeyDto> ApiKeys { get; set; } = new();
    public string DatabasePassword { get; set; } = string.Empty;
}

public class SupabaseProjectInfoDto
{
    public string Ref { get; set; } = string.Empty;
    public SupabaseDatabaseDto Db { get; set; } = new();
}

public class SupabaseDatabaseDto
{
    /// <summary>The database's connection over IPv4 (Supabase's connection pooler).</summary>
    public SupabaseConnectionDto V4 { get; set; } = new();
}

public class SupabaseConnectionDto
{
    public string ConnectionString { get; set; } = string.Empty;
}

/// <summary>One of a Supabase project's API keys: its name, type (legacy, publishable or secret), the role it signs as, and the key.</summary>
public class SupabaseApiKeyDto
{
    public string? Name { get; set; }
    public string? Type { get; set; }
    public string? Role { get; set; }
    public string ApiKey { get; set; } = string.Empty;
}
