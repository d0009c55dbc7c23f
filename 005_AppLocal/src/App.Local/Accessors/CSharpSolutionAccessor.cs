/*
 * Wraps a Roslyn MSBuildWorkspace so callers can open one solution, query its projects and
 * documents, and edit C# files through syntax trees. Documents are found by exact file path in a
 * cached Solution snapshot, and each edit rewrites the snapshot. Most edits then push the snapshot
 * back to the workspace through ApplySolutionWithCheck. AddClassAsync and UpdateSolution only
 * change the cached snapshot, so their changes reach the workspace on the next apply, for example
 * SaveChangesAsync. A solution must be opened first; until then lookups return empty results or
 * null, and most edits return without doing anything.
 */
using Contracts.Domain.Enums;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.MSBuild;

namespace Services.App.Local.Accessors;

public partial class CSharpSolutionAccessor
{
    /// <summary>
    /// Owned by this class and disposed whenever another solution is opened or the current one is
    /// closed.
    /// </summary>
    private MSBuildWorkspace _workspace;
    /// <summary>
    /// Working snapshot that every lookup reads from. It can run ahead of
    /// _workspace.CurrentSolution after UpdateSolution or AddClassAsync, until the next apply.
    /// </summary>
    private Solution _solution;

    public bool IsSolutionLoaded => _solution != null;
    public string SolutionPath { get; private set; }

    public Microsoft.CodeAnalysis.Workspace Workspace => _workspace;

    /// <summary>
    /// Returns the cached snapshot, which can include changes not yet applied to Workspace.
    /// </summary>
    public Solution CurrentSolution => _solution;

    /// <summary>
    /// The previous workspace is disposed before the new one is created, so only one solution is
    /// held at a time. SolutionPath is assigned only after the open completes.
    /// </summary>
    public async Task OpenSolutionAsync(string projectName, string solutionFileName = "Services.sln")
    {
        if (_workspace is not null)
        {
            _workspace.Dispose();
            _workspace = null;
            _solution = null;
        }

        var solutionPath = global::App.Local.Utilities.Helpers.ProjectPathHelper.GetSolutionFilePath(projectName, solutionFileName);
        
        _workspace = MSBuildWorkspace.Create();
        _solution = await _workspace.OpenSolutionAsync(solutionPath);
        SolutionPath = solutionPath;

    }

    public Task CloseSolutionAsync()
    {
        _workspace?.Dispose();
        _workspace = null;
        _solution = null;
        SolutionPath = null;
        return Task.CompletedTask;
    }


    public IEnumerable<string> GetProjectNames()
    {
        // Yields nothing when no solution is loaded, so callers need no null check.
        return _solution?.Projects.Select(p => p.Name) ?? Enumerable.Empty<string>();
    }

    /// <summary>
    /// Looks up the project by serviceName. The result lists the simple names of classes,
    /// interfaces and structs from every document, including nested types. Records and enums are
    /// left out. A partial type declared in two files appears twice.
    /// </summary>
    public async Task<IEnumerable<string>> GetAllTypesInProject(string projectName, string serviceName)
    {
        var project = _solution?.Projects.FirstOrDefault(p => p.Name == serviceName);
        if (project is null) return Enumerable.Empty<string>();

        var types = new List<string>();
        foreach (var doc in project.Documents)
        {
            var tree = await doc.GetSyntaxTreeAsync();
            // Documents without a syntax tree, such as non-C# files, are skipped.
            if (tree is null) continue;

            var root = await tree.GetRootAsync();
            var nodes = root.DescendantNodes().OfType<CSharpSyntaxNode>()
                            .Where(n => n is ClassDeclarationSyntax or InterfaceDeclarationSyntax or StructDeclarationSyntax)
                            .Cast<BaseTypeDeclarationSyntax>();
            types.AddRange(nodes.Select(n => n.Identifier.Text));
        }
        return types;
    }

    /// <summary>
    /// Returns paths of the serviceName project's documents whose path starts with the artifact
    /// folder. Documents without a path are left out. The query reads the snapshot held at call
    /// time.
    /// </summary>
    public IEnumerable<string> GetDocumentPaths(string projectName, string serviceName, ArtifactType artifactType)
    {
        var folder = global::App.Local.Utilities.Helpers.ProjectPathHelper.GetArtifactFolder(projectName, serviceName, artifactType);
        var project = _solution?.Projects.FirstOrDefault(p => p.Name == serviceName);
        return project?.Documents
            .Where(d => d.FilePath != null && d.FilePath.StartsWith(folder))
            .Select(d => d.FilePath) ?? Enumerable.Empty<string>();
    }

