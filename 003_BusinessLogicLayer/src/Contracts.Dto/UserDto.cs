namespace Contracts.Dto;

/// <summary>A user as the cloud's UserManager hands it out.</summary>
public class UserDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string GiteaUsername { get; set; } = string.Empty;
}
