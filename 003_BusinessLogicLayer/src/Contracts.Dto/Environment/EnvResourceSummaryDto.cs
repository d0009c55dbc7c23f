/*
 * Summarizes one environment resource; string members default to empty, while the optional ones
 * default to null so unset values stay distinguishable.
 */
using System.Collections.Generic;

namespace Contracts.Dto
{
    public class EnvResourceSummaryDto
    {
        public string Key { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string? Sku { get; set; } = null;
        public List<string>? AllowedSkus { get; set; } = null;
        public bool? Editable { get; set; } = null;
        public string? Provider { get; set; } = null;
        public string? PortalUrl { get; set; }
    }
}