    public async Task<SyntaxTree> GetSyntaxTreeAsync(string filePath)
    {
        var document = GetDocumentByPath(filePath);
        if (document is null) return null;
        return await document.GetSyntaxTreeAsync();
    }

    public async Task<SemanticModel> GetSemanticModelAsync(string filePath)
    {
        var document = GetDocumentByPath(filePath);
        if (document is null) return null;
        return await document.GetSemanticModelAsync();
    }

    /// <summary>
    /// Applies the given solution to the workspace. _solution is refreshed from the workspace
    /// before the result is checked, so it matches the workspace even when the apply fails. With no
    /// workspace or a null solution, nothing happens.
    /// </summary>
    private void ApplySolutionWithCheck(Solution solution, string context)
    {
        if (_workspace is not null && solution is not null)
        {
            // Roslyn rejects a solution that was not forked from the workspace's current solution.
            // Edits must therefore start from a document in _solution, which is refreshed after
            // every apply.
            var result = _workspace.TryApplyChanges(solution);
            _solution = _workspace.CurrentSolution;
            if (!result)
            {
                throw new InvalidOperationException($"TryApplyChanges failed in {context}.");
            }
        }
    }

    /// <summary>
    /// Replaces the document's whole text. An unknown path is ignored without error.
    /// </summary>
    public async Task UpdateDocumentAsync(string filePath, string newSourceText)
    {
        var document = GetDocumentByPath(filePath);
        if (document is null) return;

        var newDocument = document.WithText(Microsoft.CodeAnalysis.Text.SourceText.From(newSourceText));
        ApplySolutionWithCheck(newDocument.Project.Solution, $"UpdateDocumentAsync on '{filePath}'");
    }

    /// <summary>
    /// Pushes pending snapshot changes, such as those from AddClassAsync or UpdateSolution, to the
    /// workspace.
    /// </summary>
    public async Task SaveChangesAsync()
    {
        if (_workspace == null || _solution == null) return;
        ApplySolutionWithCheck(_solution, "SaveChangesAsync");
    }

    /// <summary>
    /// Only swaps the cached snapshot. Later edits build on it, and the workspace sees it at the
    /// next ApplySolutionWithCheck.
    /// </summary>
    public void UpdateSolution(Solution newSolution)
    {
        _solution = newSolution;
    }

