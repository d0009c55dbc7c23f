namespace Contracts.Dto;

/// <summary>
/// What LocalMigrationManager.CheckAndApplyMigrationsAsync answers: whether the project is up to date or how far it got.
/// </summary>
public class CheckAndApplyMigrationsResponseDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public bool MigrationsApplied { get; set; }
    public bool AzureReauthRequired { get; set; }
    public Guid? WorkspaceId { get; set; }
    public string? AzureRequiredSubscriptionId { get; set; }
    public List<MigrationNoticeDto> Notices { get; set; } = new();
}

/// <summary>A notice for the user about a migration step that ran (the front end words it from the key).</summary>
public class MigrationNoticeDto
{
    public int Version { get; set; }
    public string Key { get; set; } = string.Empty;
}

public class UpdateProjectVersionRequestDto
{
    public Guid ProjectId { get; set; }
    public int NewVersion { get; set; }
}

public class UpdateProjectConfigValuesRequestDto
{
    public Guid ProjectId { get; set; }
    public List<ConfigValueDto> ConfigValues { get; set; } = new();
}

public class UpdateDeployYmlRequestDto
{
    public Guid ProjectId { get; set; }
    public string DeployYmlContent { get; set; } = string.Empty;
}

public class MigrateViteConfigAndPackageJsonRequestDto
{
    public Guid ProjectId { get; set; }
    public string ViteConfigContent { get; set; } = string.Empty;
}

public class MigrateProjectReadmeRequestDto
{
    public Guid ProjectId { get; set; }
    public string ReadmeContent { get; set; } = string.Empty;
}

public class MigrateApiClientAbortSignalRequestDto
{
    public Guid ProjectId { get; set; }
    public string ApiClientContent { get; set; } = string.Empty;
}

public class MigrateDotnetSdkAlignmentRequestDto
{
    public Guid ProjectId { get; set; }
    public string DeployYmlContent { get; set; } = string.Empty;
    public string GlobalJsonContent { get; set; } = string.Empty;
}
