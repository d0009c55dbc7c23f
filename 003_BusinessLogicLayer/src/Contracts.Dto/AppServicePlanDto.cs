/*
 * Describes an app service plan by name, location, id and SKU name, all defaulting to empty
 * strings.
 */
namespace Contracts.Dto;

public class AppServicePlanDto
{
    public string Name { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public string SkuName { get; set; } = string.Empty;
}
