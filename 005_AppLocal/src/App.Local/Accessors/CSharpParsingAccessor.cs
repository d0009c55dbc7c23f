/*
 * Walks a fixed folder layout under a root path, parses every .cs file with Roslyn, and builds a
 * semantic model of contracts, enums, database entities and four artifact kinds (managers,
 * engines, accessors, utilities). ParseCSharpAsync first collects class names from the Database
 * and Logic contract folders. Later steps use those two name sets to decide which property types
 * become entity relationships and which types a method counts as referenced. Contracts, enums and
 * artifacts are then parsed in that order and appended into one CSharpParseArtifacts. Summaries
 * are taken from XML doc comments by one repeated pattern: find the first doc trivia, wrap it in a
 * root element, and flatten its whitespace. A missing folder is skipped and leaves its lists empty
 * rather than raising an error.
 */
using Contracts.Domain.Enums;
using Contracts.Domain.Logic.SemanticModel;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Path = System.IO.Path;

namespace App.Local.Accessors
{
    /// <summary>
    /// The class holds no fields; each ParseCSharpAsync call builds its own name sets and output
    /// object, so one instance can be reused for different roots.
    /// </summary>
    public class CSharpParsingAccessor
    {
        /// <summary>
        /// Every path is built under rootPath/Services; for example, rootPath "/repo" reads entity
        /// classes from "/repo/Services/Contracts.Domain/Database". Each folder step is awaited
        /// before the next starts, so files are read one at a time.
        /// </summary>
        public async Task<CSharpParseArtifacts> ParseCSharpAsync(string rootPath)
        {
            var output = new CSharpParseArtifacts();
            var contractsDomainPath = Path.Combine(rootPath, "Services", "Contracts.Domain");
            var contractsDtoPath = Path.Combine(rootPath, "Services", "Contracts.Dto");
            var appApiPath = Path.Combine(rootPath, "Services", "App.Api");

            // Collect valid entity and logic names from this project
            var validEntityNames = new HashSet<string>();
            // Both sets must be complete before the filtered passes below run, because
            // relationship and reference detection only recognizes names already collected here.
            // Nested classes are included because collection walks every descendant class node.
            var validLogicNames = new HashSet<string>();
            await ParseContractsFolder_CollectNames(Path.Combine(contractsDomainPath, "Database"), validEntityNames);
            await ParseContractsFolder_CollectNames(Path.Combine(contractsDomainPath, "Logic"), validLogicNames);

            // Parse contracts with filtering
            await ParseContractsFolder_Filtered(Path.Combine(contractsDomainPath, "Database"), ContractType.Database, output.Contracts, output, validEntityNames, validLogicNames);
            await ParseContractsFolder_Filtered(Path.Combine(contractsDomainPath, "Logic"), ContractType.Logic, output.Contracts, output, validEntityNames, validLogicNames);
            // The null sets turn off entity extraction for DTOs, so DTO classes appear only in
            // output.Contracts.
            await ParseContractsFolder_Filtered(contractsDtoPath, ContractType.Dto, output.Contracts, output, null, null);

            // Parse Enums
            await ParseEnumsFolder(Path.Combine(contractsDomainPath, "Enums"), output.Enums);

            // Parse other artifact folders
            await ParseArtifactFolder<SemanticManager>(Path.Combine(appApiPath, "Managers"), output.Managers, ArtifactKind.Manager, validEntityNames, validLogicNames);
            // The generic argument must match the ArtifactKind passed with it, because
            // ParseArtifactFolder picks the parser from the kind and converts that parser's result
            // with "as T" before adding it.
            await ParseArtifactFolder<SemanticEngine>(Path.Combine(appApiPath, "Engines"), output.Engines, ArtifactKind.Engine, validEntityNames, validLogicNames);
            await ParseArtifactFolder<SemanticAccessor>(Path.Combine(appApiPath, "Accessors"), output.Accessors, ArtifactKind.Accessor, validEntityNames, validLogicNames);
            await ParseArtifactFolder<SemanticUtility>(Path.Combine(appApiPath, "Utilities"), output.Utilities, ArtifactKind.Utility, validEntityNames, validLogicNames);

            return output;
        }

        /// <summary>
        /// Only property declarations become SemanticProperty entries; fields and methods of the
        /// contract are not recorded. SourceText uses ToFullString, so it keeps leading trivia such
        /// as the doc comment.
        /// </summary>
        private SemanticContract ParseSemanticContract(ClassDeclarationSyntax classNode, ContractType contractType, string filePath)
        {
            var result = new SemanticContract
            {
                Name = classNode.Identifier.Text,
                Description = ExtractSummaryFromClass(classNode),
                FilePath = filePath,
                ContractType = contractType,
                Properties = classNode.Members
                    .OfType<PropertyDeclarationSyntax>()
                    .Select(ParseSemanticProperty)
                    .ToList(),
                SourceText = classNode.ToFullString()
            };
            return result;
        }

