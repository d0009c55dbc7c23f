/*
 * Merges parsed C# and TypeScript artifacts into one architecture model and answers queries
 * against that model. Compose indexes every artifact kind by name, fills in the missing owner kind
 * of each recorded call, and drops calls whose target method cannot be found. It does this by
 * changing the passed-in artifact objects, then returns a model that holds those same collections.
 * The other three methods only read a model: a grouped name list, the methods of one C# artifact,
 * and the source text read from an artifact's recorded file path.
 */
using Contracts.Domain.Logic.SemanticModel;
using Contracts.Dto;

namespace App.Local.Engines
{
    public class SemanticCompositionEngine
    {
        /// <summary>
        /// Must run before the query methods if they are to see resolved calls, because resolution
        /// happens only here. Contracts, enums and database entities are passed through but never
        /// indexed, so any call aimed at them is removed.
        /// </summary>
        public SemanticArchitectureModel Compose(CSharpParseArtifacts csArtifacts, TypeScriptParseArtifacts tsArtifacts)
        {
            // 1. Index CSharp artifacts by name
            var managerLookup = csArtifacts.Managers.ToDictionary(m => m.Name);
            // ToDictionary throws on a duplicate name within one kind, so each kind must hold
            // unique names. The same name may still appear in two different kinds.
            var engineLookup = csArtifacts.Engines.ToDictionary(e => e.Name);
            var accessorLookup = csArtifacts.Accessors.ToDictionary(a => a.Name);
            var utilityLookup = csArtifacts.Utilities.ToDictionary(u => u.Name);

            // 2. Index TypeScript artifacts by name
            var viewLookup = tsArtifacts.Views.ToDictionary(v => v.Name);
            var componentLookup = tsArtifacts.Components.ToDictionary(c => c.Name);
            var storeLookup = tsArtifacts.Stores.ToDictionary(s => s.Name);

            // These name sets let ResolveCalledMethods test membership without fetching the
            // artifact itself.
            var managerNames = managerLookup.Keys.ToHashSet();
            var engineNames = engineLookup.Keys.ToHashSet();
            var accessorNames = accessorLookup.Keys.ToHashSet();
            var utilityNames = utilityLookup.Keys.ToHashSet();
            var viewNames = viewLookup.Keys.ToHashSet();
            var componentNames = componentLookup.Keys.ToHashSet();
            var storeNames = storeLookup.Keys.ToHashSet();

            // Finds the owner by name alone, trying managers, engines, accessors, utilities,
            // views, components and stores in that order and stopping at the first kind that holds
            // the name. If "Order" is both a manager and a store, only the manager's methods are
            // searched. Methods match by exact name, so any overload counts.
            bool MethodExists(string ownerType, string ownerName, string methodName)
            {
                if (managerLookup.TryGetValue(ownerName, out var manager))
                    return manager.Methods.Any(mm => mm.Name == methodName);
                if (engineLookup.TryGetValue(ownerName, out var engine))
                    return engine.Methods.Any(mm => mm.Name == methodName);
                if (accessorLookup.TryGetValue(ownerName, out var accessor))
                    return accessor.Methods.Any(mm => mm.Name == methodName);
                if (utilityLookup.TryGetValue(ownerName, out var utility))
                    return utility.Methods.Any(mm => mm.Name == methodName);
                // Views and components expose Functions rather than Methods.
                if (viewLookup.TryGetValue(ownerName, out var view))
                    return view.Functions.Any(mm => mm.Name == methodName);
                if (componentLookup.TryGetValue(ownerName, out var component))
                    return component.Functions.Any(mm => mm.Name == methodName);
                // For stores, only mutators count as callable. A name found in no kind returns
                // false.
                return storeLookup.TryGetValue(ownerName, out var store) && store.Mutators.Any(mm => mm.Name == methodName);
            }

            // Each call object is updated in place, and then the method's CalledMethods is
            // replaced by a new filtered list.
            void ResolveCalledMethods(IEnumerable<SemanticMethod> methods, string artifactType)
            {
                foreach (var method in methods)
                {
                    foreach (var call in method.CalledMethods)
                    {
                        // Only a blank or "Unknown" owner kind is filled in. A kind the parser
                        // already set is kept as it is and is not checked against the lookups.
                        if (string.IsNullOrEmpty(call.OwnerType) || call.OwnerType == "Unknown")
                        {
                            // The first set that contains the owner name decides the kind, in the
                            // same order that MethodExists searches.
                            if (managerNames.Contains(call.OwnerName))
                                call.OwnerType = "Manager";
                            else if (engineNames.Contains(call.OwnerName))
                                call.OwnerType = "Engine";
                            else if (accessorNames.Contains(call.OwnerName))
                                call.OwnerType = "Accessor";
                            else if (utilityNames.Contains(call.OwnerName))
                                call.OwnerType = "Utility";
                            else if (viewNames.Contains(call.OwnerName))
                                call.OwnerType = "View";
                            else if (componentNames.Contains(call.OwnerName))
                                call.OwnerType = "Component";
                            else if (storeNames.Contains(call.OwnerName))
                                call.OwnerType = "Store";
                            else
                                call.OwnerType = "Unknown";
                        }
                    }

                    // Example: a call to OrderManager.Place is kept, with owner kind "Manager",
                    // when a manager named OrderManager has a method Place. A call to
                    // Logger.Write, where Logger is in no set, becomes "Unknown" and is dropped
                    // here.
                    method.CalledMethods = method.CalledMethods
                        .Where(r => MethodExists(r.OwnerType, r.OwnerName, r.MethodName))
                        .ToList();
                }
            }

            // 3. Resolve CalledMethods owners and keep only calls to known methods
            foreach (var manager in csArtifacts.Managers)
                ResolveCalledMethods(manager.Methods, "Manager");
            // Every kind is resolved against the same lookups, so a TypeScript function can keep a
            // call to a C# artifact, and the reverse.
            foreach (var engine in csArtifacts.Engines)
                ResolveCalledMethods(engine.Methods, "Engine");
            foreach (var accessor in csArtifacts.Accessors)
                ResolveCalledMethods(accessor.Methods, "Accessor");
            foreach (var utility in csArtifacts.Utilities)
                ResolveCalledMethods(utility.Methods, "Utility");
            foreach (var view in tsArtifacts.Views)
                ResolveCalledMethods(view.Functions, "View");
            foreach (var component in tsArtifacts.Components)
                ResolveCalledMethods(component.Functions, "Component");
            // Stores are resolved through their mutators, matching what MethodExists accepts for
            // them.
            foreach (var store in tsArtifacts.Stores)
                ResolveCalledMethods(store.Mutators, "Store");

            // 4. Build unified architecture model
            return new SemanticArchitectureModel
            {
                Managers = csArtifacts.Managers,
                Engines = csArtifacts.Engines,
                Accessors = csArtifacts.Accessors,
                Utilities = csArtifacts.Utilities,
                Contracts = csArtifacts.Contracts,
                Enums = csArtifacts.Enums,

                Views = tsArtifacts.Views,
                Components = tsArtifacts.Components,
                Stores = tsArtifacts.Stores,

                DatabaseEntities = csArtifacts.DatabaseEntities
            };
        }