    /// <summary>
    /// Writes a new class file and adds it to the snapshot as a document, then returns the target
    /// path. Other files with the same name are removed first. For className "HomeManager", the
    /// target is "&lt;artifact folder&gt;/HomeManager.cs". A HomeManager.cs document elsewhere in
    /// the project is removed from the project and deleted from disk. The new document is not
    /// applied to the workspace here.
    /// </summary>
    public async Task<string> AddClassAsync(
    string projectName,
    string serviceName,
    ArtifactType artifactType,
    string className,
    string classSourceText)
    {
        if (!IsSolutionLoaded)
            throw new InvalidOperationException("No solution loaded");

        // 1) Find the Project in the current Solution
        var proj = CurrentSolution.Projects
                        .FirstOrDefault(p => p.Name == serviceName)
                   ?? throw new InvalidOperationException($"Project {serviceName} not found.");

        // 2) Determine where the new document should live
        //    e.g. projectName/serviceName/artifactType
        string folderPath = global::App.Local.Utilities.Helpers.ProjectPathHelper.GetArtifactFolder(projectName, serviceName, artifactType);

        // Creates the folder if it is missing, so writing the file below cannot fail for a missing
        // directory.
        Directory.CreateDirectory(folderPath);

        string managerTargetPath = Path.Combine(folderPath, className + ".cs");

        var docsToRemove = proj.Documents
            .Where(d => d.Name == className + ".cs")
            .ToList();
        
        foreach (var doc in docsToRemove)
        {
            // Skip if the document is the target file
            if (string.Equals(doc.FilePath, managerTargetPath, StringComparison.InvariantCultureIgnoreCase))
                continue;

            // Remove the document from the project
            proj = proj.RemoveDocument(doc.Id);
            // Keeps the cached snapshot in step after each removal, because proj is a new
            // immutable project every time.
            this._solution = proj.Solution;

            // Delete the file from the file system if it exists
            if (File.Exists(doc.FilePath))
            {
                File.Delete(doc.FilePath);
            }
        }
        // This second pass works on the file system, not the project. It deletes same-named files
        // anywhere under the project directory, even ones the project does not include, except the
        // target path.
        var projectDirectory = Path.GetDirectoryName(proj.FilePath);
        var allFiles = Directory.GetFiles(projectDirectory, className + ".cs", SearchOption.AllDirectories).ToList();
        var filesToDelete = allFiles.Where(f => !string.Equals(f, managerTargetPath, StringComparison.InvariantCultureIgnoreCase)).ToList();

        foreach (var file in filesToDelete)
        {
            File.Delete(file);
        }

        // 4) If there's still a document with the same FilePath, it is a conflict
        bool stillExists = proj.Documents.Any(d => d.FilePath == managerTargetPath);
        // This check runs after the removals and deletions above. Those deletions stay on disk
        // when the exception is thrown.
        if (stillExists)
        {
            throw new InvalidOperationException(
                $"A class file named {className}.cs already exists in {serviceName}/{artifactType}.");
        }

        // 5) Write the new class code to disk
        await File.WriteAllTextAsync(managerTargetPath, classSourceText);

        // 6) Add the new file as a new Document
        var newDoc = proj.AddDocument(className + ".cs", classSourceText, filePath: managerTargetPath);
        // Only the snapshot changes here. Call SaveChangesAsync to apply it to the workspace.
        this.UpdateSolution(newDoc.Project.Solution);

        // 7) Return the path so you can open it in the editor
        return managerTargetPath;
    }

    /// <summary>
    /// Returns the first method with that name in document order, searching nested types too, so
    /// the first overload wins. ToFullString includes its leading comments and whitespace. It
    /// returns null if the file or method is not found.
    /// </summary>
    public async Task<string> GetMethodSourceAsync(string filePath, string methodName)
    {
        var document = GetDocumentByPath(filePath);
        if (document is null) return null;
        var tree = await document.GetSyntaxTreeAsync();
        if (tree is null) return null;

        var root = await tree.GetRootAsync();
        var methodNode = root.DescendantNodes().OfType<MethodDeclarationSyntax>()
                             .FirstOrDefault(m => m.Identifier.Text == methodName);

        return methodNode?.ToFullString();
    }

    /// <summary>
    /// Swaps the first method with that name for the parsed replacement. If the file, the method or
    /// a parsable method declaration is missing, the call returns without changes.
    /// </summary>
    public async Task UpdateMethodAsync(string filePath, string methodName, string newMethodSource)
    {
        var doc = GetDocumentByPath(filePath);
        if (doc is null) return;

        var tree = await doc.GetSyntaxTreeAsync();
        if (tree is null) return;
        var root = await tree.GetRootAsync();

        var oldMethod = root.DescendantNodes().OfType<MethodDeclarationSyntax>()
                            .FirstOrDefault(m => m.Identifier.Text == methodName);
        if (oldMethod == null) return;

        var newMethod = SyntaxFactory.ParseMemberDeclaration(newMethodSource) as MethodDeclarationSyntax;
        if (newMethod == null) return;

        var newRoot = root.ReplaceNode(oldMethod, newMethod);
        var newDoc = doc.WithSyntaxRoot(newRoot);
        ApplySolutionWithCheck(newDoc.Project.Solution, $"UpdateMethodAsync on '{filePath}', method {methodName}");
    }

