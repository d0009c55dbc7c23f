/*
 * Builds an architecture model of a source tree, and turns models and directory trees into
 * file-tree DTOs for display. GetArchitectureModelFromDirectory first adds one entry per
 * configured service and then walks the DirectoryNode tree depth-first. Each file is sorted by its
 * extension and by which configured folder its relative path contains. C# files are parsed with
 * Roslyn into enums, contracts, managers, engines, accessors or utilities, while .tsx and .jsx
 * files become views, stores or components by name alone. GetProjectFileTreeFromArchitectureModel
 * regroups that model into fixed category folders, and GetDtoFromDirectory with MarkChangeFiles
 * mirror a raw directory tree and stamp diff states onto it.
 */
using Contracts.Domain.Database;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Domain.Logic.CodeSystemContext;
using Contracts.Dto;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace App.Local.Engines
{
    /// <summary>
    /// Holds no fields, so each method works only on its arguments; every method except
    /// MarkChangeFiles builds new model or DTO objects.
    /// </summary>
    public class ArchitectureEngine
    {
        /// <summary>
        /// The service entries must exist before the walk, because ProcessFileEntry indexes
        /// model.Services by service name without checking whether the entry is there.
        /// </summary>
        public ArchitectureModel GetArchitectureModelFromDirectory(DirectoryNode node, GlobalSystemContext global)
        {
            var model = new ArchitectureModel();
            foreach (var svc in global.Services)
            {
                // The ContainsKey check keeps the first entry when two services share a name, so
                // classes from both end up in the same ServiceArchitecture.
                if (!model.Services.ContainsKey(svc.Name))
                {
                    model.Services[svc.Name] = new ServiceArchitecture();
                }
            }
            // The directory walk fills the model in place through shared references, and the same
            // model instance is returned.
            ParseDirectoryNode(node, model, global);
            return model;
        }

        /// <summary>
        /// Produces a tree whose folders are categories, not disk folders: Database Contracts,
        /// Logic Contracts and Enums first, then the service folders, then Views, Components and
        /// Stores. Contracts of kind Dto are in the model but get no folder here.
        /// </summary>
        public FileTreeDirectoryDto GetProjectFileTreeFromArchitectureModel(ArchitectureModel model, string basePath)
        {
            FileTreeDirectoryDto project = new FileTreeDirectoryDto { Name = "", Files = new List<FileTreeFileDto>(), Subdirectories = new List<FileTreeDirectoryDto>() };


            // Class and enum FilePath values are the absolute paths stored at parse time, so they
            // are made relative to basePath here; e.g. basePath /repo and
            // /repo/src/Contracts/User.cs give src/Contracts/User.cs.
            project.Subdirectories.Add(new FileTreeDirectoryDto { Name = "Database Contracts", Files = model.Contracts.Where(a => a.Kind == ContractKind.Database).Select(b => new FileTreeFileDto { Name = b.Class.Name, FilePath = Path.GetRelativePath(basePath, b.Class.FilePath) }).ToList() });
            project.Subdirectories.Add(new FileTreeDirectoryDto { Name = "Logic Contracts", Files = model.Contracts.Where(a => a.Kind == ContractKind.Logic).Select(b => new FileTreeFileDto { Name = b.Class.Name, FilePath = Path.GetRelativePath(basePath, b.Class.FilePath) }).ToList() });
            project.Subdirectories.Add(new FileTreeDirectoryDto { Name = "Enums", Files = model.Enums.Select(e => new FileTreeFileDto { Name = e.Name, FilePath = Path.GetRelativePath(basePath, e.FilePath) }).ToList() });

            // With two or more services, each service gets a folder named after it holding its
            // four category folders. With exactly one, those four folders sit directly under the
            // project root. With zero services, no service folders are added at all.
            bool multiServices = model.Services.Count > 1;

            foreach (var (serviceName, serviceData) in model.Services)
            {
                FileTreeDirectoryDto serviceRoot = new FileTreeDirectoryDto
                {
                    Name = serviceName,
                    Subdirectories = new List<FileTreeDirectoryDto>()
                };

                // Each category lists class name plus relative path, and yields an empty list
                // rather than no folder when the service has no classes of that kind.
                FileTreeDirectoryDto managers = new FileTreeDirectoryDto
                {
                    Name = "Managers",
                    Files = serviceData.Managers.Select(m => new FileTreeFileDto { Name = m.Class.Name, FilePath = Path.GetRelativePath(basePath, m.Class.FilePath) }).ToList()
                };

                FileTreeDirectoryDto engines = new FileTreeDirectoryDto
                {
                    Name = "Engines",
                    Files = serviceData.Engines.Select(m => new FileTreeFileDto { Name = m.Class.Name, FilePath = Path.GetRelativePath(basePath, m.Class.FilePath) }).ToList()
                };

                FileTreeDirectoryDto accessors = new FileTreeDirectoryDto
                {
                    Name = "Accessors",
                    Files = serviceData.Accessors.Select(m => new FileTreeFileDto { Name = m.Class.Name, FilePath = Path.GetRelativePath(basePath, m.Class.FilePath) }).ToList()
                };

                FileTreeDirectoryDto utilities = new FileTreeDirectoryDto
                {
                    Name = "Utilities",
                    Files = serviceData.Utilities.Select(m => new FileTreeFileDto { Name = m.Class.Name, FilePath = Path.GetRelativePath(basePath, m.Class.FilePath) }).ToList()
                };

                if (multiServices)
                {
                    serviceRoot.Subdirectories.Add(managers);
                    serviceRoot.Subdirectories.Add(engines);
                    serviceRoot.Subdirectories.Add(accessors);
                    serviceRoot.Subdirectories.Add(utilities);
                    project.Subdirectories.Add(serviceRoot);
                }
                else
                {
                    project.Subdirectories.Add(managers);
                    project.Subdirectories.Add(engines);
                    project.Subdirectories.Add(accessors);
                    project.Subdirectories.Add(utilities);
                }
            }

            // View, component and store paths were stored as FileEntry.RelativePath during
            // classification, so they are used as they are, without GetRelativePath.
            FileTreeDirectoryDto views = new FileTreeDirectoryDto
            {
                Name = "Views",
                Files = model.Views.Select(v => new FileTreeFileDto { Name = v.Name, FilePath = v.FilePath }).ToList()
            };

            FileTreeDirectoryDto components = new FileTreeDirectoryDto
            {
                Name = "Components",
                Files = model.Components.Select(v => new FileTreeFileDto { Name = v.Name, FilePath = v.FilePath }).ToList()
            };

            FileTreeDirectoryDto stores = new FileTreeDirectoryDto
            {
                Name = "Stores",
                Files = model.Stores.Select(v => new FileTreeFileDto { Name = v.Name, FilePath = v.FilePath }).ToList()
            };
            // These three React folders always come last, after the contract, enum and service
            // folders.
            project.Subdirectories.Add(views);
            project.Subdirectories.Add(components);
            project.Subdirectories.Add(stores);

            return project;
        }

        /// <summary>
        /// Mirrors the DirectoryNode tree one to one by recursion, giving every file DiffState
        /// Unchanged so that MarkChangeFiles can later overwrite only the files that changed.
        /// </summary>
        public FileTreeDirectoryDto GetDtoFromDirectory(DirectoryNode node)
        {
            FileTreeDirectoryDto dto = new FileTreeDirectoryDto
            {
                Name = node.Name,
                Files = node.Files.Select(GetDtoFromFile).ToList(),
                Subdirectories = node.Subdirectories.Select(GetDtoFromDirectory).ToList()
            };
            return dto;
        }

        public FileTreeFileDto GetDtoFromFile(FileEntry file)
        {
            // FilePath is the relative path, which is the key MarkChangeFiles looks up in its
            // changes dictionary.
            return new FileTreeFileDto { Name = file.Name, FilePath = file.RelativePath, DiffState = DiffType.Unchanged };
        }

        /// <summary>
        /// Edits the given tree in place and returns the same instance. Keys in changes must match
        /// FileTreeFileDto.FilePath as the dictionary's comparer decides; files with no matching
        /// key keep their current state, e.g. Unchanged from GetDtoFromFile.
        /// </summary>
        public FileTreeDirectoryDto MarkChangeFiles(FileTreeDirectoryDto directory, IDictionary<string, DiffType> changes)
        {
            List<FileTreeFileDto> flattenedFiles = [];

            foreach (FileTreeFileDto file in directory.Files)
            {
                flattenedFiles.Add(file);
            }

            // The recursive call marks every file at and below subdir. Its Files list is then
            // checked again at this level, so a file in an immediate subdirectory is looked up
            // twice with the same result.
            foreach (var subdir in directory.Subdirectories)
            {
                flattenedFiles.AddRange(MarkChangeFiles(subdir, changes).Files);
            }

            // Only files present in changes are touched, so an empty dictionary leaves the tree as
            // it was.
            foreach (var file in flattenedFiles)
            {
                if (changes.TryGetValue(file.FilePath, out var state))
                {
                    file.DiffState = state;
                }
            }

            return directory;
        }

        /// <summary>
        /// Executes the logic for parse directory node
        /// </summary>
        /// <param name="currentNode">Directory node to parse</param>
        /// <param name="model">Model data input parameter</param>
        /// <param name="global">Global data input parameter</param>
        private void ParseDirectoryNode(DirectoryNode currentNode, ArchitectureModel model, GlobalSystemContext global)
        {
            // A directory's files are handled before its subdirectories, so the model's lists
            // follow a files-first, depth-first order of the input tree.
            foreach (var file in currentNode.Files)
            {
                ProcessFileEntry(file, model, global);
            }

            foreach (var subDir in currentNode.Subdirectories)
            {
                ParseDirectoryNode(subDir, model, global);
            }
        }

        /// <summary>
        /// Executes the logic for process file entry
        /// </summary>
        /// <param name="file">File input parameter</param>
        /// <param name="model">Model data input parameter</param>
        /// <param name="global">Global data input parameter</param>
        private void ProcessFileEntry(FileEntry file, ArchitectureModel model, GlobalSystemContext global)
        {
            // fullPath becomes the FilePath of parsed C# classes and enums; React entries keep the
            // relative path instead.
            var fullPath = Path.Combine(global.RootDir, file.RelativePath);

            // Extensions are compared case-insensitively. Files with any other extension, and C#
            // files under none of the configured folders, leave no trace in the model.
            if (file.Name.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
            {

                // Checks run in a fixed order and the first match returns, so a path that contains
                // both the enums folder and a service folder is classified as an enum. Matching is
                // by substring, as IsInFolder does it.
                if (IsInFolder(file.RelativePath, global.EnumsDirRelative))
                {
                    var parsed = ParseEnum(fullPath);
                    if (parsed != null) model.Enums.Add(parsed);
                    return;
                }

                if (IsInFolder(file.RelativePath, global.LogicDirRelative))
                {
                    // A null result (missing file or no class) adds nothing, but still ends
                    // classification for this file.
                    var parsed = ParseContractClass(fullPath, ContractKind.Logic);
                    if (parsed != null) model.Contracts.Add(parsed);
                    return;
                }

                if (IsInFolder(file.RelativePath, global.DatabaseDirRelative))
                {
                    var parsed = ParseContractClass(fullPath, ContractKind.Database);
                    if (parsed != null) model.Contracts.Add(parsed);
                    return;
                }

                if (IsInFolder(file.RelativePath, global.DtosDirRelative))
                {
                    // Dto contracts are stored beside Logic and Database ones and differ only by
                    // Kind.
                    var parsed = ParseContractClass(fullPath, ContractKind.Dto);
                    if (parsed != null) model.Contracts.Add(parsed);
                    return;
                }

                // Services are tried in configuration order, and within each service the order is
                // managers, engines, accessors, utilities; the first folder found in the path
                // wins.
                foreach (var svc in global.Services)
                {
                    if (IsInFolder(file.RelativePath, svc.ManagersRelative))
                    {
                        var parsed = ParseManagerClass(fullPath);
                        // The indexer depends on GetArchitectureModelFromDirectory having added an
                        // entry for svc.Name before the walk began.
                        if (parsed != null) model.Services[svc.Name].Managers.Add(parsed);
                        return;
                    }

                    if (IsInFolder(file.RelativePath, svc.EnginesRelative))
                    {
                        var parsed = ParseEngineClass(fullPath);
                        if (parsed != null) model.Services[svc.Name].Engines.Add(parsed);
                        return;
                    }

                    if (IsInFolder(file.RelativePath, svc.AccessorsRelative))
                    {
                        var parsed = ParseAccessorClass(fullPath);
                        if (parsed != null) model.Services[svc.Name].Accessors.Add(parsed);
                        return;
                    }

                    if (IsInFolder(file.RelativePath, svc.UtilitiesRelative))
                    {
                        var parsed = ParseUtilityClass(fullPath);
                        if (parsed != null) model.Services[svc.Name].Utilities.Add(parsed);
                        return;
                    }
                }
            }
            else if (file.Name.EndsWith(".tsx", StringComparison.OrdinalIgnoreCase) || file.Name.EndsWith(".jsx", StringComparison.OrdinalIgnoreCase))
            {
                // React files are not parsed: only the name without its extension and the relative
                // path are kept, with empty SourceText (and an empty Summary for views). The order
                // of checks is views, then stores, then components.
                if (IsInFolder(file.RelativePath, global.ReactViewsRelative))
                {
                    model.Views.Add(new Contracts.Domain.Logic.View
                    {
                        Name = Path.GetFileNameWithoutExtension(file.Name),
                        FilePath = file.RelativePath,
                        SourceText = "",
                        Summary = ""
                    });
                    return;
                }

                if (IsInFolder(file.RelativePath, global.ReactStoresRelative))
                {
                    model.Stores.Add(new Contracts.Domain.Logic.Store
                    {
                        Name = Path.GetFileNameWithoutExtension(file.Name),
                        FilePath = file.RelativePath,
                        SourceText = "",
                    });
                    return;
                }

                if (IsInFolder(file.RelativePath, global.ReactComponentsRelative))
                {
                    model.Components.Add(new Contracts.Domain.Logic.Component
                    {
                        Name = Path.GetFileNameWithoutExtension(file.Name),
                        FilePath = file.RelativePath,
                        SourceText = ""
                    });
                    return;
                }
            }

        }

        /// <summary>
        /// Executes the logic for parse enum
        /// </summary>
        /// <param name="fullPath">Full path of the source file</param>
        /// <returns>The transformed resulting data</returns>
        private Contracts.Domain.Logic.Enum? ParseEnum(string fullPath)
        {
            // A missing file yields null, which ProcessFileEntry skips.
            if (!File.Exists(fullPath)) return null;

            var code = File.ReadAllText(fullPath);
            var tree = CSharpSyntaxTree.ParseText(code);
            // Parsing C# text gives a CompilationUnitSyntax root, and the null-forgiving operator
            // below relies on that.
            var root = tree.GetRoot() as CompilationUnitSyntax;

            // Only the first enum in document order is taken, including one nested inside a class;
            // any further enums in the same file are ignored.
            var enumDecl = root!
                .DescendantNodes()
                .OfType<EnumDeclarationSyntax>()
                .FirstOrDefault();

            if (enumDecl == null) return null;

            // Members keeps only identifiers, so explicit values such as A = 5 are dropped.
            var enumDef = new Contracts.Domain.Logic.Enum
            {
                Name = enumDecl.Identifier.Text,
                Visibility = DetermineVisibility(enumDecl.Modifiers),
                Summary = ExtractXmlSummary(enumDecl.GetLeadingTrivia()),
                Members = enumDecl.Members.Select(m => m.Identifier.Text).ToList(),
                FilePath = fullPath
            };

            return enumDef;
        }

        /// <summary>
        /// Executes the logic for parse contract class
        /// </summary>
        /// <param name="fullPath">Full path of the source file</param>
        /// <param name="kind">Kind of contract to create</param>
        /// <returns>The transformed resulting data</returns>
        private Contracts.Domain.Logic.Contract? ParseContractClass(string fullPath, ContractKind kind)
        {
            // Unlike the manager, engine, accessor and utility parsers, this method keeps the text
            // it read and reuses it for OriginalText, so the file is read only once.
            if (!File.Exists(fullPath)) return null;

            var code = File.ReadAllText(fullPath);
            var tree = CSharpSyntaxTree.ParseText(code);
            var root = tree.GetRoot() as CompilationUnitSyntax;

            // DescendantNodes walks depth-first in document order, so the first top-level class
            // wins; a nested class comes after its container and is never chosen over it.
            var classDecl = root!
                .DescendantNodes()
                .OfType<ClassDeclarationSyntax>()
                .FirstOrDefault();

            if (classDecl == null) return null;

            var classDef = new Contracts.Domain.Logic.Class
            {
                Name = classDecl.Identifier.Text,
                Visibility = DetermineVisibility(classDecl.Modifiers),
                FilePath = fullPath,
                OriginalText = code,

                Methods = ExtractMethods(classDecl),
                Properties = ExtractProperties(classDecl)
            };

            // The summary comes from the leading trivia of the class's first token, so a /// block
            // written above the class's attributes is still found.
            return new Contracts.Domain.Logic.Contract
            {
                Kind = kind,
                Class = classDef,
                Summary = ExtractXmlSummary(classDecl.GetLeadingTrivia())
            };
        }

        /// <summary>
        /// Executes the logic for parse manager class
        /// </summary>
        /// <param name="fullPath">Full path of the source file</param>
        /// <returns>The transformed resulting data</returns>
        private Contracts.Domain.Logic.Manager? ParseManagerClass(string fullPath)
        {
            // Null when the file is missing or declares no class.
            var classDecl = LoadFirstClassDeclaration(fullPath);
            if (classDecl == null) return null;

            // OriginalText comes from a second File.ReadAllText call, separate from the read
            // inside LoadFirstClassDeclaration.
            var classDef = new Contracts.Domain.Logic.Class
            {
                Name = classDecl.Identifier.Text,
                Visibility = DetermineVisibility(classDecl.Modifiers),
                FilePath = fullPath,
                OriginalText = File.ReadAllText(fullPath),

                Methods = ExtractMethods(classDecl),
                Properties = ExtractProperties(classDecl)
            };

            return new Contracts.Domain.Logic.Manager
            {
                Class = classDef,
                Summary = ExtractXmlSummary(classDecl.GetLeadingTrivia())
            };
        }

        /// <summary>
        /// Executes the logic for parse engine class
        /// </summary>
        /// <param name="fullPath">Full path of the source file</param>
        /// <returns>The transformed resulting data</returns>
        private Contracts.Domain.Logic.Engine? ParseEngineClass(string fullPath)
        {
            // Same steps as ParseManagerClass; only the wrapper type differs.
            var classDecl = LoadFirstClassDeclaration(fullPath);
            if (classDecl == null) return null;

            var classDef = new Contracts.Domain.Logic.Class
            {
                Name = classDecl.Identifier.Text,
                Visibility = DetermineVisibility(classDecl.Modifiers),
                FilePath = fullPath,
                OriginalText = File.ReadAllText(fullPath),
                Methods = ExtractMethods(classDecl),
                Properties = ExtractProperties(classDecl)
            };

            return new Contracts.Domain.Logic.Engine
            {
                Class = classDef,
                Summary = ExtractXmlSummary(classDecl.GetLeadingTrivia())
            };
        }

        /// <summary>
        /// Executes the logic for parse accessor class
        /// </summary>
        /// <param name="fullPath">Full path of the source file</param>
        /// <returns>The transformed resulting data</returns>
        private Contracts.Domain.Logic.Accessor? ParseAccessorClass(string fullPath)
        {
            // Same steps as ParseManagerClass, producing an Accessor wrapper.
            var classDecl = LoadFirstClassDeclaration(fullPath);
            if (classDecl == null) return null;

            var classDef = new Contracts.Domain.Logic.Class
            {
                Name = classDecl.Identifier.Text,
                Visibility = DetermineVisibility(classDecl.Modifiers),
                FilePath = fullPath,
                OriginalText = File.ReadAllText(fullPath),
                Methods = ExtractMethods(classDecl),
                Properties = ExtractProperties(classDecl)
            };

            return new Contracts.Domain.Logic.Accessor
            {
                Class = classDef,
                Summary = ExtractXmlSummary(classDecl.GetLeadingTrivia())
            };
        }

        /// <summary>
        /// Executes the logic for parse utility class
        /// </summary>
        /// <param name="fullPath">Full path of the source file</param>
        /// <returns>The transformed resulting data</returns>
        private Contracts.Domain.Logic.Utility? ParseUtilityClass(string fullPath)
        {
            // Same steps as ParseManagerClass, producing a Utility wrapper.
            var classDecl = LoadFirstClassDeclaration(fullPath);
            if (classDecl == null) return null;

            var classDef = new Contracts.Domain.Logic.Class
            {
                Name = classDecl.Identifier.Text,
                Visibility = DetermineVisibility(classDecl.Modifiers),
                FilePath = fullPath,
                OriginalText = File.ReadAllText(fullPath),
                Methods = ExtractMethods(classDecl),
                Properties = ExtractProperties(classDecl)
            };
            return new Contracts.Domain.Logic.Utility
            {
                Class = classDef,
                Summary = ExtractXmlSummary(classDecl.GetLeadingTrivia())
            };
        }

        /// <summary>
        /// Handles the load first class declaration operation
        /// </summary>
        /// <param name="fullPath">Full path of the source file</param>
        /// <returns>The transformed resulting data</returns>
        private ClassDeclarationSyntax? LoadFirstClassDeclaration(string fullPath)
        {
            // Returns null for a path that does not exist. Roslyn's ParseText does not throw on
            // syntax errors, so a file that fails to compile can still yield a class declaration.
            if (!File.Exists(fullPath)) return null;

            var code = File.ReadAllText(fullPath);
            var tree = CSharpSyntaxTree.ParseText(code);
            var root = tree.GetRoot() as CompilationUnitSyntax;

            return root!
                .DescendantNodes()
                .OfType<ClassDeclarationSyntax>()
                .FirstOrDefault();
        }

        /// <summary>
        /// Handles the extract methods operation
        /// </summary>
        /// <param name="classDecl">Class declaration input parameter</param>
        /// <returns>The transformed resulting data</returns>
        private List<Contracts.Domain.Logic.Method> ExtractMethods(ClassDeclarationSyntax classDecl)
        {
            var results = new List<Contracts.Domain.Logic.Method>();

            // Only direct members are scanned, so methods of nested classes, constructors,
            // operators and local functions are not collected.
            foreach (var m in classDecl.Members.OfType<MethodDeclarationSyntax>())
            {
                // BodyText is the block body with its trivia, else the => clause, else empty for
                // declarations without a body such as abstract or partial methods. A parameter
                // type falls back to "unknown" when absent, and DefaultValue holds the default's
                // source text, e.g. int count = 10 gives 10, with HasDefaultValue true whenever a
                // default clause exists.
                var methodDef = new Contracts.Domain.Logic.Method
                {
                    Name = m.Identifier.Text,
                    ReturnType = m.ReturnType.ToString(),
                    Visibility = DetermineVisibility(m.Modifiers),
                    BodyText = m.Body?.ToFullString() ?? m.ExpressionBody?.ToFullString() ?? "",

                    Parameters = m.ParameterList.Parameters.Select(p => new Contracts.Domain.Logic.Parameter
                    {
                        Name = p.Identifier.Text,
                        Type = p.Type?.ToString() ?? "unknown",
                        HasDefaultValue = p.Default != null,
                        DefaultValue = p.Default?.Value?.ToString() ?? ""
                    }).ToList()
                };

                results.Add(methodDef);
            }

            return results;
        }

        /// <summary>
        /// Executes the logic for extract properties
        /// </summary>
        /// <param name="classDecl">Class declaration input parameter</param>
        /// <returns>The transformed resulting data</returns>
        private List<Contracts.Domain.Logic.Property> ExtractProperties(ClassDeclarationSyntax classDecl)
        {
            var results = new List<Contracts.Domain.Logic.Property>();

            foreach (var p in classDecl.Members.OfType<PropertyDeclarationSyntax>())
            {
                // Expression-bodied properties such as int X => 1; have no AccessorList, so both
                // flags are false. An init accessor is a different syntax kind, so { get; init; }
                // gives HasSetter false.
                bool hasGet = p.AccessorList?.Accessors.Any(a => a.Kind() == SyntaxKind.GetAccessorDeclaration) == true;
                bool hasSet = p.AccessorList?.Accessors.Any(a => a.Kind() == SyntaxKind.SetAccessorDeclaration) == true;

                // BodyText is the whole declaration with its surrounding trivia. Fields and
                // indexers are separate syntax kinds, so they are not collected.
                var propDef = new Contracts.Domain.Logic.Property
                {
                    Name = p.Identifier.Text,
                    Type = p.Type.ToString(),
                    Visibility = DetermineVisibility(p.Modifiers),
                    BodyText = p.ToFullString(),
                    HasGetter = hasGet,
                    HasSetter = hasSet
                };

                results.Add(propDef);
            }
            return results;
        }

        /// <summary>
        /// Executes the logic for extract xml summary
        /// </summary>
        /// <param name="trivia">Trivia input parameter</param>
        /// <returns>The transformed resulting data</returns>
        private string ExtractXmlSummary(SyntaxTriviaList trivia)
        {
            // Each documentation trivia is split into lines, trimmed, and stripped of a leading
            // ///, which leaves its XML markup to be searched as plain text.
            var docComments = trivia
                .Where(t => t.IsKind(SyntaxKind.SingleLineDocumentationCommentTrivia))
                .Select(t => string.Join("\n", t.ToFullString().Split('\n').Select(l => l.Trim()).Select(l => l.StartsWith("///") ? l.Substring(3).Trim() : l)))
                .ToList();

            if (!docComments.Any()) return string.Empty;

            // When several documentation blocks precede the declaration, they are joined with
            // newlines before searching.
            var fullComment = string.Join("\n", docComments);

            // The tag search is case-insensitive and uses the first <summary> and the first
            // </summary>. Example: /// <summary>, /// Loads users, /// </summary> becomes
            // <summary>\nLoads users\n</summary>; start is 0, contentStart is 9, end is 22, so
            // length is 13, and trimming gives Loads users.
            int start = fullComment.IndexOf("<summary>", StringComparison.OrdinalIgnoreCase);
            int end = fullComment.IndexOf("</summary>", StringComparison.OrdinalIgnoreCase);
            if (start >= 0 && end > start)
            {
                int contentStart = start + "<summary>".Length;
                int length = end - contentStart;
                return fullComment.Substring(contentStart, length).Trim();
            }

            // A doc comment with no ordered summary pair, e.g. only <remarks>, yields an empty
            // string.
            return "";
        }

        /// <summary>
        /// Executes the logic for determine visibility
        /// </summary>
        /// <param name="modifiers">Modifiers input parameter</param>
        /// <returns>The transformed resulting data</returns>
        private Contracts.Domain.Enums.Visibility DetermineVisibility(SyntaxTokenList modifiers)
        {
            // Keywords are checked in priority order: public, then private, then protected. So
            // protected internal maps to Protected, private protected maps to Private, and
            // internal or no modifier at all maps to InternalOrPackage, for class members as well.
            if (modifiers.Any(m => m.IsKind(SyntaxKind.PublicKeyword))) return Contracts.Domain.Enums.Visibility.Public;
            if (modifiers.Any(m => m.IsKind(SyntaxKind.PrivateKeyword))) return Contracts.Domain.Enums.Visibility.Private;
            if (modifiers.Any(m => m.IsKind(SyntaxKind.ProtectedKeyword))) return Contracts.Domain.Enums.Visibility.Protected;
            return Contracts.Domain.Enums.Visibility.InternalOrPackage;
        }

        /// <summary>
        /// Executes the logic for is in folder
        /// </summary>
        /// <param name="fileRelativePath">File relative path input parameter</param>
        /// <param name="knownRelativeFolder">Known relative folder input parameter</param>
        /// <returns>True when the condition is met otherwise false</returns>
        private bool IsInFolder(string fileRelativePath, string knownRelativeFolder)
        {
            // An unset folder setting matches nothing, so an unconfigured category is skipped
            // instead of matching every path.
            if (string.IsNullOrEmpty(knownRelativeFolder))
                return false;

            // This is a case-insensitive substring test, not a path-prefix test: folder Engines
            // matches src/Engines/A.cs and also src/MyEngines/B.cs. Separators must be written the
            // same way as in fileRelativePath.
            return fileRelativePath.IndexOf(knownRelativeFolder, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
