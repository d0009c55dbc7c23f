/*
 * Describes an app service: name, URL and publish profile XML, which may be null, plus its plan's
 * id, name and SKU, which default to empty.
 */
namespace Contracts.Dto;

public class AppServiceInfoDto
{
    public string? Name { get; set; }
    public string? Url { get; set; }
    public string? PublishProfileXml { get; set; }
    public string AppServicePlanId { get; set; } = string.Empty;
    public string AppServicePlanName { get; set; } = string.Empty;
    public string AppServicePlanSku { get; set; } = string.Empty;
}