    /// <summary>
    /// Appends the parsed method to the end of the first class in the file. For nested classes,
    /// that is the outermost one. Text that does not parse cleanly as a method is ignored.
    /// </summary>
    public async Task AddMethodAsync(string filePath, string methodSourceText)
    {
        var doc = GetDocumentByPath(filePath);
        if (doc is null) return;
        var tree = await doc.GetSyntaxTreeAsync();
        if (tree is null) return;
        var root = await tree.GetRootAsync();

        var classNode = root.DescendantNodes().OfType<ClassDeclarationSyntax>().FirstOrDefault();
        if (classNode == null) return;

        var newMethod = SyntaxFactory.ParseMemberDeclaration(methodSourceText) as MethodDeclarationSyntax;
        if (newMethod == null || newMethod.ContainsDiagnostics) return;

        var newClass = classNode.AddMembers(newMethod);
        var newRoot = root.ReplaceNode(classNode, newClass);
        var newDoc = doc.WithSyntaxRoot(newRoot);
        ApplySolutionWithCheck(newDoc.Project.Solution, $"AddMethodAsync on '{filePath}'");
    }

    /// <summary>
    /// Searches only the direct members of the first class and removes the first method with that
    /// name. KeepNoTrivia also drops the comments and whitespace attached to it.
    /// </summary>
    public async Task DeleteMethodAsync(string filePath, string methodName)
    {
        var doc = GetDocumentByPath(filePath);
        if (doc is null) return;
        var tree = await doc.GetSyntaxTreeAsync();
        if (tree is null) return;
        var root = await tree.GetRootAsync();

        var classNode = root.DescendantNodes().OfType<ClassDeclarationSyntax>().FirstOrDefault();
        if (classNode == null) return;

        var methodNode = classNode.Members.OfType<MethodDeclarationSyntax>()
                                         .FirstOrDefault(m => m.Identifier.Text == methodName);
        if (methodNode == null) return;

        var newClass = classNode.RemoveNode(methodNode, SyntaxRemoveOptions.KeepNoTrivia);
        var newRoot = root.ReplaceNode(classNode, newClass);
        var newDoc = doc.WithSyntaxRoot(newRoot);
        ApplySolutionWithCheck(newDoc.Project.Solution, $"DeleteMethodAsync on '{filePath}', method {methodName}");
    }

    /// <summary>
    /// Text that does not parse as a field declaration, for example a property, is ignored without
    /// error.
    /// </summary>
    public async Task AddFieldAsync(string filePath, string fieldSourceText)
    {
        var doc = GetDocumentByPath(filePath);
        if (doc is null) return;
        var tree = await doc.GetSyntaxTreeAsync();
        if (tree is null) return;
        var root = await tree.GetRootAsync();

        var classNode = root.DescendantNodes().OfType<ClassDeclarationSyntax>().FirstOrDefault();
        if (classNode == null) return;

        var fieldDecl = SyntaxFactory.ParseMemberDeclaration(fieldSourceText) as FieldDeclarationSyntax;
        if (fieldDecl == null) return;

        var newClass = classNode.AddMembers(fieldDecl);
        var newRoot = root.ReplaceNode(classNode, newClass);
        var newDoc = doc.WithSyntaxRoot(newRoot);
        ApplySolutionWithCheck(newDoc.Project.Solution, $"AddFieldAsync on '{filePath}'");
    }

    /// <summary>
    /// Text that does not parse as a property declaration is ignored without error.
    /// </summary>
    public async Task AddPropertyAsync(string filePath, string propertySourceText)
    {
        var doc = GetDocumentByPath(filePath);
        if (doc is null) return;
        var tree = await doc.GetSyntaxTreeAsync();
        if (tree is null) return;
        var root = await tree.GetRootAsync();

        var classNode = root.DescendantNodes().OfType<ClassDeclarationSyntax>().FirstOrDefault();
        if (classNode == null) return;

        var propDecl = SyntaxFactory.ParseMemberDeclaration(propertySourceText) as PropertyDeclarationSyntax;
        if (propDecl == null) return;

        var newClass = classNode.AddMembers(propDecl);
        var newRoot = root.ReplaceNode(classNode, newClass);
        var newDoc = doc.WithSyntaxRoot(newRoot);
        ApplySolutionWithCheck(newDoc.Project.Solution, $"AddPropertyAsync on '{filePath}'");
    }

