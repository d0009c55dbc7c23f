/*
 * Carries a project's full detail: identifiers, names, review mode, repository and resource group
 * names, project-level config values, an optional flavor and a list of environment records. Each
 * ProjectEnvironmentDto gathers one named environment's commit, branch, Supabase, App Service and
 * Static Web App settings, with its own config values.
 */
using System;
using System.Collections.Generic;
using Contracts.Domain;

namespace Contracts.Dto
{
    public class ProjectFullDto
    {
        public Guid Id { get; set; }
        public Guid WorkspaceId { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, whereas Name defaults to empty.
        /// </summary>
        public string? UserFriendlyName { get; set; }
        public string Description { get; set; } = string.Empty;
        public bool ReviewModeEnabled { get; set; }
        public string GiteaRepoName { get; set; } = string.Empty;
        public string GiteaRepoOwner { get; set; } = string.Empty;
        public string AzureResourceGroupName { get; set; } = string.Empty;
        /// <summary>
        /// Project-wide values; each environment keeps a separate list in
        /// ProjectEnvironmentDto.ConfigValues.
        /// </summary>
        public List<ConfigValueDto> ConfigValues { get; set; } = new();
        public List<ProjectEnvironmentDto> Environments { get; set; } = new();
        public ProjectFlavorDto? Flavor { get; set; }
    }

    public class ProjectEnvironmentDto
    {
        public string Name { get; set; } = string.Empty;
        public string CommitSha { get; set; } = string.Empty;

        // Gitea
        public string GiteaBranchName { get; set; } = string.Empty;

        // Supabase
        public string SupabaseProjectName { get; set; } = string.Empty;
        public string SupabaseProjectRef { get; set; } = string.Empty;
        /// <summary>
        /// A string, not a number, defaulting to empty like the other Supabase members.
        /// </summary>
        public string SupabasePort { get; set; } = string.Empty;
        public string SupabaseHost { get; set; } = string.Empty;

        // Azure App Service
        public string AzureAppServicePlanId { get; set; } = string.Empty;
        public string AzureAppServicePlanName { get; set; } = string.Empty;
        public string AzureAppServicePlanSku { get; set; } = string.Empty;
        public string AzureAppServiceName { get; set; } = string.Empty;
        public string AzureAppServiceUrl { get; set; } = string.Empty;
        /// <summary>
        /// Stays Guid.Empty until an identifier is assigned.
        /// </summary>
        public Guid AzureAppServicePublishProfileId { get; set; } = Guid.Empty;

        // Azure Static Web App
        public string AzureStaticWebAppName { get; set; } = string.Empty;
        public string AzureStaticWebAppUrl { get; set; } = string.Empty;
        public string AzureStaticWebAppSku { get; set; } = string.Empty;
        /// <summary>
        /// Like the publish profile id, Guid.Empty until assigned.
        /// </summary>
        public Guid AzureStaticWebAppDeploymentTokenId { get; set; } = Guid.Empty;
        /// <summary>
        /// Defaults to empty, unlike the nullable IssueMessage on EnvironmentSummaryDto.
        /// </summary>
        public string IssueMessage { get; set; } = string.Empty;

        public List<ConfigValueDto> ConfigValues { get; set; } = new();
    }
}
