/*
 * Opens an MSBuild solution through Roslyn and turns its C# documents into CSharpFile models,
 * which hold classes (properties, plus methods whose return and parameter types are mapped to
 * TypeScript names) and enums. EnsureWorkspaceForRoot must run first, because it sets _solution,
 * which the lookup methods dereference without a null check. Parsed files are cached per
 * DocumentId together with the document's text version, and the cache is cleared on every
 * successful solution open. The semaphore guards only solution opening. ClassifyClass sorts
 * converted classes into an ArchitectureModel by the suffix of their names.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.MSBuild;
using Contracts.Domain.Logic;
using Contracts.Domain.Logic.CodeSystemContext;
using Contracts.Domain.Logic.CSharp;
using Class = Contracts.Domain.Logic.Class;

namespace App.Local.Accessors;

public partial class RoslynProjectAccessor : IDisposable
{
    /// <summary>
    /// Created on first open and reused for later opens; replaced with a new instance only when an
    /// open throws.
    /// </summary>
    private MSBuildWorkspace? _workspace;
    /// <summary>
    /// Stays null until the first successful open, and lookups before that throw.
    /// </summary>
    private Solution? _solution;
    private string? _currentSolutionPath;

    /// <summary>
    /// Called for every newly created workspace, so replacement instances get the same
    /// WorkspaceFailed subscription.
    /// </summary>
    private void ConfigureWorkspace(MSBuildWorkspace workspace)
    {
        workspace.WorkspaceFailed += (sender, args) =>
        {
            try
            {
            }
            catch
            {
                // ignore
            }
        };
    }

    public async Task EnsureWorkspaceForRoot(string solutionPath)
    {
        // Serializes callers so that two opens cannot close or replace the shared workspace at the
        // same time.
        await _workspaceLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_workspace == null)
            {
                _workspace = MSBuildWorkspace.Create();
                ConfigureWorkspace(_workspace);
            }
            else
            {
                try
                {
                    // A reused workspace drops its previous solution first, and a failure here is
                    // ignored so the open still proceeds.
                    _workspace.CloseSolution();
                }
                catch
                {
                    // ignore
                }
            }

            try
            {
                _solution = await _workspace.OpenSolutionAsync(solutionPath).ConfigureAwait(false);
            }
            catch
            {
                // On failure the workspace is replaced and the open is retried once. If the retry
                // also throws, the exception propagates, and _solution, _currentSolutionPath and
                // the cache keep their previous values.
                _workspace?.Dispose();
                _workspace = MSBuildWorkspace.Create();
                ConfigureWorkspace(_workspace);
                _solution = await _workspace.OpenSolutionAsync(solutionPath).ConfigureAwait(false);
            }

            _currentSolutionPath = solutionPath;
            // Entries are keyed by DocumentId from the old solution, so they are dropped to keep
            // them from being served for the new one.
            _docCache.Clear();
        }
        finally
        {
            // Runs even when both opens throw, so later callers are not blocked.
            _workspaceLock.Release();
        }
    }

    public async Task<IEnumerable<CSharpFile>> GetAllProjectFilesByPathAsync(string csprojPath)
    {
        // An unknown project path yields an empty sequence rather than null.
        var project = FindProjectByPath(csprojPath);
        if (project == null)
            return Enumerable.Empty<CSharpFile>();

        var results = new List<CSharpFile>();
        foreach (var doc in project.Documents)
        {
            // Documents are parsed one at a time, and any document without a syntax root or
            // semantic model is skipped.
            var parsed = await ParseDocumentAsync(doc).ConfigureAwait(false);
            if (parsed != null)
                results.Add(parsed);
        }

        return results;
    }

    public async Task<CSharpFile?> GetFileByPathAsync(string absolutePath)
    {
        var norm = Path.GetFullPath(absolutePath);

        // Comparison is ordinal and ignores case, so "C:\Src\A.cs" matches "c:\src\a.cs". If a
        // file is linked into several projects, the first project's document wins.
        var doc = _solution!.Projects
            .SelectMany(p => p.Documents)
            .FirstOrDefault(d => d.FilePath != null && Path.GetFullPath(d.FilePath).Equals(norm, StringComparison.OrdinalIgnoreCase));

        if (doc == null)
            return null;

        return await ParseDocumentAsync(doc).ConfigureAwait(false);
    }

    private Project? FindProjectByPath(string csprojPath)
    {
        var full = Path.GetFullPath(csprojPath);
        return _solution!.Projects.FirstOrDefault(p =>
            p.FilePath != null &&
            Path.GetFullPath(p.FilePath).Equals(full, StringComparison.OrdinalIgnoreCase));
    }

    private async Task<CSharpFile?> ParseDocumentAsync(Document doc)
    {
        var curVersion = await doc.GetTextVersionAsync().ConfigureAwait(false);

        // A cached result is reused only while the text version is unchanged; an edited document
        // gets a new version and is parsed again.
        if (_docCache.TryGetValue(doc.Id, out var cached) && cached.Version.Equals(curVersion))
            return cached.Parsed;

        var root = await doc.GetSyntaxRootAsync().ConfigureAwait(false);
        if (root == null)
            return null;

        var semanticModel = await doc.GetSemanticModelAsync().ConfigureAwait(false);
        if (semanticModel == null)
            return null;

        var text = await doc.GetTextAsync().ConfigureAwait(false);
        var fileText = text.ToString();

        var parsedFile = new CSharpFile
        {
            FilePath = doc.FilePath,
            OriginalText = fileText
        };

        // DescendantNodes also yields nested classes, so a nested class is listed as its own entry
        // and also appears inside its parent's RawText.
        var classDecls = root.DescendantNodes().OfType<ClassDeclarationSyntax>();
        foreach (var cd in classDecls)
            parsedFile.Classes.Add(BuildCSharpClass(cd, semanticModel, doc.FilePath));

        // Enums declared inside classes are collected here too, at file level.
        var enumDecls = root.DescendantNodes().OfType<EnumDeclarationSyntax>();
        foreach (var ed in enumDecls)
            parsedFile.Enums.Add(BuildCSharpEnum(ed, doc.FilePath));

        // Overwrites any stale entry for this document.
        _docCache[doc.Id] = (curVersion, parsedFile);
        return parsedFile;
    }

    private CSharpClass BuildCSharpClass(ClassDeclarationSyntax cd, SemanticModel model, string filePath)
    {
        var csClass = new CSharpClass
        {
            Name = cd.Identifier.Text,
            RawText = cd.ToFullString(),
            Accessibility = ResolveAccessibility(cd.Modifiers),
            FilePath = filePath,
            IsAbstract = cd.Modifiers.Any(m => m.IsKind(SyntaxKind.AbstractKeyword))
        };

        try
        {
            // Any exception from symbol lookup is caught below and leaves the flag false.
            var classSymbol = model.GetDeclaredSymbol(cd);
            if (classSymbol != null)
            {
                // The simple-name check alone already matches an interface named IManagerService
                // in any namespace, inherited ones included.
                csClass.ImplementsIManagerService = classSymbol.AllInterfaces.Any(
                    i => string.Equals(i.Name, "IManagerService", StringComparison.Ordinal) ||
                         string.Equals(i.ToDisplayString(), "App.ServiceInvoker.Interfaces.IManagerService", StringComparison.Ordinal)
                );
            }
        }
        catch
        {
            csClass.ImplementsIManagerService = false;
        }

        // Properties
        var propDecls = cd.Members.OfType<PropertyDeclarationSyntax>();
        // Only direct members of this class are read, so properties of nested classes are not
        // added to their parent.
        foreach (var prop in propDecls)
        {
            csClass.Properties.Add(new CSharpProperty
            {
                Name = prop.Identifier.Text,
                Type = prop.Type?.ToString() ?? "unknown",
                Accessibility = ResolveAccessibility(prop.Modifiers)
            });
        }

        // Methods
        var methodDecls = cd.Members.OfType<MethodDeclarationSyntax>();
        foreach (var md in methodDecls)
        {
            // Without a symbol, the method gets return type "any" and no parameters at all.
            var methodSymbol = model.GetDeclaredSymbol(md);
            var csMethod = new CSharpMethod
            {
                Name = md.Identifier.Text,
                RawText = md.ToFullString(),
                Accessibility = ResolveAccessibility(md.Modifiers)
            };

            if (methodSymbol != null)
            {
                var csReturnType = methodSymbol.ReturnType.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat);
                csMethod.ReturnType = Utilities.TypeScriptTypeMapper.MapCSharpTypeToTsType(csReturnType);

                foreach (var param in md.ParameterList.Parameters)
                {
                    var paramSymbol = model.GetDeclaredSymbol(param);
                    // Falls back to "any" when a parameter has no symbol.
                    var tsTypeName = "any";
                    if (paramSymbol != null)
                    {
                        var rawType = paramSymbol.Type.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat);
                        tsTypeName = Utilities.TypeScriptTypeMapper.MapCSharpTypeToTsType(rawType);
                    }

                    // DefaultValue is the source text of the default expression, so "int x = 5"
                    // gives "5", and it is empty when there is no default.
                    csMethod.Parameters.Add(new CSharpParameter
                    {
                        Name = param.Identifier.Text,
                        Type = tsTypeName,
                        HasDefaultValue = param.Default != null,
                        DefaultValue = param.Default?.Value?.ToString() ?? ""
                    });
                }
            }
            else
            {
                csMethod.ReturnType = "any";
            }

            csClass.Methods.Add(csMethod);
        }

        return csClass;
    }

    private CSharpEnum BuildCSharpEnum(EnumDeclarationSyntax ed, string filePath)
    {
        var csEnum = new CSharpEnum
        {
            Name = ed.Identifier.Text,
            FilePath = filePath
        };

        foreach (var member in ed.Members)
            csEnum.Members.Add(member.Identifier.Text);

        return csEnum;
    }

    /// <summary>
    /// Order matters: "protected internal" is checked before plain protected, and "private
    /// protected" resolves to Protected because protected is tested before private. With no
    /// modifier the result is Unknown, not the language default.
    /// </summary>
    private AccessibilityEnum ResolveAccessibility(SyntaxTokenList modifiers)
    {
        if (modifiers.Any(m => m.IsKind(SyntaxKind.PublicKeyword)))
            return AccessibilityEnum.Public;

        if (modifiers.Any(m => m.IsKind(SyntaxKind.ProtectedKeyword)) && modifiers.Any(m => m.IsKind(SyntaxKind.InternalKeyword)))
            return AccessibilityEnum.ProtectedInternal;

        if (modifiers.Any(m => m.IsKind(SyntaxKind.ProtectedKeyword)))
            return AccessibilityEnum.Protected;

        if (modifiers.Any(m => m.IsKind(SyntaxKind.InternalKeyword)))
            return AccessibilityEnum.Internal;

        if (modifiers.Any(m => m.IsKind(SyntaxKind.PrivateKeyword)))
            return AccessibilityEnum.Private;

        return AccessibilityEnum.Unknown;
    }

    private void ClassifyClass(CSharpClass csharpClass, ArchitectureModel model, string serviceName)
    {
        // Creates the service entry on first use, so callers need not pre-register services.
        if (!model.Services.ContainsKey(serviceName))
            model.Services[serviceName] = new Contracts.Domain.Logic.CodeSystemContext.ServiceArchitecture();

        var svcArch = model.Services[serviceName];

        var converted = ConvertCSharpClassToClass(csharpClass);

        // Suffixes are tested in order and case-insensitively: "OrderManager" goes to Managers,
        // "dataaccessor" to Accessors, and "Helper" falls through to Utilities.
        if (csharpClass.Name.EndsWith("Manager", StringComparison.OrdinalIgnoreCase))
        {
            svcArch.Managers.Add(new Manager { Class = converted });
            return;
        }

        if (csharpClass.Name.EndsWith("Engine", StringComparison.OrdinalIgnoreCase))
        {
            svcArch.Engines.Add(new Engine { Class = converted });
            return;
        }

        if (csharpClass.Name.EndsWith("Accessor", StringComparison.OrdinalIgnoreCase))
        {
            svcArch.Accessors.Add(new Accessor { Class = converted });
            return;
        }

        svcArch.Utilities.Add(new Utility { Class = converted });
    }

    /// <summary>
    /// Keeps only method names and return types. Parameters, accessibility, IsAbstract and
    /// ImplementsIManagerService are not carried over.
    /// </summary>
    private Class ConvertCSharpClassToClass(CSharpClass cs)
    {
        return new Class
        {
            Name = cs.Name,
            OriginalText = cs.RawText,
            Methods = cs.Methods.Select(m => new Method
            {
                Name = m.Name,
                ReturnType = m.ReturnType
            }).ToList(),
            Properties = cs.Properties.Select(p => new Property
            {
                Name = p.Name,
                Type = p.Type
            }).ToList(),
            FilePath = cs.FilePath
        };
    }

    // Caching
    private readonly Dictionary<DocumentId, (VersionStamp Version, CSharpFile Parsed)> _docCache = [];
    /// <summary>
    /// A count of one makes this an async mutex, and it is taken only in EnsureWorkspaceForRoot.
    /// </summary>
    private readonly SemaphoreSlim _workspaceLock = new(1, 1);

    /// <summary>
    /// Disposes the workspace if one was ever created; nothing else is released here.
    /// </summary>
    public void Dispose() => _workspace?.Dispose();
}