        /// <summary>
        /// Always returns ten groups in a fixed order, one per artifact kind. A kind with no
        /// artifacts still appears, with an empty list.
        /// </summary>
        public GetSolutionMacroSummaryResponseDto BuildSolutionMacroSummary(SemanticArchitectureModel model)
        {
            var groups = new List<ArtifactTypeSummaryDto>
            {
                new ArtifactTypeSummaryDto { ArtifactType = "Manager", Artifacts = model.Managers.Select(m => new ArtifactSummaryDto { Name = m.Name, Description = m.Description }).ToList() },
                new ArtifactTypeSummaryDto { ArtifactType = "Engine", Artifacts = model.Engines.Select(e => new ArtifactSummaryDto { Name = e.Name, Description = e.Description }).ToList() },
                new ArtifactTypeSummaryDto { ArtifactType = "Accessor", Artifacts = model.Accessors.Select(a => new ArtifactSummaryDto { Name = a.Name, Description = a.Description }).ToList() },
                new ArtifactTypeSummaryDto { ArtifactType = "Utility", Artifacts = model.Utilities.Select(u => new ArtifactSummaryDto { Name = u.Name, Description = u.Description }).ToList() },
                new ArtifactTypeSummaryDto { ArtifactType = "Store", Artifacts = model.Stores.Select(s => new ArtifactSummaryDto { Name = s.Name, Description = s.Description }).ToList() },
                new ArtifactTypeSummaryDto { ArtifactType = "View", Artifacts = model.Views.Select(v => new ArtifactSummaryDto { Name = v.Name, Description = v.Description }).ToList() },
                new ArtifactTypeSummaryDto { ArtifactType = "Component", Artifacts = model.Components.Select(c => new ArtifactSummaryDto { Name = c.Name, Description = c.Description }).ToList() },
                new ArtifactTypeSummaryDto { ArtifactType = "Contract", Artifacts = model.Contracts.Select(c => new ArtifactSummaryDto { Name = c.Name, Description = c.Description }).ToList() },
                new ArtifactTypeSummaryDto { ArtifactType = "Enum", Artifacts = model.Enums.Select(e => new ArtifactSummaryDto { Name = e.Name, Description = e.Description }).ToList() },
                new ArtifactTypeSummaryDto { ArtifactType = "DatabaseEntity", Artifacts = model.DatabaseEntities.Select(de => new ArtifactSummaryDto { Name = de.Name, Description = de.Description }).ToList() }
            };

            return new GetSolutionMacroSummaryResponseDto { ArtifactGroups = groups };
        }

