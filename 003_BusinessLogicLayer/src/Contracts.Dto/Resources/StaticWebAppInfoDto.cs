/*
 * Static web app name, URL, deployment token and SKU, each nullable.
 */
namespace Contracts.Dto
{
    public class StaticWebAppInfoDto
    {
        public string? Name { get; set; }
        public string? Url { get; set; }
        public string? DeploymentToken { get; set; }
        public string? Sku { get; set; }
    }
}