        /// <summary>
        /// Only the first documentation trivia in the leading trivia is read, so a second doc block
        /// before the same class is ignored.
        /// </summary>
        private string ExtractSummaryFromClass(ClassDeclarationSyntax classNode)
        {
            var docTrivia = classNode.GetLeadingTrivia()
                .FirstOrDefault(t =>
                    t.Kind() == Microsoft.CodeAnalysis.CSharp.SyntaxKind.SingleLineDocumentationCommentTrivia ||
                    t.Kind() == Microsoft.CodeAnalysis.CSharp.SyntaxKind.MultiLineDocumentationCommentTrivia
                );

            // A default trivia value means FirstOrDefault found no doc comment; returning null
            // keeps "no documentation" distinct from an empty summary.
            if (docTrivia.Equals(default(SyntaxTrivia)))
                return null;

            var xml = docTrivia.ToFullString();
            try
            {
                // The trivia text can hold several top-level elements (summary, remarks), and the
                // <doc> wrapper gives them one root so XDocument accepts them. The "///" markers
                // stay in the text nodes; for "/// <summary>\n/// Gets x\n/// </summary>" the
                // summary Value is "\n/// Gets x\n/// ", which NormalizeSummary reduces to "Gets
                // x".
                var xmlDoc = XDocument.Parse($"<doc>{xml}</doc>");
                var summaryNode = xmlDoc.Descendants("summary").FirstOrDefault();
                return NormalizeSummary(summaryNode?.Value);
            }
            catch
            {
                // Doc text that is not well-formed XML, such as an unescaped "<", yields a null
                // description instead of aborting the whole parse.
                return null;
            }
        }

        /// <summary>
        /// Classification compares the type text exactly as written. "int?" and
        /// "List&lt;string&gt;" both fall through to None, and CustomTypeName then keeps the full
        /// text. For example, "List&lt;string&gt;" gives None, CustomTypeName "List&lt;string&gt;",
        /// IsCollection true.
        /// </summary>
        private SemanticProperty ParseSemanticProperty(PropertyDeclarationSyntax propNode)
        {
            var typeString = propNode.Type.ToString();
            var primitive =
                typeString == "string" ? PrimitiveType.String :
                typeString == "int" ? PrimitiveType.Int :
                typeString == "bool" ? PrimitiveType.Bool :
                typeString == "double" ? PrimitiveType.Double :
                typeString is "DateTime" or "System.DateTime" ? PrimitiveType.DateTime :
                typeString is "Guid" or "System.Guid" ? PrimitiveType.Guid :
                PrimitiveType.None;

            // Only a "[]" suffix or a "List<" prefix marks a collection, so IEnumerable<T> does
            // not count. Only a "?" suffix or a "Nullable<" prefix marks nullable; "string?" gives
            // None, CustomTypeName "string?", IsNullable true. "int?[]" is a collection but not
            // nullable, because its text ends with "[]".
            var prop = new SemanticProperty
            {
                Name = propNode.Identifier.Text,
                Description = ExtractSummaryFromProperty(propNode),
                Type = new SemanticTypeDescriptor
                {
                    PrimitiveType = primitive,
                    CustomTypeName = primitive == PrimitiveType.None ? typeString : null,
                    IsCollection = typeString.EndsWith("[]") || typeString.StartsWith("List<"),
                    IsNullable = typeString.EndsWith("?") || typeString.StartsWith("Nullable<")
                }
            };

            return prop;
        }

