using System.Collections.Concurrent;
using Contracts.Domain.Logic.SemanticModel;
using App.Local.Engines;

namespace App.Local.Utilities
{
    /// <summary>
    /// Caches parsed source artifacts per project in a static context.
    /// </summary>
    public static class SemanticModelCache
    {
        private static readonly ConcurrentDictionary<string, (CSharpParseArtifacts CsArtifacts, TypeScriptParseArtifacts TsArtifacts)> _cache =
            new ConcurrentDictionary<string, (CSharpParseArtifacts CsArtifacts, TypeScriptParseArtifacts TsArtifacts)>();

        /// <summary>
        /// Adds or updates the cached artifacts for the project.
        /// </summary>
        /// <param name="projectName">unique project name</param>
        /// <param name="csArtifacts">C# source artifacts</param>
        /// <param name="tsArtifacts">Type Script source artifacts</param>
        public static void Set(
            string projectName,
            CSharpParseArtifacts csArtifacts,
            TypeScriptParseArtifacts tsArtifacts)
        {
            _cache[projectName] = (csArtifacts, tsArtifacts);
        }

        /// <summary>
        /// Composes the semantic model for the specified project from its cached artifacts.
        /// </summary>
        /// <param name="projectName">unique project name</param>
        /// <param name="semanticEngine">semantic composition engine instance to use for composition</param>
        /// <returns>composed semantic architecture model</returns>
        public static SemanticArchitectureModel GetSemanticModel(
            string projectName,
            SemanticCompositionEngine semanticEngine)
        {
            if (!TryGet(projectName, out var csArtifacts, out var tsArtifacts))
            {
                throw new KeyNotFoundException($"No cached semantic model for project '{projectName}'");
            }

            return semanticEngine.Compose(csArtifacts, tsArtifacts);
        }

        /// <summary>
        /// Gets the parsed CS Artifacts and TypeScript artifacts for the specified project.
        /// </summary>
        /// <param name="projectName">unique project name</param>
        /// <param name="csArtifacts">C# source artifacts</param>
        /// <param name="tsArtifacts">Type Script source artifacts</param>
        /// <returns>True if artifacts were found, false otherwise</returns>
        public static bool TryGet(
            string projectName,
            out CSharpParseArtifacts csArtifacts,
            out TypeScriptParseArtifacts tsArtifacts)
        {
            if (_cache.TryGetValue(projectName, out var value))
            {
                csArtifacts = value.CsArtifacts;
                tsArtifacts = value.TsArtifacts;
                return true;
            }

            csArtifacts = null;
            tsArtifacts = null;
            return false;
        }
    }
}
