using System;
using System.Collections.Generic;

namespace Contracts.Dto
{
    public class EnvironmentSummaryDto
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Both lists start empty, so a newly constructed summary has empty collections rather than
        /// null ones.
        /// </summary>
        public List<EnvResourceSummaryDto> Resources { get; set; } = new();
        public int DeployedRangeEnd { get; set; } = 0; // Last deployed task index in the list
        public Guid? LastDeployedTaskId { get; set; } // Last deployed task GUID
        public string? IssueMessage { get; set; } // Issue message for the environment
        public string? AzureStaticWebAppUrl { get; set; } = null; // URL of the Azure Static Web App, if applicable
        public List<Guid> DeployableTaskIds { get; set; } = new(); // Task IDs eligible for deployment preview
    }
}