        /// <summary>
        /// Same extraction as for classes. It is used both for contract properties and for database
        /// entity properties.
        /// </summary>
        private string ExtractSummaryFromProperty(PropertyDeclarationSyntax propNode)
        {
            var docTrivia = propNode.GetLeadingTrivia()
                .FirstOrDefault(t =>
                    t.Kind() == Microsoft.CodeAnalysis.CSharp.SyntaxKind.SingleLineDocumentationCommentTrivia ||
                    t.Kind() == Microsoft.CodeAnalysis.CSharp.SyntaxKind.MultiLineDocumentationCommentTrivia
                );

            if (docTrivia.Equals(default(SyntaxTrivia)))
                return null;

            var xml = docTrivia.ToFullString();
            try
            {
                var xmlDoc = XDocument.Parse($"<doc>{xml}</doc>");
                var summaryNode = xmlDoc.Descendants("summary").FirstOrDefault();
                return NormalizeSummary(summaryNode?.Value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Every enum declaration in each file becomes a SemanticEnum, including enums nested
        /// inside classes. Results are appended in file enumeration order, and a missing folder
        /// adds nothing.
        /// </summary>
        private async Task ParseEnumsFolder(string enumsPath, List<SemanticEnum> enums)
        {
            if (!Directory.Exists(enumsPath))
                return;
            var csFiles = Directory.EnumerateFiles(enumsPath, "*.cs", SearchOption.AllDirectories);
            foreach (var file in csFiles)
            {
                var code = await File.ReadAllTextAsync(file);
                var tree = CSharpSyntaxTree.ParseText(code);
                var root = await tree.GetRootAsync();
                var enumNodes = root.DescendantNodes().OfType<EnumDeclarationSyntax>();
                foreach (var enumNode in enumNodes)
                {
                    enums.Add(ParseSemanticEnum(enumNode, file));
                }
            }
        }

        private SemanticEnum ParseSemanticEnum(EnumDeclarationSyntax enumNode, string filePath)
        {
            var summary = ExtractSummaryFromEnum(enumNode);
            // Member values are read from a compilation that holds only this file's tree plus the
            // core library. This lets Roslyn work out implicit and expression values: enum { A, B
            // = 5, C } gives 0, 5, 6. When no constant value is reported, Number falls back to 0.
            var enumModel = CSharpCompilation.Create("TempEnumUnit", new[] { enumNode.SyntaxTree },
                new[] { MetadataReference.CreateFromFile(typeof(object).Assembly.Location) }).GetSemanticModel(enumNode.SyntaxTree);
            // The constant is boxed in the enum's underlying type. Convert.ToInt64 widens it, and
            // the unchecked int cast keeps the low 32 bits, so a long member of 4294967297 is
            // stored as 1.
            var result = new SemanticEnum
            {
                Name = enumNode.Identifier.Text,
                Description = summary,
                FilePath = filePath,
                Values = enumNode.Members.Select(m => new SemanticEnumValue
                {
                    Name = m.Identifier.Text,
                    Number = enumModel.GetDeclaredSymbol(m) is IFieldSymbol { HasConstantValue: true } field ? unchecked((int)Convert.ToInt64(field.ConstantValue)) : 0,
                    Description = ExtractSummaryFromEnumMember(m)
                }).ToList()
            };
            return result;
        }

        /// <summary>
        /// Same doc-comment extraction as for classes, applied to the enum declaration.
        /// </summary>
        private string ExtractSummaryFromEnum(EnumDeclarationSyntax enumNode)
        {
            var docTrivia = enumNode.GetLeadingTrivia()
                .FirstOrDefault(t =>
                    t.Kind() == Microsoft.CodeAnalysis.CSharp.SyntaxKind.SingleLineDocumentationCommentTrivia ||
                    t.Kind() == Microsoft.CodeAnalysis.CSharp.SyntaxKind.MultiLineDocumentationCommentTrivia
                );

            if (docTrivia.Equals(default(SyntaxTrivia)))
                return null;

            var xml = docTrivia.ToFullString();
            try
            {
                var xmlDoc = XDocument.Parse($"<doc>{xml}</doc>");
                var summaryNode = xmlDoc.Descendants("summary").FirstOrDefault();
                return NormalizeSummary(summaryNode?.Value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same extraction for each enum member, so each value can carry its own description.
        /// </summary>
        private string ExtractSummaryFromEnumMember(EnumMemberDeclarationSyntax memberNode)
        {
            var docTrivia = memberNode.GetLeadingTrivia()
                .FirstOrDefault(t =>
                    t.Kind() == Microsoft.CodeAnalysis.CSharp.SyntaxKind.SingleLineDocumentationCommentTrivia ||
                    t.Kind() == Microsoft.CodeAnalysis.CSharp.SyntaxKind.MultiLineDocumentationCommentTrivia
                );

            if (docTrivia.Equals(default(SyntaxTrivia)))
                return null;

            var xml = docTrivia.ToFullString();
            try
            {
                var xmlDoc = XDocument.Parse($"<doc>{xml}</doc>");
                var summaryNode = xmlDoc.Descendants("summary").FirstOrDefault();
                return NormalizeSummary(summaryNode?.Value);
            }
            catch
            {
                return null;
            }
        }



        // Helper to extract generic types from List<T>, and strip array/list for artifact/entity linking
        private string ExtractGenericType(string typeName)
        {
            // Strips one layer only. "List<Order>" (length 11) gives Substring(5, 5) = "Order",
            // and "Order[]" gives "Order". "List<Order>[]" fails the List check because it ends in
            // "]", so the array branch returns "List<Order>".
            if (typeName.StartsWith("List<") && typeName.EndsWith(">"))
                return typeName.Substring(5, typeName.Length - 6);
            if (typeName.EndsWith("[]"))
                return typeName.Substring(0, typeName.Length - 2);
            return typeName;
        }

        private async Task ParseArtifactFolder<T>(
            string folder,
            List<T> output,
            ArtifactKind kind,
            HashSet<string> validEntityNames,
            HashSet<string> validLogicNames) where T : class
        {
            // A missing folder adds nothing, and the output list stays as it was.
            if (!Directory.Exists(folder))
                return;

            // A new set is built so that merging logic names into it leaves the caller's entity
            // set unchanged. The merged set is the filter for ReferencedTypes.
            var allValidNames = new HashSet<string>(validEntityNames);
            allValidNames.UnionWith(validLogicNames);

            foreach (var file in Directory.EnumerateFiles(folder, "*.cs", SearchOption.AllDirectories))
            {
                var code = await File.ReadAllTextAsync(file);
                var tree = CSharpSyntaxTree.ParseText(code, path: "");
                var root = await tree.GetRootAsync();
                var classNodes = root.DescendantNodes().OfType<ClassDeclarationSyntax>().ToList();

                // Each file gets its own compilation containing only that tree and the core
                // library. Calls into types declared in other files therefore get no symbol, and
                // ExtractMethodCalls falls back to syntax for them.
                var compilation = CSharpCompilation.Create("TempParsingUnit", new[] { tree },
                    new[] { MetadataReference.CreateFromFile(typeof(object).Assembly.Location) });
                var semanticModel = compilation.GetSemanticModel(tree);

                // Every class in the file becomes its own artifact, nested classes included, so a
                // file with two classes adds two entries.
                foreach (var classNode in classNodes)
                {
                    switch (kind)
                    {
                        case ArtifactKind.Manager:
                            output.Add(ParseManager(classNode, file, semanticModel, allValidNames) as T);
                            break;
                        case ArtifactKind.Engine:
                            output.Add(ParseEngine(classNode, file, semanticModel, allValidNames) as T);
                            break;
                        case ArtifactKind.Accessor:
                            output.Add(ParseAccessor(classNode, file, semanticModel, allValidNames) as T);
                            break;
                        case ArtifactKind.Utility:
                            output.Add(ParseUtility(classNode, file, semanticModel, allValidNames) as T);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Dependencies come from the first explicit constructor, or else from the primary
        /// constructor. For class M(IRepo repo, ILogger&lt;M&gt; log) the list is ["IRepo",
        /// "ILogger&lt;M&gt;"]. Only the first explicit constructor is read when there are several,
        /// and a class with neither gets an empty list. Properties record names only.
        /// </summary>
        private SemanticManager ParseManager(ClassDeclarationSyntax classNode, string filePath, SemanticModel semanticModel, HashSet<string> contractTypeNames)
        {
            var ctor = classNode.Members.OfType<ConstructorDeclarationSyntax>().FirstOrDefault();
            var ctorParams = ctor?.ParameterList ?? classNode.ParameterList; // or the primary constructor's
            var dependencyTypes = ctorParams != null
                ? ctorParams.Parameters.Select(p => p.Type?.ToString() ?? "").Where(x => !string.IsNullOrEmpty(x)).ToList()
                : new List<string>();
            return new SemanticManager
            {
                Name = classNode.Identifier.Text,
                Description = ExtractSummaryFromClass(classNode),
                FilePath = filePath,
                Dependencies = dependencyTypes,
                Properties = classNode.Members.OfType<PropertyDeclarationSyntax>().Select(p => p.Identifier.Text).ToList(),
                Methods = classNode.Members.OfType<MethodDeclarationSyntax>()
                    .Select(m => ParseSemanticMethod(m, classNode, filePath, semanticModel, contractTypeNames))
                    .ToList()
            };
        }

        /// <summary>
        /// Same dependency rule as ParseManager, written as a null-conditional chain: when neither
        /// parameter list exists, the chain is null and the empty list is used.
        /// </summary>
        private SemanticEngine ParseEngine(ClassDeclarationSyntax classNode, string filePath, SemanticModel semanticModel, HashSet<string> contractTypeNames)
        {
            return new SemanticEngine
            {
                Name = classNode.Identifier.Text,
                Description = ExtractSummaryFromClass(classNode),
                FilePath = filePath,
                Dependencies = (classNode.Members.OfType<ConstructorDeclarationSyntax>().FirstOrDefault()?.ParameterList ?? classNode.ParameterList)?
                    .Parameters.Select(p => p.Type?.ToString() ?? "").Where(x => !string.IsNullOrEmpty(x)).ToList() ?? new List<string>(),
                Properties = classNode.Members.OfType<PropertyDeclarationSyntax>().Select(p => p.Identifier.Text).ToList(),
                Methods = classNode.Members.OfType<MethodDeclarationSyntax>()
                    .Select(m => ParseSemanticMethod(m, classNode, filePath, semanticModel, contractTypeNames))
                    .ToList()
            };
        }

        /// <summary>
        /// Builds the same shape as ParseEngine: dependencies, property names and parsed methods.
        /// </summary>
        private SemanticAccessor ParseAccessor(ClassDeclarationSyntax classNode, string filePath, SemanticModel semanticModel, HashSet<string> contractTypeNames)
        {
            return new SemanticAccessor
            {
                Name = classNode.Identifier.Text,
                Description = ExtractSummaryFromClass(classNode),
                FilePath = filePath,
                Dependencies = (classNode.Members.OfType<ConstructorDeclarationSyntax>().FirstOrDefault()?.ParameterList ?? classNode.ParameterList)?
                    .Parameters.Select(p => p.Type?.ToString() ?? "").Where(x => !string.IsNullOrEmpty(x)).ToList() ?? new List<string>(),
                Properties = classNode.Members.OfType<PropertyDeclarationSyntax>().Select(p => p.Identifier.Text).ToList(),
                Methods = classNode.Members.OfType<MethodDeclarationSyntax>()
                    .Select(m => ParseSemanticMethod(m, classNode, filePath, semanticModel, contractTypeNames))
                    .ToList()
            };
        }

        /// <summary>
        /// Utilities record no dependencies or properties, only their summary and methods.
        /// </summary>
        private SemanticUtility ParseUtility(
            ClassDeclarationSyntax classNode, string filePath, SemanticModel semanticModel, HashSet<string> contractTypeNames)
        {
            return new SemanticUtility
            {
                Name = classNode.Identifier.Text,
                Description = ExtractSummaryFromClass(classNode),
                FilePath = filePath,
                Methods = classNode.Members.OfType<MethodDeclarationSyntax>()
                    .Select(m => ParseSemanticMethod(m, classNode, filePath, semanticModel, contractTypeNames))
                    .ToList()
            };
        }

        /// <summary>
        /// Inputs keep each parameter type as written; a parameter without a type becomes an empty
        /// string.
        /// </summary>
        private SemanticMethod ParseSemanticMethod(MethodDeclarationSyntax methodNode, ClassDeclarationSyntax ownerClass, string filePath,
            SemanticModel semanticModel, HashSet<string> contractTypeNames)
        {
            var inputs = methodNode.ParameterList.Parameters.Select(p => new SemanticParameter { Name = p.Identifier.Text, Type = p.Type?.ToString() ?? "" }).ToList();
            var outputs = new List<SemanticParameter>();
            var returnType = methodNode.ReturnType;
            var returnTypeString = returnType.ToString();
            var returnedType = returnTypeString;
            // One Task or ValueTask layer is unwrapped. "Task<List<Order>>" (length 17) gives
            // Substring(5, 11) = "List<Order>", and "ValueTask<int>" (length 14) gives
            // Substring(10, 3) = "int".
            if (returnTypeString.StartsWith("Task<") && returnTypeString.EndsWith(">"))
            {
                returnedType = returnTypeString.Substring(5, returnTypeString.Length - 6);
            }
            else if (returnTypeString.StartsWith("ValueTask<") && returnTypeString.EndsWith(">"))
            {
                returnedType = returnTypeString.Substring(10, returnTypeString.Length - 11);
            }
            else if (returnTypeString == "Task" || returnTypeString == "ValueTask")
            {
                // A bare Task or ValueTask returns no value, so it is cleared here and, like void,
                // adds no output.
                returnedType = "";
            }
            if (!string.IsNullOrWhiteSpace(returnedType) && !string.Equals(returnedType, "void", StringComparison.OrdinalIgnoreCase))
            {
                // The output entry has an empty Name because it stands for the return value rather
                // than a named parameter.
                outputs.Add(new SemanticParameter { Name = "", Type = returnedType });
            }

            // --- ReferencedTypes extraction ---
            var referencedTypes = new HashSet<string>();
            // Expression-bodied methods have no Body, so their ReferencedTypes stay empty.
            // CalledMethods is still filled, because ExtractMethodCalls walks the whole method
            // node.
            if (methodNode.Body != null)
            {
                // Variable declarations
                foreach (var varDecl in methodNode.Body.DescendantNodes().OfType<VariableDeclarationSyntax>())
                {
                    // Matching is by exact text, so "var", "Order?" and "List<Order>" do not match
                    // the name "Order". Only bare names written as such are recorded.
                    var type = varDecl.Type.ToString();
                    if (contractTypeNames.Contains(type))
                        referencedTypes.Add(type);
                }
                // Object creation expressions
                foreach (var objCreate in methodNode.Body.DescendantNodes().OfType<ObjectCreationExpressionSyntax>())
                {
                    var type = objCreate.Type.ToString();
                    if (contractTypeNames.Contains(type))
                        referencedTypes.Add(type);
                }
                // Cast expressions
                foreach (var castExpr in methodNode.Body.DescendantNodes().OfType<CastExpressionSyntax>())
                {
                    var type = castExpr.Type.ToString();
                    if (contractTypeNames.Contains(type))
                        referencedTypes.Add(type);
                }
                // Generic method invocations (e.g., Data.Convert.FromObject<SomeType>)
                foreach (var invocation in methodNode.Body.DescendantNodes().OfType<InvocationExpressionSyntax>())
                {
                    // Covers direct generic calls such as Map<Order>(x), where the invoked
                    // expression is itself the generic name.
                    if (invocation.Expression is GenericNameSyntax genericName)
                    {
                        foreach (var typeArg in genericName.TypeArgumentList.Arguments)
                        {
                            var type = typeArg.ToString();
                            if (contractTypeNames.Contains(type))
                                referencedTypes.Add(type);
                        }
                    }
                    // For member access expressions like obj.Method<T>(...)
                    else if (invocation.Expression is MemberAccessExpressionSyntax memberAccess &&
                             memberAccess.Name is GenericNameSyntax genericMember)
                    {
                        // Covers calls through a receiver, such as
                        // Data.Convert.FromObject<Order>(x), where the generic name is the member
                        // being accessed.
                        foreach (var typeArg in genericMember.TypeArgumentList.Arguments)
                        {
                            var type = typeArg.ToString();
                            if (contractTypeNames.Contains(type))
                                referencedTypes.Add(type);
                        }
                    }
                }
            }

            // Exclude input/output types
            foreach (var input in inputs) referencedTypes.Remove(input.Type);
            // Removal compares full type text. A parameter typed Order removes a referenced Order,
            // but a parameter typed List<Order> does not, so Order can remain listed.
            foreach (var output in outputs) referencedTypes.Remove(output.Type);

            // --- Build the SemanticMethod ---
            var semanticMethod = new SemanticMethod
            {
                Name = methodNode.Identifier.Text,
                Description = ExtractSummaryFromMethod(methodNode),
                SourceText = methodNode.ToFullString(),
                CalledMethods = ExtractMethodCalls(methodNode, ownerClass, filePath, semanticModel),
                Inputs = inputs,
                Outputs = outputs,
                ReferencedTypes = referencedTypes.ToList()
            };

            return semanticMethod;
        }

        /// <summary>
        /// Same doc-comment extraction as for classes, applied to the method.
        /// </summary>
        private string ExtractSummaryFromMethod(MethodDeclarationSyntax methodNode)
        {
            var docTrivia = methodNode.GetLeadingTrivia()
                .FirstOrDefault(t =>
                    t.Kind() == Microsoft.CodeAnalysis.CSharp.SyntaxKind.SingleLineDocumentationCommentTrivia ||
                    t.Kind() == Microsoft.CodeAnalysis.CSharp.SyntaxKind.MultiLineDocumentationCommentTrivia
                );

            if (docTrivia.Equals(default(SyntaxTrivia)))
                return null;

            var xml = docTrivia.ToFullString();
            try
            {
                var xmlDoc = XDocument.Parse($"<doc>{xml}</doc>");
                var summaryNode = xmlDoc.Descendants("summary").FirstOrDefault();
                return NormalizeSummary(summaryNode?.Value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Every invocation inside the method, including those in lambdas, adds one entry, so a
        /// call made twice appears twice. Owner information comes from the semantic model when it
        /// resolves, and otherwise from syntax.
        /// </summary>
        private List<MethodReference> ExtractMethodCalls(MethodDeclarationSyntax methodNode, ClassDeclarationSyntax ownerClass, string filePath,
            SemanticModel semanticModel)
        {
            var references = new List<MethodReference>();
            var invocations = methodNode.DescendantNodes().OfType<InvocationExpressionSyntax>();
            foreach (var inv in invocations)
            {
                string methodName = null;
                string ownerName = null;
                string ownerType = null;

                // Only targets known to the single-file compilation resolve, such as methods of
                // classes in the same file and core-library types.
                var symbolInfo = semanticModel.GetSymbolInfo(inv);
                var ms = symbolInfo.Symbol as IMethodSymbol;
                if (ms != null)
                {
                    methodName = ms.Name;
                    // ownerName is the simple type name and ownerType the full display form, e.g.
                    // "String" and "string" or a namespace-qualified name for user types.
                    ownerName = ms.ContainingType?.Name ?? "Unknown";
                    ownerType = ms.ContainingType?.ToString() ?? "Unknown";
                }
                else if (inv.Expression is MemberAccessExpressionSyntax memberAccess)
                {
                    methodName = memberAccess.Name.Identifier.Text;
                    // The receiver text must equal a declared name exactly. For _repo.Save(x) the
                    // receiver is "_repo": a field with that name gives its declared type, such as
                    // "IRepo". Otherwise a property with that name, then a primary constructor
                    // parameter, supplies the type. If none match, the owning class name is used.
                    var memberId = memberAccess.Expression.ToString();
                    var field = ownerClass.Members.OfType<FieldDeclarationSyntax>()
                        .SelectMany(f => f.Declaration.Variables.Select(v => new { v, f }))
                        .FirstOrDefault(x => x.v.Identifier.Text == memberId);
                    if (field != null)
                        ownerName = field.f.Declaration.Type is IdentifierNameSyntax ins ? ins.Identifier.Text : field.f.Declaration.Type.ToString();
                    else
                    {
                        var prop = ownerClass.Members.OfType<PropertyDeclarationSyntax>()
                            .FirstOrDefault(p => p.Identifier.Text == memberId);
                        ownerName = prop != null ? (prop.Type is IdentifierNameSyntax pins ? pins.Identifier.Text : prop.Type.ToString())
                            : ownerClass.ParameterList?.Parameters.FirstOrDefault(p => p.Identifier.Text == memberId)?.Type?.ToString()
                              ?? ownerClass.Identifier.Text;
                    }
                    // Syntax alone cannot give a fully qualified type, so fallback entries carry
                    // "Unknown".
                    ownerType = "Unknown";
                }
                else
                {
                    // Unresolved calls without a receiver, such as Helper(x), are attributed to
                    // the owning class; for Map<Order>(x) the method name keeps its type argument
                    // text.
                    methodName = inv.Expression.ToString();
                    ownerName = ownerClass.Identifier.Text;
                    ownerType = "Unknown";
                }
                // A call is dropped only when its name is in this list and it either did not
                // resolve or resolved into a namespace starting with System, Microsoft or
                // Newtonsoft. An unresolved orders.Where(...) is dropped, and so is a resolved
                // Enumerable.Where from System.Linq. A resolved user method named Count in the
                // project's own namespace is kept.
                var ignoredFrameworkMethodNames = new[] {
                    "ToString", "Equals", "GetHashCode", "ToList", "ToArray", "Select", "Where", "FirstOrDefault",
                    "Any", "All", "OrderBy", "OrderByDescending", "ThenBy", "ThenByDescending",
                    "Count", "Sum", "Min", "Max", "Empty", "TryGetValue", "FromObject", "Join"
                };
                if (ignoredFrameworkMethodNames.Contains(methodName) &&
                    (ms == null || (ms.ContainingNamespace != null && (ms.ContainingNamespace.ToString().StartsWith("System") ||
                                    ms.ContainingNamespace.ToString().StartsWith("Microsoft") ||
                                    ms.ContainingNamespace.ToString().StartsWith("Newtonsoft")))))
                    continue;

                references.Add(new MethodReference
                {
                    OwnerType = ownerType ?? "",
                    OwnerName = ownerName,
                    MethodName = methodName
                });
            }
            return references;
        }

        /// <summary>
        /// Every class name in the folder is added, nested ones included; the set collapses
        /// duplicate names across files.
        /// </summary>
        private async Task ParseContractsFolder_CollectNames(string contractsPath, HashSet<string> nameSet)
        {
            if (!Directory.Exists(contractsPath))
                return;
            var csFiles = Directory.EnumerateFiles(contractsPath, "*.cs", SearchOption.AllDirectories);
            foreach (var file in csFiles)
            {
                var code = await File.ReadAllTextAsync(file);
                var tree = CSharpSyntaxTree.ParseText(code);
                var root = await tree.GetRootAsync();
                var classNodes = root.DescendantNodes().OfType<ClassDeclarationSyntax>();
                foreach (var classNode in classNodes)
                {
                    nameSet.Add(classNode.Identifier.Text);
                }
            }
        }

        /// <summary>
        /// Every class becomes a contract whatever the folder. Entity extraction runs only for the
        /// Database type and only when both name sets are supplied.
        /// </summary>
        private async Task ParseContractsFolder_Filtered(
            string contractsPath,
            ContractType contractType,
            List<SemanticContract> contracts,
            CSharpParseArtifacts output,
            HashSet<string> validEntityNames,
            HashSet<string> validLogicNames)
        {
            if (!Directory.Exists(contractsPath))
                return;
            var csFiles = Directory.EnumerateFiles(contractsPath, "*.cs", SearchOption.AllDirectories);
            foreach (var file in csFiles)
            {
                var code = await File.ReadAllTextAsync(file);
                var tree = CSharpSyntaxTree.ParseText(code);
                var root = await tree.GetRootAsync();
                var classNodes = root.DescendantNodes().OfType<ClassDeclarationSyntax>();
                foreach (var classNode in classNodes)
                {
                    var contract = ParseSemanticContract(classNode, contractType, file);
                    contracts.Add(contract);

                    // Only for DomainDatabase, filter entities and relationships
                    if (contractType == ContractType.Database && validEntityNames != null && validLogicNames != null)
                    {
                        var dbEntity = ParseSemanticDatabaseEntity_Filtered(classNode, file, validEntityNames, validLogicNames);
                        if (dbEntity != null)
                            output.DatabaseEntities.Add(dbEntity);
                    }
                }
            }
        }

        /// <summary>
        /// This method is called only for files under the Database folder, so after backslashes
        /// become slashes the path contains "/Database/" and Kind is DatabaseEntity for those
        /// calls.
        /// </summary>
        private SemanticDatabaseEntity ParseSemanticDatabaseEntity_Filtered(
            ClassDeclarationSyntax classNode, string filePath, HashSet<string> validEntityNames, HashSet<string> validLogicNames)
        {
            var entity = new SemanticDatabaseEntity
            {
                Name = classNode.Identifier.Text,
                Description = ExtractSummaryFromClass(classNode),
                FilePath = filePath,
                Properties = new List<SemanticDatabaseProperty>(),
                Relationships = new List<DatabaseEntityRelationship>(),
                Kind = filePath.Replace('\\', '/').Contains("/Database/") ? EntityKind.DatabaseEntity : EntityKind.LogicEntity
            };

            var props = classNode.Members.OfType<PropertyDeclarationSyntax>();
            foreach (var p in props)
            {
                var typeName = p.Type.ToString();
                entity.Properties.Add(new SemanticDatabaseProperty
                {
                    Name = p.Identifier.Text,
                    Description = ExtractSummaryFromProperty(p),
                    TypeName = typeName
                });

                // Rules apply in order. A direct entity type gives Contains. Otherwise a List or
                // array whose inner type is an entity gives Contains, or a logic type gives
                // UsesLogic. Otherwise a direct logic type gives UsesLogic. A name in both sets
                // therefore resolves to Contains, and a collection of an unknown type adds
                // nothing. An entity with a property of its own type gets a Contains link to
                // itself.
                if (validEntityNames.Contains(typeName))
                {
                    entity.Relationships.Add(new DatabaseEntityRelationship
                    {
                        RelationshipType = "Contains",
                        TargetName = typeName,
                        TargetKind = "DatabaseEntity"
                    });
                }
                else if (typeName.StartsWith("List<") || typeName.EndsWith("[]"))
                {
                    var inner = ExtractGenericType(typeName);
                    if (!string.IsNullOrEmpty(inner) && validEntityNames.Contains(inner))
                    {
                        entity.Relationships.Add(new DatabaseEntityRelationship
                        {
                            RelationshipType = "Contains",
                            TargetName = inner,
                            TargetKind = "DatabaseEntity"
                        });
                    }
                    else if (!string.IsNullOrEmpty(inner) && validLogicNames.Contains(inner))
                    {
                        entity.Relationships.Add(new DatabaseEntityRelationship
                        {
                            RelationshipType = "UsesLogic",
                            TargetName = inner,
                            TargetKind = "LogicEntity"
                        });
                    }
                }
                else if (validLogicNames.Contains(typeName))
                {
                    entity.Relationships.Add(new DatabaseEntityRelationship
                    {
                        RelationshipType = "UsesLogic",
                        TargetName = typeName,
                        TargetKind = "LogicEntity"
                    });
                }
            }
            return entity;
        }

        /// <summary>
        /// Null and whitespace-only input is returned unchanged, so a missing summary stays null
        /// rather than becoming empty.
        /// </summary>
        private string NormalizeSummary(string summary)
        {
            if (string.IsNullOrWhiteSpace(summary))
                return summary;

            // Replace /// and // and \ with space
            string cleaned = summary.Replace("///", " ").Replace("//", " ").Replace("\\", " ");

            // Replace carriage returns and newlines with space
            cleaned = cleaned.Replace("\r", " ").Replace("\n", " ");

            // Replace multiple whitespace chars with single space
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"\s+", " ");

            // Trim leading and trailing spaces
            return cleaned.Trim();
        }

        /// <summary>
        /// Selects which parser ParseArtifactFolder runs, and the switch there handles each of the
        /// four values.
        /// </summary>
        private enum ArtifactKind { Manager, Engine, Accessor, Utility }
    }
}
