namespace Contracts.Dto
{
    /// <summary>
    /// DTO representing an Azure Resource Group
    /// </summary>
    public class ResourceGroupDto
    {
        /// <summary>
        /// The name of the resource group
        /// </summary>
        public string ResourceGroupName { get; set; } = string.Empty;

        /// <summary>
        /// The Azure region/location of the resource group
        /// </summary>
        public string Location { get; set; } = string.Empty;

        /// <summary>
        /// The Azure resource ID of the resource group
        /// </summary>
        public string Id { get; set; } = string.Empty;
    }
}
