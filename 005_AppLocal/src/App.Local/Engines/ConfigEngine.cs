/*
 * Keeps a project's configuration in step across the cloud project record and the local working
 * copy. SaveOrUpdateConfigValue round-trips the full project through the cloud service to change
 * one server value. The file methods write AppSettings keys into the "AppConfiguration" section of
 * appsettings.json and EnvSettings keys into react-app/.env. For AppSettings keys they also add or
 * remove a matching string property in the AppConfiguration C# class, rewriting that source file
 * through a Roslyn syntax tree. UpdateConfigValue and ApplyProjectAndTaskConfigOverlay combine
 * these steps, while GetAllConfigs reads both files back into a flat list.
 */
using Contracts.Domain.Database;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Dto;
using Contracts.Dto.Environments;
using App.Local.Accessors;
using App.Local.Utilities.Helpers;
using System.Text.Json;
using App.Local.Utilities.I18n;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace App.Local.Engines
{
    /// <summary>
    /// All paths are built from the projectRoot argument, so one instance can serve any number of
    /// project folders; the instance keeps no state between calls.
    /// </summary>
    public class ConfigEngine(FileSystemAccessor fileSystemAccessor, AzureSdkAccessor azureSdkAccessor, LocalSupabaseApiAccessor supabaseApiAccessor, LocalizerFactory localizerFactory, CloudServiceAccessor cloudServiceAccessor)
    {
        private readonly FileSystemAccessor _fileSystemAccessor = fileSystemAccessor;
        private readonly AzureSdkAccessor _azureSdkAccessor = azureSdkAccessor;
        private readonly LocalSupabaseApiAccessor _supabaseApiAccessor = supabaseApiAccessor;
        /// <summary>
        /// The localizer factory is used only to build the error message for unsupported config
        /// types in SetConfigValueInFiles.
        /// </summary>
        private readonly LocalizerFactory _localizerFactory = localizerFactory;

        /// <summary>Sets a server config value of the project's environment in the cloud's record, adding it when it is not there yet.</summary>
        public async Task SaveOrUpdateConfigValue(Guid projectId, string environmentName, string name, string? value, bool isSecret, bool isSetup)
        {
            // The whole project is fetched and later sent back whole, so the update is a
            // read-modify-write of the full ProjectFullDto rather than a single-value patch.
            var project = await cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>("ProjectManager", "GetProjectFull", new ProjectIdDto { ProjectId = projectId });
            // First throws InvalidOperationException when no environment matches environmentName,
            // so an unknown name aborts before anything is sent.
            var environment = project.Environments.First(e => e.MatchesEnvironment(environmentName));
            await environment.SetConfigValueAsync(name, ConfigType.Server, value, isSecret);
            // The entry is found again by name and Server type to set IsSetup; if no such entry is
            // present, First throws and the project is not saved.
            environment.ConfigValues.First(c => c.Name == name && c.Type == ConfigType.Server).IsSetup = isSetup;
            // The OperationResultDto returned by the cloud call is not inspected.
            await cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("ProjectManager", "UpdateProjectInfo", project);
        }

        /// <summary>
        /// Touches only AppConfiguration.cs, not appsettings.json, so it declares the key without
        /// giving it a value.
        /// </summary>
        public void UpsertConfigKeyInFiles(string projectRoot, ConfigValue config)
        {
            // Only process AppSettings configs - skip EnvSettings
            if (config.Type != ConfigType.AppSettings)
            {
                return;
            }
            // The class file is expected at Services/App.Api/AppConfiguration.cs; if it is absent,
            // the helper returns without creating it.
            string appConfigPath = Path.Combine(projectRoot, "Services", "App.Api", "AppConfiguration.cs");
            EnsurePropertyInAppConfigurationClass(appConfigPath, config.Name);
        }

        public void SetConfigValueInFiles(string projectRoot, ConfigValue config, string? value)
        {
            // A localizer is created on every call even though only the default branch uses it.
            var localizer = _localizerFactory.Create();

            switch (config.Type)
            {
                case ConfigType.EnvSettings:
                    {
                        string envPath = Path.Combine(projectRoot, "react-app", ".env");
                        UpdateEnvFile(envPath, config.Name, value);
                        break;
                    }
                case ConfigType.AppSettings:
                    {
                        string appSettingsPath = Path.Combine(projectRoot, "Services", "App.Api", "appsettings.json");
                        // The value is always stored as a JSON string, whatever the key's intended
                        // type.
                        UpdateAppSettingsUnderAppConfiguration(appSettingsPath, config.Name, value);
                        break;
                    }
                default:
                    throw new NotSupportedException(string.Format(localizer.T(LocalStringKey.Config_UnsupportedType), config.Type));
            }
        }

        /// <summary>
        /// Deletes a config key from local files (.env or appsettings), using same path rules as Upsert/Set.
        /// For AppSettings also removes the property from AppConfiguration class.
        /// </summary>
        public void DeleteConfigKeyFromFiles(string projectRoot, ConfigValue config)
        {
            switch (config.Type)
            {
                case ConfigType.EnvSettings:
                    {
                        string envPath = Path.Combine(projectRoot, "react-app", ".env");
                        // Passing null to the helpers is how a key is removed; the same null
                        // convention applies to the appsettings helper below.
                        UpdateEnvFile(envPath, config.Name, null);
                        break;
                    }
                case ConfigType.AppSettings:
                    {
                        string appSettingsPath = Path.Combine(projectRoot, "Services", "App.Api", "appsettings.json");
                        UpdateAppSettingsUnderAppConfiguration(appSettingsPath, config.Name, null);
                        string appConfigPath = Path.Combine(projectRoot, "Services", "App.Api", "AppConfiguration.cs");
                        RemovePropertyFromAppConfigurationClass(appConfigPath, config.Name);
                        break;
                    }
                default:
                    // Unlike SetConfigValueInFiles, this message is not localized.
                    throw new NotSupportedException($"Config type '{config.Type}' is not supported for local file storage.");
            }
        }

        /// <summary>
        /// Updates a config value locally and automatically manages config key presence based on value.
        /// Values are written to appsettings.json or .env; for AppSettings the AppConfiguration.cs property
        /// is kept when the value is non-null or secret, and removed otherwise.
        /// </summary>
        public void UpdateConfigValue(string projectRoot, ConfigValue config, string? value)
        {
            // Set the config value first (for appsettings and .env files)
            SetConfigValueInFiles(projectRoot, config, value);

            // Only do additional processing for AppSettings configs
            if (config.Type != ConfigType.AppSettings)
            {
                // For .env keys the file write above is the whole job; there is no class property
                // to manage.
                return; // No additional processing needed for EnvSettings
            }

            // Manage the config key presence based on value state
            if (value != null || config.IsSecret)
            {
                // Ensure key is present for non-null values or secrets
                UpsertConfigKeyInFiles(projectRoot, config);
            }
            else
            {
                // Remove key for null values of non-secret configs
                DeleteConfigKeyFromFiles(projectRoot, config);
            }
        }

        /// <summary>
        /// Applies environment-level and task-level config values to local files.
        /// Task configs override environment configs.
        /// Used during local ephemeral environment setup.
        /// </summary>
        public void ApplyProjectAndTaskConfigOverlay(
            string projectRoot,
            IEnumerable<Contracts.Dto.ConfigValueDto>? projectConfigValues,
            IEnumerable<Contracts.Dto.ConfigDiffDto>? taskConfigDiffs)
        {
            // Apply project-level configs first
            if (projectConfigValues != null)
            {
                // Project-level values are written first so the task loop below can overwrite or
                // delete them.
                foreach (var projectConfig in projectConfigValues)
                {
                    // Plain entries with a null value are skipped. Secrets always go through with
                    // a null value, so a secret is never written to disk. Its appsettings key is
                    // removed, but UpdateConfigValue keeps the class property because IsSecret is
                    // set. For an EnvSettings secret, the .env line is removed.
                    if (projectConfig.Value != null || projectConfig.IsSecret)
                    {
                        var config = projectConfig.ToEntity();
                        UpdateConfigValue(projectRoot, config, config.IsSecret ? null : projectConfig.Value);
                    }
                }
            }

            // Apply task-level config overrides (these take precedence over project-level)
            if (taskConfigDiffs != null)
            {
                // Each diff is applied in order, so if several diffs target the same key, the last
                // one wins.
                foreach (var taskConfig in taskConfigDiffs)
                {
                    // Handle both upsert and delete operations
                    if (taskConfig?.Value == null)
                        continue;
                    // A ConfigValue is built by hand from the diff payload so it can feed the same
                    // helpers as project-level entries.
                    var config = new ConfigValue
                    {
                        Name = taskConfig.Value.Name,
                        Type = taskConfig.Value.Type,
                        Value = taskConfig.Value.Value,
                        IsSecret = taskConfig.Value.IsSecret,
                        SecretId = taskConfig.Value.SecretId,
                        Description = taskConfig.Value.Description
                    };

                    if (taskConfig.Operation != ConfigDiffOperation.DeleteConfig)
                    {
                        // Secrets are again written as null. Example: a secret AppSettings diff
                        // clears the appsettings.json key and ensures the class property.
                        string? value = config.IsSecret ? null : taskConfig.Value.Value;
                        if (!config.IsSecret && value == null)
                            continue; // Nothing to set for regular configs when Value is null

                        UpdateConfigValue(projectRoot, config, value);
                    }
                    else
                    {
                        // Fully remove key from local files (.env and/or appsettings)
                        DeleteConfigKeyFromFiles(projectRoot, config);
                    }
                }
            }
        }

        /// <summary>
        /// Entries are appended .env first, then appsettings, with no de-duplication, and every
        /// entry is reported as not secret.
        /// </summary>
        public List<ConfigItemDto> GetAllConfigs(string projectRoot, bool getLocal = false)
        {
            var configs = new List<ConfigItemDto>();

            // Read .env
            var envPath = Path.Combine(projectRoot, "react-app", ".env");
            // A missing .env file adds no entries and raises no error.
            if (File.Exists(envPath))
            {
                var lines = File.ReadAllLines(envPath);
                foreach (var line in lines)
                {
                    // Blank lines and lines whose first non-space character is '#' are skipped.
                    if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#")) continue;
                    var idx = line.IndexOf('=');
                    if (idx > 0)
                    {
                        var key = line.Substring(0, idx).Trim();
                        // Surrounding quotes are not stripped, so KEY="a" yields the value "a"
                        // including the quotes.
                        var value = line.Substring(idx + 1).Trim();
                        configs.Add(new ConfigItemDto
                        {
                            Name = key,
                            Value = value,
                            Type = ConfigType.EnvSettings,
                            IsSecret = false // .env is always public
                        });
                    }
                }
            }

            // Read appsettings as specified by getLocal
            var appSettingsPath = Path.Combine(projectRoot, "Services", "App.Api", getLocal ? "appsettings.Development.json" : "appsettings.json");
            // getLocal switches to appsettings.Development.json, which the write helpers never
            // touch.
            if (File.Exists(appSettingsPath))
            {
                var json = File.ReadAllText(appSettingsPath);
                try
                {
                    // Values deserialize as JsonElement. That is why the section is checked as a
                    // JsonElement object and then re-parsed from its raw text.
                    var root = JsonSerializer.Deserialize<Dictionary<string, object>>(json);
                    if (root != null && root.TryGetValue("AppConfiguration", out var appConfigObj) && appConfigObj is JsonElement appConfigElement && appConfigElement.ValueKind == JsonValueKind.Object)
                    {
                        var appConfigDict = JsonSerializer.Deserialize<Dictionary<string, object>>(appConfigElement.GetRawText());
                        if (appConfigDict != null)
                        {
                            foreach (var kv in appConfigDict)
                            {
                                configs.Add(new ConfigItemDto
                                {
                                    Name = kv.Key,
                                    Value = kv.Value?.ToString(),
                                    Type = ConfigType.AppSettings,
                                    IsSecret = false
                                });
                            }
                        }
                    }
                }
                catch
                {
                    // Ignore parse errors
                }
            }

            return configs;
        }

        #region Local file helpers

        /// <summary>
        /// Missing files are treated as empty and then created by the write. Comments and unrelated
        /// lines are kept in their original order.
        /// </summary>
        private void UpdateEnvFile(string envPath, string key, string? value)
        {
            List<string> lines = File.Exists(envPath) ? [.. File.ReadAllLines(envPath)] : [];
            // Only a line beginning exactly with "KEY=" matches. A line written as "KEY =" is not
            // found, so setting that key appends a second line. Only the first match is updated or
            // removed.
            var idx = lines.FindIndex(l => l.StartsWith(key + "="));
            if (value == null)
            {
                if (idx != -1)
                {
                    // Remove the line
                    lines.RemoveAt(idx);
                }
            }
            else
            {
                var newLine = key + "=" + value;
                if (idx != -1)
                {
                    // Update existing line
                    lines[idx] = newLine;
                }
                else
                {
                    lines.Add(newLine);
                }
            }
            // The whole file is rewritten, even when deleting a key that was not present.
            File.WriteAllLines(envPath, lines);
        }

        private void UpdateAppSettingsUnderAppConfiguration(string appSettingsPath, string key, string? value)
        {
            // A missing file starts as an empty object and is created on write. Invalid JSON
            // throws here; unlike GetAllConfigs, it is not caught.
            var json = File.Exists(appSettingsPath) ? File.ReadAllText(appSettingsPath) : "{}";
            // Other top-level sections stay as JsonElement values and are serialized back
            // unchanged in content.
            var root = JsonSerializer.Deserialize<Dictionary<string, object>>(json) ?? [];
            Dictionary<string, object> appConfigDict;
            if (root.TryGetValue("AppConfiguration", out var appConfigObj) && appConfigObj is JsonElement appConfigElement && appConfigElement.ValueKind == JsonValueKind.Object)
            {
                appConfigDict = JsonSerializer.Deserialize<Dictionary<string, object>>(appConfigElement.GetRawText()) ?? [];
            }
            else
            {
                // If the AppConfiguration section is missing or is not an object, it is replaced
                // by an empty section, so a non-object value there is discarded.
                appConfigDict = [];
            }
            if (value == null)
            {
                appConfigDict.Remove(key);
            }
            else
            {
                appConfigDict[key] = value;
            }
            // The section is written back even when removing an absent key, so a file lacking the
            // section gains an empty one.
            root["AppConfiguration"] = appConfigDict;
            // Indented output replaces the file's original formatting.
            var newJson = JsonSerializer.Serialize(root, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(appSettingsPath, newJson);
        }

        /// <summary>
        /// Does nothing when the file or the class is missing, so calls on projects without this
        /// class are harmless no-ops.
        /// </summary>
        private void EnsurePropertyInAppConfigurationClass(string appConfigPath, string key)
        {
            if (!File.Exists(appConfigPath)) return;
            var fileContent = File.ReadAllText(appConfigPath);
            var tree = CSharpSyntaxTree.ParseText(fileContent);
            var root = tree.GetRoot();
            // Takes the first class named AppConfiguration anywhere in the file, including nested
            // classes.
            var classNode = root.DescendantNodes().OfType<ClassDeclarationSyntax>().FirstOrDefault(c => c.Identifier.Text == "AppConfiguration");
            if (classNode == null) return;

            // Convert config key to a C# identifier (PascalCase)
            string propertyName = ToValidCSharpIdentifier(key);

            // Check if property already exists
            if (classNode.Members.OfType<PropertyDeclarationSyntax>().Any(p => string.Equals(p.Identifier.Text, propertyName, StringComparison.OrdinalIgnoreCase)))
                return;

            // Create new property: { get; set; } = string.Empty;
            var newProperty = SyntaxFactory.PropertyDeclaration(SyntaxFactory.ParseTypeName("string"), SyntaxFactory.Identifier(propertyName))
                .AddModifiers(SyntaxFactory.Token(SyntaxKind.PublicKeyword))
                .AddAccessorListAccessors(
                    SyntaxFactory.AccessorDeclaration(SyntaxKind.GetAccessorDeclaration).WithSemicolonToken(SyntaxFactory.Token(SyntaxKind.SemicolonToken)),
                    SyntaxFactory.AccessorDeclaration(SyntaxKind.SetAccessorDeclaration).WithSemicolonToken(SyntaxFactory.Token(SyntaxKind.SemicolonToken))
                )
                .WithInitializer(SyntaxFactory.EqualsValueClause(
                    SyntaxFactory.LiteralExpression(SyntaxKind.StringLiteralExpression, SyntaxFactory.Literal(string.Empty))
                ))
                .WithSemicolonToken(SyntaxFactory.Token(SyntaxKind.SemicolonToken));

            // Add the property to the class
            var newClass = classNode.AddMembers(newProperty);
            // Syntax trees are immutable, so the edited class is spliced into a new root rather
            // than changed in place.
            var newRoot = root.ReplaceNode(classNode, newClass);

            // Format to a tidy string
            var formatted = newRoot.NormalizeWhitespace(indentation: "    ", eol: "\r\n");

            var formattedString = formatted.ToFullString();
            File.WriteAllText(appConfigPath, formattedString);
        }

        /// <summary>
        /// Shares the same lookup rules as EnsurePropertyInAppConfigurationClass, so a property
        /// added for a key is found again for that key.
        /// </summary>
        private void RemovePropertyFromAppConfigurationClass(string appConfigPath, string key)
        {
            if (!File.Exists(appConfigPath)) return;
            var fileContent = File.ReadAllText(appConfigPath);
            var tree = CSharpSyntaxTree.ParseText(fileContent);
            var root = tree.GetRoot();
            var classNode = root.DescendantNodes().OfType<ClassDeclarationSyntax>().FirstOrDefault(c => c.Identifier.Text == "AppConfiguration");
            // A missing file, class or property leaves the file untouched.
            if (classNode == null) return;

            // Convert config key to a C# identifier (PascalCase)
            string propertyName = ToValidCSharpIdentifier(key);

            // Find the property to remove
            var propertyToRemove = classNode.Members.OfType<PropertyDeclarationSyntax>()
                .FirstOrDefault(p => string.Equals(p.Identifier.Text, propertyName, StringComparison.OrdinalIgnoreCase));
            // Because names are matched case-insensitively after conversion, deleting one key also
            // removes a property that another key maps to.
            if (propertyToRemove == null) return;

            // Remove the property from the class, keeping its surrounding trivia
            var newClass = classNode.RemoveNode(propertyToRemove, SyntaxRemoveOptions.KeepExteriorTrivia);
            // KeepExteriorTrivia keeps comments that sit outside the removed declaration.
            var newRoot = root.ReplaceNode(classNode, newClass);

            // Format to a tidy string
            var formatted = newRoot.NormalizeWhitespace(indentation: "    ", eol: "\r\n");

            var formattedString = formatted.ToFullString();
            File.WriteAllText(appConfigPath, formattedString);
        }

        /// <summary>
        /// Converts a config key (e.g. "MY_CONFIG_VALUE") into a C# identifier (e.g. "MY_CONFIG_VALUE" -> "MYCONFIGVALUE", "my-config" -> "MyConfig").
        /// </summary>
        private static string ToValidCSharpIdentifier(string key)
        {
            // Split on underscores or hyphens, PascalCase each part, join
            var parts = key.Split(['_', '-'], StringSplitOptions.RemoveEmptyEntries);
            // Each part keeps its own casing after the first letter. For example,
            // "MY_CONFIG_VALUE" yields MY, CONFIG and VALUE, which join to "MYCONFIGVALUE".
            var pascal = string.Concat(parts.Select(p => char.ToUpper(p[0]) + p.Substring(1)));
            // Prefix when the result is not a valid identifier
            if (!SyntaxFacts.IsValidIdentifier(pascal))
                pascal = "C_" + pascal; // fallback for weird cases
            // A key made only of separators or an empty key gives "" and then "C_", and "1st_key"
            // gives "1stKey", which becomes "C_1stKey".
            return pascal;
        }

        #endregion
    }
}
