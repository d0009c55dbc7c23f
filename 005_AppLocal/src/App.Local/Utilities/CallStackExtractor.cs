/*
 * Builds call trees from a semantic architecture model, starting at manager methods.
 * ExtractAllManagerCallStacks runs ExtractCallStack for every method of every manager.
 * ExtractCallStack finds the entry method by name and passes it to BuildStackFrameRecursive, which
 * follows each method's CalledMethods into the model's managers, engines, accessors and utilities.
 * One visited set, shared through the whole walk, holds the ids on the current path so that cycles
 * stop.
 */
using Contracts.Domain.Logic.SemanticModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Services.App.Local.Utilities
{
    public static class CallStackExtractor
    {
        // Entry point: Extract call stack for each manager that has methods
        public static List<SemanticCallStack> ExtractAllManagerCallStacks(SemanticArchitectureModel model)
        {
            var results = new List<SemanticCallStack>();

            foreach (var manager in model.Managers)
            {
                foreach (var method in manager.Methods)
                {
                    // When two methods on a manager share a name, both iterations resolve to the
                    // first one, so its stack is added twice.
                    var stack = ExtractCallStack(model, manager.Name, method.Name);
                    if (stack != null)
                        results.Add(stack);
                }
            }

            return results;
        }

        // Build a call stack for a specific manager/method entry point
        public static SemanticCallStack ExtractCallStack(
            SemanticArchitectureModel model,
            string managerName,
            string methodName)
        {
            // Lookups match the exact name and take the first match, returning null when nothing
            // matches.
            var manager = model.Managers.FirstOrDefault(m => m.Name == managerName);
            if (manager == null) return null;

            var method = manager.Methods.FirstOrDefault(m => m.Name == methodName);
            if (method == null) return null;

            var visited = new HashSet<string>();
            var rootFrame = BuildStackFrameRecursive(manager, method, model, visited);

            return new SemanticCallStack
            {
                EntryPointManager = manager.Name,
                EntryPointMethod = method.Name,
                RootFrame = rootFrame
            };
        }

        // Recursive method to build stack frames
        private static CallStackFrame BuildStackFrameRecursive(
            object artifact,
            SemanticMethod method,
            SemanticArchitectureModel model,
            HashSet<string> visited)
        {
            // These labels are the same strings that OwnerType is switched on below, so a frame's
            // type and a call's target type line up.
            string type = artifact switch
            {
                SemanticManager => "Manager",
                SemanticEngine => "Engine",
                SemanticAccessor => "Accessor",
                SemanticUtility => "Utility",
                _ => "Unknown"
            };

            string name = artifact switch
            {
                SemanticManager m => m.Name,
                SemanticEngine e => e.Name,
                SemanticAccessor a => a.Name,
                SemanticUtility u => u.Name,
                _ => "Unknown"
            };

            // For example, method Run on engine Core gives "Engine|Core|Run". Overloads share an
            // id because parameters are not part of it.
            string id = $"{type}|{name}|{method.Name}";
            // Returning null here makes the caller skip this child, so a call back into a method
            // already on the path adds no frame.
            if (visited.Contains(id)) // prevent recursion
                return null;

            visited.Add(id);

            var frame = new CallStackFrame
            {
                ArtifactType = type,
                ArtifactName = name,
                MethodName = method.Name,
                SourceText = method.SourceText
            };

            // Step deeper only via explicit cross-artifact calls
            foreach (var call in method.CalledMethods)
            {
                // Find target artifact by OwnerType and OwnerName from MethodCallReference
                var targetList = call.OwnerType switch
                {
                    "Manager" => model.Managers,
                    "Engine" => model.Engines,
                    "Accessor" => model.Accessors,
                    "Utility" => model.Utilities,
                    _ => Enumerable.Empty<object>()
                };

                // dynamic lets the four differently typed lists be searched by Name in one
                // expression. An unknown OwnerType yields an empty list, so nothing is found.
                var targetArtifact = targetList.Cast<dynamic>()
                                               .FirstOrDefault(a => a.Name == call.OwnerName);

                if (targetArtifact != null)
                {
                    // If Methods is not a sequence of SemanticMethod, the cast gives null and the
                    // ?. below skips the call.
                    var targetMethods = targetArtifact.Methods as IEnumerable<SemanticMethod>;

                    var calledMethod = targetMethods?.FirstOrDefault(m => m.Name == call.MethodName);
                    if (calledMethod != null)
                    {
                        // Recursive step: build child frames
                        if (BuildStackFrameRecursive(targetArtifact, calledMethod, model, visited) is CallStackFrame childFrame)
                        {
                            frame.Children.Add(childFrame);
                        }
                    }
                }
                // otherwise, ignore unknown calls
            }

            // Removing the id after the children are built lets a method appear again in sibling
            // branches. If A calls B and C and both call D, then D is listed under both, but in
            // A→B→A the second A is dropped.
            visited.Remove(id);
            return frame;
        }
    }
}