    /// <summary>
    /// Adds a private readonly field and a matching constructor parameter plus assignment. For type
    /// IRepo and name repo, it appends "private readonly IRepo repo;". It then adds "IRepo repo" to
    /// the first constructor's parameters and "this.repo = repo;" to its body. If the class has no
    /// constructor, it creates one.
    /// </summary>
    public async Task AddDependencyAsync(string filePath, string dependencyTypeName, string fieldName)
    {
        var doc = GetDocumentByPath(filePath);
        if (doc is null) return;
        var tree = await doc.GetSyntaxTreeAsync();
        if (tree is null) return;
        var root = await tree.GetRootAsync();

        var classNode = root.DescendantNodes().OfType<ClassDeclarationSyntax>().FirstOrDefault();
        if (classNode == null) return;

        // Parse a field declaration:
        var fieldCode = $"private readonly {dependencyTypeName} {fieldName};";
        var fieldDecl = SyntaxFactory.ParseMemberDeclaration(fieldCode) as FieldDeclarationSyntax;
        if (fieldDecl == null) return;

        var newClass = classNode.AddMembers(fieldDecl);

        // The constructor is looked up in newClass rather than classNode. ReplaceNode below needs
        // a node from the same tree it is called on.
        var ctor = newClass.Members.OfType<ConstructorDeclarationSyntax>().FirstOrDefault();
        if (ctor == null)
        {
            // If no constructor, create one.
            // e.g. public HomeManager(string something) { ... }
            ctor = SyntaxFactory.ConstructorDeclaration(newClass.Identifier.Text)
                .WithModifiers(SyntaxFactory.TokenList(SyntaxFactory.Token(SyntaxKind.PublicKeyword)))
                .WithParameterList(
                    SyntaxFactory.ParameterList(
                        SyntaxFactory.SingletonSeparatedList(
                            SyntaxFactory.Parameter(SyntaxFactory.Identifier(fieldName))
                                .WithType(SyntaxFactory.ParseTypeName(dependencyTypeName))
                        )
                    )
                )
                .WithBody(
                    SyntaxFactory.Block(
                        SyntaxFactory.ParseStatement($"this.{fieldName} = {fieldName};")
                    )
                )
                .NormalizeWhitespace();

            newClass = newClass.AddMembers(ctor);
        }
        else
        {
            // We have an existing constructor, so add the dependency as a param + assignment
            var existingParams = ctor.ParameterList.Parameters.ToList();
            var newParam = SyntaxFactory.Parameter(SyntaxFactory.Identifier(fieldName))
                                       .WithType(SyntaxFactory.ParseTypeName(dependencyTypeName))
                                       .NormalizeWhitespace();

            // A parameter with the same name is not added twice, but the assignment below is still
            // appended.
            if (!existingParams.Any(p => p.Identifier.Text == fieldName))
            {
                existingParams.Add(newParam);
            }

            var newParamList = SyntaxFactory.ParameterList(SyntaxFactory.SeparatedList(existingParams));

            var assignStmt = SyntaxFactory.ParseStatement($"this.{fieldName} = {fieldName};");
            // An expression-bodied constructor becomes a block. "=> _log = log;" turns into "{
            // _log = log; this.repo = repo; }".
            var newBody = (ctor.Body ?? (ctor.ExpressionBody is null
                    ? SyntaxFactory.Block()
                    : SyntaxFactory.Block(SyntaxFactory.ExpressionStatement(ctor.ExpressionBody.Expression))))
                .AddStatements(assignStmt);

            // The expression body and its semicolon are cleared because a constructor cannot have
            // both a block and an expression body.
            var newCtor = ctor
                .WithParameterList(newParamList)
                .WithBody(newBody)
                .WithExpressionBody(null)
                .WithSemicolonToken(default(SyntaxToken));

            newClass = newClass.ReplaceNode(ctor, newCtor);
        }

        var newRoot = root.ReplaceNode(classNode, newClass);
        var newDoc = doc.WithSyntaxRoot(newRoot);
        ApplySolutionWithCheck(newDoc.Project.Solution, $"AddDependencyAsync on '{filePath}'");
    }

    /// <summary>
    /// Uses an exact, case-sensitive match on the file path. When a file is linked into several
    /// projects, the document from the first project in solution order is returned.
    /// </summary>
    private Document GetDocumentByPath(string filePath)
    {
        if (_solution is null) return null;
        foreach (var project in _solution.Projects)
        {
            var doc = project.Documents.FirstOrDefault(d => d.FilePath is not null && d.FilePath == filePath);
            if (doc is not null) return doc;
        }
        return null;
    }
 
}
