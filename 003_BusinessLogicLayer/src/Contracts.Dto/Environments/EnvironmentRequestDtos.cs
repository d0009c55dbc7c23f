/*
 * Request and response shapes for an environment's life cycle: provisioning, creating, deploying
 * locally or to a server, deleting, cleaning up, reading its config and deploy output, and
 * changing a resource's SKU. Nearly every request names its target by ProjectId plus
 * EnvironmentName. The types hold no logic; when the JSON omits a field, a bool reads false, a
 * non-nullable string reads empty and a nullable one reads null.
 */
namespace Contracts.Dto.Environments;

public class ProvisionEnvironmentRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    /// <summary>
    /// The database password travels as plain text inside the request object.
    /// </summary>
    public string DatabasePassword { get; set; } = string.Empty;
}

public class CreateEnvironmentRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    public bool DeploySupabase { get; set; }
    public bool DeployToAzureServicePlan { get; set; }
    public bool SkipAzureIfServicePlanMissing { get; set; }
    /// <summary>
    /// Each Deploy* flag has a nullable Existing*Name beside it, so a request can name a resource
    /// to reuse or leave it null; the type does not check that a name comes only together with its
    /// flag.
    /// </summary>
    public string? ExistingAzureServicePlanName { get; set; }
    public bool DeployToAzureAppServer { get; set; }
    public string? ExistingAzureAppServiceName { get; set; }
    public bool DeployToAzureStaticWebApp { get; set; }
    public string? ExistingAzureStaticWebAppName { get; set; }
}

public class DeployEnvironmentLocalRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    /// <summary>
    /// TaskId and BranchToDeployFrom are both optional, and nothing in the type stops a request
    /// from sending both.
    /// </summary>
    public Guid? TaskId { get; set; }
    public string? BranchToDeployFrom { get; set; }
    public bool CreateDesktopElectronBinary { get; set; }
    public bool InitiateSupabaseDeploy { get; set; }
    public bool DeployToAzureStaticWebApp { get; set; }
    public bool DeployToAzureAppServer { get; set; }
    public bool InitiateAzureAppServiceDeploy { get; set; }
    public bool CreateDesktopStartupScript { get; set; }
}

public class DeployEnvironmentServerRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    public Guid? TaskId { get; set; }
}

public class StartDeployEnvironmentResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? BranchName { get; set; }
}

public class DeleteEnvironmentRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    /// <summary>
    /// The five delete flags are independent bools; any combination, including all false, is a
    /// valid request shape.
    /// </summary>
    public bool DeleteSupabase { get; set; }
    public bool DeleteAppServer { get; set; }
    public bool DeleteStaticWebApp { get; set; }
    public bool DeleteResourceGroup { get; set; }
    public bool DeleteEnvironment { get; set; }
}

public class ProjectEnvironmentCleanupRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
}

public class GetEnvironmentConfigRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
}

public class FullEnvironmentInfoDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string EnvironmentName { get; set; } = string.Empty;
    public string CommitSha { get; set; } = string.Empty;
    public string SupabaseProjectName { get; set; } = string.Empty;
    public string SupabaseProjectRef { get; set; } = string.Empty;
    /// <summary>
    /// SupabasePort is a string, like every other field here, so an unknown value is simply empty.
    /// </summary>
    public string SupabasePort { get; set; } = string.Empty;
    public string SupabaseHost { get; set; } = string.Empty;
    public string AzureAppServicePlanName { get; set; } = string.Empty;
    public string AzureAppServicePlanId { get; set; } = string.Empty;
    public string AzureAppServicePlanSku { get; set; } = string.Empty;
    public string AzureAppServiceName { get; set; } = string.Empty;
    public string AzureAppServiceUrl { get; set; } = string.Empty;
    public string AzureStaticWebAppName { get; set; } = string.Empty;
    public string AzureStaticWebAppUrl { get; set; } = string.Empty;
    public string AzureStaticWebAppSku { get; set; } = string.Empty;
    public string IssueMessage { get; set; } = string.Empty;
    /// <summary>
    /// The environment's settings arrive as ConfigValueDto entries, and the list defaults to empty.
    /// </summary>
    public List<ConfigValueDto> ConfigValues { get; set; } = new();
}

public class GetEnvironmentDeployOutputRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
}

public class GetEnvironmentDeployOutputResponseDto
{
    /// <summary>
    /// All three fields are nullable, so a response with no deploy output reads as three nulls.
    /// </summary>
    public string? LocalArtifactOutputPath { get; set; }
    public string? LocalPrimaryArtifactPath { get; set; }
    public string? PrimaryArtifactFileName { get; set; }
}

public class UpdateEnvironmentResourceSkuRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    /// <summary>"static" (the Static Web App) or "appserver" (the App Service plan).</summary>
    public string ResourceKey { get; set; } = string.Empty;
    /// <summary>
    /// Sku is free text; nothing in the type limits it to values the resource accepts.
    /// </summary>
    public string Sku { get; set; } = string.Empty;
}
