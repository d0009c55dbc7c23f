namespace Contracts.Dto;

/// <summary>
/// Builds the architecture model of a local project and sends it to the cloud's SystemContextManager.
/// </summary>
public class ReadArchitectureModelRequestDto
{
    public string ProjectName { get; set; }
    public Guid ProjectId { get; set; }
}

public class UpdateArchitectureModelRequestDto
{
    public string ProjectId { get; set; }
    public ArchitectureModelDto ArchitectureModelDto { get; set; }
}

public class StoreGiteaUserTokenRequestDto
{
    public string UserId { get; set; }
    public string Token { get; set; }
}

public class SupabaseTokenDto
{
    public string? Token { get; set; }
}
