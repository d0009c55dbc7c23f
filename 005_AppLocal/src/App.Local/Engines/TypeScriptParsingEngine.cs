/*
 * Turns a React project's TypeScript sources into a semantic model of views, components and
 * stores. ParseTypeScriptAsync sends the "react-app/src" folder to an external analysis step, then
 * groups each analysed file's functions by file location into views or components, keeping only
 * calls whose import path marks a known kind of owner. Stores are read straight from disk
 * afterwards, and their state keys and mutators are found by line-based text matching rather than
 * through that analysis. All results collect in one TypeScriptParseArtifacts, which is returned.
 */
using Contracts.Domain.Logic.SemanticModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace App.Local.Engines
{
    public class TypeScriptParsingEngine
    {
        /// <summary>
        /// rootPath is the project root that contains "react-app", for example "/repo" gives the
        /// source folder "/repo/react-app/src".
        /// </summary>
        public async Task<TypeScriptParseArtifacts> ParseTypeScriptAsync(string rootPath)
        {
            var output = new TypeScriptParseArtifacts();

            var srcPath = Path.Combine(rootPath, "react-app", "src");
            var frontend = await TypeScriptAnalysisInvoker.RunFrontendAnalysisAsync(srcPath, rootPath);

            foreach (var file in frontend.files)
            {
                // Backslashes become forward slashes so that the folder checks below also match
                // Windows paths; the original path is still the one stored as FilePath.
                var normalized = file.file.Replace("\\", "/");
                bool isView = normalized.Contains("/views/");
                bool isComponent = normalized.Contains("/components/");
                // The file name without its extension stands for the owning view or component, so
                // "Login.tsx" becomes "Login".
                string ownerName = Path.GetFileNameWithoutExtension(file.file);

                // The function with the same name as its file is the view or component itself and
                // is left out; the match is case-sensitive.
                var methodObjects = file.functions
                    .Where(f => !string.Equals(f.name, ownerName, StringComparison.Ordinal))
                    .Select(f => new SemanticMethod
                    {
                        Name = f.name,
                        Description = string.IsNullOrWhiteSpace(f.description) ? null : f.description,
                        CalledMethods = f.calls
                            .Select(call =>
                            {
                                // Full callee string, e.g. "useLoginActivityStore.setState"
                                var calleeFull = (call.callee ?? "");
                                // Only the first two dotted parts are used: "a.b.c" gives owner
                                // "a" and method "b", and a bare "fetch" gets owner "<unknown>",
                                // so that call is dropped.
                                var calleeParts = calleeFull.Split('.');
                                var owner = calleeParts.Length > 1 ? calleeParts[0] : "<unknown>"; // e.g. "useLoginActivityStore"
                                var method = calleeParts.Length > 1 ? calleeParts[1] : calleeParts[0]; // e.g. "setState"
                                string ownerType = "Unknown";
                                // The import path is lowercased, so "ApiManager" and "apimanager"
                                // both satisfy the "manager" check, and a null import leaves
                                // ownerType as "Unknown".
                                var normalizedImport = call.importSource?.Replace("\\", "/").ToLowerInvariant();

                                if (!string.IsNullOrEmpty(normalizedImport))
                                {
                                    // Branches are tried in order and the first match wins, so a
                                    // path with both "/views/" and "/stores/" counts as a View.
                                    if (normalizedImport.Contains("/views/"))
                                        ownerType = "View";
                                    else if (normalizedImport.Contains("/components/"))
                                        ownerType = "Component";
                                    else if (normalizedImport.Contains("/stores/"))
                                        ownerType = "Store";
                                    else if (normalizedImport.Contains("/api/") && normalizedImport.Contains("manager"))
                                        ownerType = "Manager";
                                }

                                // Only keep known types
                                if (ownerType == "Unknown" || owner == "<unknown>")
                                    return null;

                                return new MethodReference
                                {
                                    OwnerType = ownerType,
                                    OwnerName = owner,
                                    MethodName = method
                                };
                            })
                            .Where(x => x != null)
                            .ToList()
                    }).ToList();

                // A file whose path has both "/views/" and "/components/" is stored as a view; a
                // file under neither is analysed but not added anywhere.
                if (isView)
                {
                    var view = new SemanticView
                    {
                        Name = ownerName,
                        Description = string.IsNullOrWhiteSpace(file.description) ? null : file.description,
                        FilePath = file.file,
                        Functions = methodObjects
                    };
                    output.Views.Add(view);
                }
                else if (isComponent)
                {
                    var component = new SemanticComponent
                    {
                        Name = ownerName,
                        Description = string.IsNullOrWhiteSpace(file.description) ? null : file.description,
                        FilePath = file.file,
                        Functions = methodObjects
                    };
                    output.Components.Add(component);
                }
            }

            // Stores come from "src/stores" under the same source path, independent of the
            // frontend analysis results.
            await ParseStores(Path.Combine(srcPath, "stores"), output.Stores);

            return output;
        }

        // ---------- Zustand Stores: State and Mutators ----------
        private async Task ParseStores(string folder, List<SemanticStore> outList)
        {
            // A project without a stores folder simply yields no stores.
            if (!Directory.Exists(folder)) return;

            // Every .ts file is listed before any .tsx file, and subfolders are included.
            foreach (var file in Directory.EnumerateFiles(folder, "*.ts", SearchOption.AllDirectories)
                     .Concat(Directory.EnumerateFiles(folder, "*.tsx", SearchOption.AllDirectories)))
            {
                var code = await File.ReadAllTextAsync(file);
                string name = Path.GetFileNameWithoutExtension(file);

                outList.Add(new SemanticStore
                {
                    Name = name,
                    FilePath = file,
                    StateVariables = ExtractZustandStateVars(code),
                    Mutators = ExtractZustandMutators(code)
                });
            }
        }

        // Extracts state variable names from Zustand stores (very generic for key: value patterns)
        private List<string> ExtractZustandStateVars(string code)
        {
            var names = new List<string>();
            // Text without a "create(" or "create<" call and an "=> (" arrow returning an object
            // literal is taken not to be a store, and an empty list is returned.
            if ((!code.Contains("create(") && !code.Contains("create<")) || !code.Contains("=> (")) return names;
            var lines = code.Split('\n');
            bool insideState = false;
            foreach (var lineRaw in lines)
            {
                var line = lineRaw.Trim();
                // Each line containing "=> (" is skipped and switches collection on; collection
                // stops at the first trimmed line starting with "})".
                if (line.Contains("=> ("))
                {
                    insideState = true; continue;
                }
                if (insideState)
                {
                    if (line.StartsWith("})")) break;
                    // Lines with an arrow are treated as functions and skipped, so "count: 0,"
                    // gives "count" while "inc: () => ..." gives nothing.
                    if (line.Contains(":") && !line.Contains("=>"))
                    {
                        var key = line.Split(':')[0].Trim();
                        names.Add(key); // e.g. "sessionId"
                    }
                }
            }
            return names;
        }

        // Extracts method names from Zustand stores (recognizes patterns in object)
        private List<SemanticMethod> ExtractZustandMutators(string code)
        {
            var methods = new List<SemanticMethod>();
            if ((!code.Contains("create(") && !code.Contains("create<")) || !code.Contains("=> (")) return methods;
            var lines = code.Split('\n');
            bool insideState = false;
            foreach (var lineRaw in lines)
            {
                var line = lineRaw.Trim();
                // Only the first "=> (" starts the scan; later lines containing it, such as a
                // mutator written as "reset: () => ({", fall through to the checks below.
                if (!insideState && line.Contains("=> ("))
                {
                    insideState = true; continue;
                }
                if (insideState)
                {
                    if (line.StartsWith("})")) break;
                    if (line.Contains(":"))
                    {
                        // A keyed line counts as a mutator if it shows "async ", "=>" or "function
                        // ", so "reset: () => set({})" gives a method named "reset" with no
                        // recorded calls.
                        if (line.Contains("async ") || line.Contains("=>") || line.Contains("function "))
                        {
                            var key = line.Split(':')[0].Trim();
                            methods.Add(new SemanticMethod
                            {
                                Name = key,
                                CalledMethods = new List<MethodReference>()
                            });
                        }
                    }
                }
            }
            return methods;
        }
    }
}
