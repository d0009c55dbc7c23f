/*
 * Builds call trees for manager methods in a semantic architecture model, walking each method's
 * recorded calls across managers, engines, accessors, utilities, views and components. The public
 * methods look up a manager method by name, then gather every view or component function that
 * calls it. Each caller becomes the root of its own stack, with the manager's tree as its single
 * child. With no callers, the stack is rooted at the manager itself. BuildStackFrameRecursive does
 * the walk, sharing one visited set of "Type|Name|Method" keys along the current path so that
 * cycles end instead of recursing forever.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts.Domain.Logic.SemanticModel;

namespace Services.App.Local.Engines
{
    public class CallStackEngine
    {
        /// <summary>
        /// Extracts all call stacks for all managers in the semantic model
        /// </summary>
        public List<SemanticCallStack> ExtractAllManagerCallStacks(SemanticArchitectureModel model)
        {
            var callStacks = new List<SemanticCallStack>();

            // Every manager method yields at least one stack, since its own manager and method are
            // always found. But the lookup is by name, so a second manager or method with a
            // duplicate name resolves to the first one and repeats its stacks.
            foreach (var manager in model.Managers)
            {
                foreach (var method in manager.Methods)
                {
                    var callStack = ExtractCallStacksIncludingFrontend(model, manager.Name, method.Name);
                    if (callStack != null && callStack.Count > 0)
                    {
                        callStacks.AddRange(callStack);
                    }
                }
            }

            return callStacks;
        }

        /// <summary>
        /// Extracts call tree for a specific manager method (first result only)
        /// </summary>
        public SemanticCallStack? ExtractCallStack(SemanticArchitectureModel model, string managerName, string methodName)
        {
            var stacks = ExtractCallStacksIncludingFrontend(model, managerName, methodName);
            // Views are scanned before components, so when callers exist this is the stack for the
            // first calling view function, or else the first component function. Null comes back
            // only when the manager or method name is not found.
            return stacks?.FirstOrDefault();
        }

        /// <summary>
        /// Extracts call tree for a specific manager method, including all frontend artifacts (Views/Components)
        /// that call this method. If multiple frontends use the same manager method, returns multiple stacks.
        /// </summary>
        public List<SemanticCallStack>? ExtractCallStacksIncludingFrontend(SemanticArchitectureModel model, string managerName, string methodName)
        {
            // Returns null rather than an empty list when either name is missing, so callers must
            // check for null as well as for zero results.
            var manager = model.Managers.FirstOrDefault(m => m.Name == managerName);
            if (manager == null) return null;

            var method = manager.Methods.FirstOrDefault(m => m.Name == methodName);
            if (method == null) return null;

            // Find all frontends that call this manager method
            var callingFrontends = new List<(string artifactType, string artifactName, string functionName, SemanticMethod function, object artifact)>();

            // Find View functions that call this method
            foreach (var view in model.Views)
            {
                foreach (var function in view.Functions)
                {
                    // Any adds a function once even if it calls the method several times. Only
                    // calls whose OwnerType is exactly "Manager" count, and the string comparison
                    // is case-sensitive.
                    if (function.CalledMethods.Any(c => c.OwnerType == "Manager" &&
                                                        c.OwnerName == managerName &&
                                                        c.MethodName == methodName))
                    {
                        callingFrontends.Add(("View", view.Name, function.Name, function, view));
                    }
                }
            }

            // Find Component event handlers that call this method
            foreach (var component in model.Components)
            {
                foreach (var function in component.Functions)
                {
                    if (function.CalledMethods.Any(c => c.OwnerType == "Manager" &&
                                                        c.OwnerName == managerName &&
                                                        c.MethodName == methodName))
                    {
                        callingFrontends.Add(("Component", component.Name, function.Name, function, component));
                    }
                }
            }

            // If no frontends found, build a single stack starting from manager
            if (callingFrontends.Count == 0)
            {
                // With an empty visited set, the manager frame cannot hit the cycle check, so
                // RootFrame is never null in this branch.
                var visited = new HashSet<string>();
                var rootFrame = BuildStackFrameRecursive(manager, method, model, visited);

                return new List<SemanticCallStack>
                {
                    new SemanticCallStack
                    {
                        EntryPointManager = manager.Name,
                        EntryPointMethod = method.Name,
                        RootFrame = rootFrame
                    }
                };
            }

            // Build one call stack per frontend
            var callStacks = new List<SemanticCallStack>();

            // The frontend frame is built directly, so its other calls are not followed. Its key
            // seeds the visited set, which means a manager chain that calls back into this same
            // function stops there.
            foreach (var (artifactType, artifactName, functionName, function, artifact) in callingFrontends)
            {
                // Create an abstract frame for the frontend that calls the manager
                var rootFrame = new CallStackFrame
                {
                    ArtifactType = artifactType,
                    ArtifactName = artifactName,
                    MethodName = functionName,
                    SourceText = function.SourceText
                };

                // Then add the manager frame as a child
                var managerFrame = BuildStackFrameRecursive(manager, method, model, new HashSet<string> { $"{artifactType}|{artifactName}|{functionName}" });
                if (managerFrame != null)
                {
                    rootFrame.Children.Add(managerFrame);
                }

                callStacks.Add(new SemanticCallStack
                {
                    EntryPointManager = manager.Name,
                    EntryPointMethod = method.Name,
                    RootFrame = rootFrame
                });
            }

            return callStacks;
        }

        private CallStackFrame? BuildStackFrameRecursive(
            object artifact,
            SemanticMethod method,
            SemanticArchitectureModel model,
            HashSet<string> visited)
        {
            // Determine artifact type and name
            string artifactType;
            string artifactName;
            string methodName;

            // An artifact of any other type gets "Unknown" for both type and name, so all such
            // artifacts share keys that differ only by method name.
            switch (artifact)
            {
                case SemanticManager m:
                    artifactType = "Manager";
                    artifactName = m.Name;
                    break;
                case SemanticEngine e:
                    artifactType = "Engine";
                    artifactName = e.Name;
                    break;
                case SemanticAccessor a:
                    artifactType = "Accessor";
                    artifactName = a.Name;
                    break;
                case SemanticUtility u:
                    artifactType = "Utility";
                    artifactName = u.Name;
                    break;
                case SemanticView v:
                    artifactType = "View";
                    artifactName = v.Name;
                    break;
                case SemanticComponent c:
                    artifactType = "Component";
                    artifactName = c.Name;
                    break;
                default:
                    artifactType = "Unknown";
                    artifactName = "Unknown";
                    break;
            }

            // For example, an Orders manager calling a Pricing engine that calls back to
            // Orders.Place gives keys "Manager|Orders|Place" and then "Engine|Pricing|Calc". The
            // second visit to "Manager|Orders|Place" returns null, so Calc gets no child for it.
            var stackKey = $"{artifactType}|{artifactName}|{method.Name}";

            // Prevent infinite recursion in case of circular dependencies
            if (visited.Contains(stackKey))
            {
                return null;
            }

            visited.Add(stackKey);

            methodName = method.Name;

            var frame = new CallStackFrame
            {
                ArtifactType = artifactType,
                ArtifactName = artifactName,
                MethodName = methodName,
                SourceText = method.SourceText
            };

            // Process all method calls
            foreach (var call in method.CalledMethods)
            {
                // Resolve the called artifact
                IEnumerable<object> targetCollection = call.OwnerType switch
                {
                    "Manager" => model.Managers,
                    "Engine" => model.Engines,
                    "Accessor" => model.Accessors,
                    "Utility" => model.Utilities,
                    "View" => model.Views,
                    "Component" => model.Components,
                    _ => Enumerable.Empty<object>()
                };

                // An unrecognised OwnerType maps to an empty sequence, so calledArtifact is null
                // and the call is skipped. Name is read through dynamic, so it is resolved at run
                // time on whatever type the collection holds.
                var calledArtifact = targetCollection.Cast<dynamic>()
                    .FirstOrDefault(a => a.Name == call.OwnerName);

                // For now, we only match by name since the transformer
                // might not have detailed overload matching information
                var calledMethods = calledArtifact switch
                {
                    SemanticManager m => m.Methods,
                    SemanticEngine e => e.Methods,
                    SemanticAccessor a => a.Methods,
                    SemanticUtility u => u.Methods,
                    SemanticView v => v.Functions,
                    SemanticComponent c => c.Functions,
                    _ => null
                };

                // Overloads are not told apart, so the first method with a matching name is
                // followed even if the call meant another overload.
                var calledMethod = calledMethods?.FirstOrDefault(m => m.Name == call.MethodName);

                // A call whose owner or method is not in the model is dropped silently, with no
                // placeholder frame.
                if (calledArtifact != null && calledMethod != null)
                {
                    var childFrame = BuildStackFrameRecursive(calledArtifact, calledMethod!, model, visited);
                    if (childFrame != null)
                    {
                        frame.Children.Add(childFrame);
                    }
                }
            }

            // Removing the key makes visited track only the current path. A method reached from
            // two branches therefore appears under both, and a shared subtree is copied in full
            // each time.
            visited.Remove(stackKey); // Allow re-visiting in different branches
            return frame;
        }
    }
}
