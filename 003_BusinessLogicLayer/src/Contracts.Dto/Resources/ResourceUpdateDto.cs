namespace Contracts.Dto
{
    public class ResourceUpdateDto
    {
        public string ResourceName { get; set; }
        /// <summary>
        /// There is no default, so this is null unless the caller sets it.
        /// </summary>
        public string NewResourceName { get; set; }

        /// <summary>
        /// Optional updated description for the resource. When provided, the
        /// description will be updated to this value. Use null/empty to leave
        /// the existing description unchanged.
        /// </summary>
        public string NewResourceDescription { get; set; }
    }
}