        /// <summary>
        /// Only the four C# service kinds have method lists here. Views, components, stores,
        /// contracts, enums, database entities and unknown types all give an empty list.
        /// </summary>
        public GetArtifactMethodSummariesResponseDto GetArtifactMethodSummaries(SemanticArchitectureModel model, string artifactType, string artifactName)
        {
            // An unmatched name makes the null-conditional chain produce null. Matching is exact
            // and case-sensitive, and the first artifact with that name wins.
            List<ArtifactMethodSummaryDto>? methods = artifactType switch
            {
                "Manager" => model.Managers.FirstOrDefault(m => m.Name == artifactName)?.Methods.Select(m => new ArtifactMethodSummaryDto { Name = m.Name, Description = m.Description }).ToList(),
                "Engine" => model.Engines.FirstOrDefault(e => e.Name == artifactName)?.Methods.Select(m => new ArtifactMethodSummaryDto { Name = m.Name, Description = m.Description }).ToList(),
                "Accessor" => model.Accessors.FirstOrDefault(a => a.Name == artifactName)?.Methods.Select(m => new ArtifactMethodSummaryDto { Name = m.Name, Description = m.Description }).ToList(),
                "Utility" => model.Utilities.FirstOrDefault(u => u.Name == artifactName)?.Methods.Select(m => new ArtifactMethodSummaryDto { Name = m.Name, Description = m.Description }).ToList(),
                _ => new List<ArtifactMethodSummaryDto>()
            };

            // Callers always receive a list, never null.
            return new GetArtifactMethodSummariesResponseDto { Methods = methods ?? new List<ArtifactMethodSummaryDto>() };
        }

        /// <summary>
        /// Reads the file from disk on every call. Nothing is cached in the model.
        /// </summary>
        public GetArtifactSourceResponseDto GetArtifactSource(SemanticArchitectureModel model, string artifactType, string artifactName)
        {
            // Covers all ten kinds from the macro summary. An unrecognised type gives null.
            string? filePath = artifactType switch
            {
                "Manager" => model.Managers.FirstOrDefault(m => m.Name == artifactName)?.FilePath,
                "Engine" => model.Engines.FirstOrDefault(e => e.Name == artifactName)?.FilePath,
                "Accessor" => model.Accessors.FirstOrDefault(a => a.Name == artifactName)?.FilePath,
                "Utility" => model.Utilities.FirstOrDefault(u => u.Name == artifactName)?.FilePath,
                "Store" => model.Stores.FirstOrDefault(s => s.Name == artifactName)?.FilePath,
                "View" => model.Views.FirstOrDefault(v => v.Name == artifactName)?.FilePath,
                "Component" => model.Components.FirstOrDefault(c => c.Name == artifactName)?.FilePath,
                "Contract" => model.Contracts.FirstOrDefault(c => c.Name == artifactName)?.FilePath,
                "Enum" => model.Enums.FirstOrDefault(e => e.Name == artifactName)?.FilePath,
                "DatabaseEntity" => model.DatabaseEntities.FirstOrDefault(de => de.Name == artifactName)?.FilePath,
                _ => null
            };

            string sourceCode = string.Empty;
            // A missing artifact, an empty path or a file that no longer exists all give an empty
            // SourceCode rather than an error. The read itself can still throw on I/O failures
            // such as denied access.
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                sourceCode = File.ReadAllText(filePath);
            }

            // The requested type and name are echoed back unchanged, even when nothing was found.
            return new GetArtifactSourceResponseDto { ArtifactType = artifactType, ArtifactName = artifactName, SourceCode = sourceCode };
        }
    }
}
