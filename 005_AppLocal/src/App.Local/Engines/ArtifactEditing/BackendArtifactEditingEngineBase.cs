using Services.App.Local.Accessors;
using Services.App.Local.Engines.ArtifactEditing;
using App.Local.Utilities.Helpers;
using Contracts.Domain.Enums;
using Services.Contracts.Dto;
using Microsoft.CodeAnalysis;       
using Microsoft.CodeAnalysis.Text;

namespace App.Local.Engines.ArtifactEditing;

/// <summary>
/// Base engine that performs Roslyn-based syntax-aware edits for backend C# artifacts.
/// Subclasses only need to specify which <see cref="ArtifactType"/> they handle.
/// </summary>
public abstract partial class BackendArtifactEditingEngineBase : ArtifactEditingEngineBase, IBackendArtifactEditingEngine
{
    /// <summary>
    /// Shared by every operation; each one first calls EnsureSolutionOpenAsync with the request's
    /// ProjectName before touching the workspace.
    /// </summary>
    protected readonly CSharpSolutionAccessor _solutionAccessor;

    /// <summary>
    /// Each derived engine specifies which kind of backend artifact it handles.
    /// </summary>
    protected abstract ArtifactType ArtifactType { get; }

    protected BackendArtifactEditingEngineBase(CSharpSolutionAccessor solutionAccessor)
    {
        _solutionAccessor = solutionAccessor;
    }

    /// <summary>
    /// Canonical form for comparing a document's FilePath with the path built by ProjectPathHelper:
    /// absolute, no trailing separator, lower case. On Windows, "C:\Repo\Svc\..\Svc\Accessors\"
    /// becomes "c:\repo\svc\accessors". Lower-casing makes paths that differ only in case match,
    /// even on case-sensitive file systems.
    /// </summary>
    private static string NormalizePath(string path) =>
    Path.GetFullPath(path)              // 1) resolves “..” and converts to absolute
         .TrimEnd(Path.DirectorySeparatorChar,
                  Path.AltDirectorySeparatorChar)
         .ToLowerInvariant();              // 3) case-insensitive compare

    /// <summary>
    /// Returns empty SourceText instead of failing when the project or document is not found, so an
    /// empty result cannot be told apart from an empty file. FilePath is the computed path either
    /// way.
    /// </summary>
    public virtual async Task<ReadArtifactResultDto> ReadArtifact(ReadArtifactRequestDto request)
    {
        await _solutionAccessor.EnsureSolutionOpenAsync(request.ProjectName);

        var filePath = ProjectPathHelper.GetArtifactFilePath(
          request.ProjectName,
          request.ServiceName,
          ArtifactType,
          request.ArtifactName
        );

        // ProjectName selects the solution to open, while the Roslyn project below is matched by
        // ServiceName. The check runs after EnsureSolutionOpenAsync so the lookup never reads an
        // unloaded workspace.
        if (!_solutionAccessor.IsSolutionLoaded)
            throw new InvalidOperationException("No solution loaded in CSharpSolutionAccessor.");

        // 1) Find the project by name.
        var project = _solutionAccessor.Workspace.CurrentSolution
            .Projects
            .FirstOrDefault(p => p.Name == request.ServiceName);

        // 2) Find the document by exact file path.
        var document = project?.Documents
            .FirstOrDefault(d =>
                NormalizePath(d.FilePath) == NormalizePath(filePath));

        // 3) Grab its current source text, or string.Empty if not found.
        string sourceText = document != null
            ? (await document.GetTextAsync()).ToString()
            : string.Empty;

        // 4) Return the result with all of the metadata.
        return new ReadArtifactResultDto
        {
            ArtifactName = request.ArtifactName,
            FilePath = filePath,
            SourceText = sourceText
        };
    }

    /// <summary>
    /// Replaces the whole text of the artifact's document and saves the solution changes.
    /// </summary>
    public virtual async Task<EditArtifactResultDto> EditArtifact(EditArtifactRequestDto request)
    {
        await _solutionAccessor.EnsureSolutionOpenAsync(request.ProjectName);

        // 1) Determine the .cs file path for this artifact
        string filePath = ProjectPathHelper.GetArtifactFilePath(
            request.ProjectName,
            request.ServiceName,
            ArtifactType,
            request.ArtifactName
        );

        // 2) Ensure we have a solution loaded.
        if (!_solutionAccessor.IsSolutionLoaded)
            throw new InvalidOperationException("No solution loaded in CSharpSolutionAccessor.");

        // 3 & 4) Replace the document's text and persist the change
        await _solutionAccessor.UpdateDocumentAsync(
            filePath,
            request.NewSourceText
        );

        // EditArtifact is the only operation in this class that calls SaveChangesAsync itself. It
        // must follow UpdateDocumentAsync so the replaced text is what gets saved. The result
        // echoes the request text instead of re-reading the document.
        await _solutionAccessor.SaveChangesAsync();

        // 5) Return success
        return new EditArtifactResultDto
        {
            Success = true,
            NewSourceText = request.NewSourceText,
            Message = $"{ArtifactType} class file updated."
        };
    }

    /// <summary>
    /// Scaffolds a new artifact class file via Roslyn, then registers it in DI.
    /// </summary>
    public virtual async Task<CreateArtifactResultDto> CreateArtifact(CreateArtifactRequestDto request)
    {
        // Interface and implementation are both registered under ArtifactName, in the namespace
        // ServiceName plus the artifact folder name: service "Orders" with folder "Accessors"
        // gives "Orders.Accessors". The result reports the path AddClassAsync returned.
        await _solutionAccessor.EnsureSolutionOpenAsync(request.ProjectName);

        // 1) Build the “.cs” file path exactly as EditArtifact does:
        var filePath = ProjectPathHelper.GetArtifactFilePath(
            request.ProjectName,
            request.ServiceName,
            ArtifactType,
            request.ArtifactName
        );

        // 2) Scaffold the class in its folder via Roslyn
        //    This returns the actual file path created.
        string fileCreatedPath = await _solutionAccessor.AddClassAsync(
            request.ProjectName,
            request.ServiceName,
            ArtifactType,
            request.ArtifactName,
            request.InitialSourceText
        );
        // The reopen sits between scaffolding and DI registration, so registration and later edits
        // run on a solution opened after the new file exists.
        await _solutionAccessor.EnsureSolutionOpenAsync(request.ProjectName, reopen: true);

        // 3) Register it in Program.cs as scoped so the DI container can resolve it:
        await RegisterInProgramAsync(
            projectName: request.ProjectName,
            serviceName: request.ServiceName,
            interfaceName: request.ArtifactName,
            implementationName: request.ArtifactName,
            artifactNamespace: request.ServiceName + "." + ProjectPathHelper.ArtifactFolderName(ArtifactType),
            kind: DiRegistrationKind.Scoped
        );

        // 4) Return a success result:
        return new CreateArtifactResultDto
        {
            Success = true,
            Message = $"{ArtifactType} {request.ArtifactName} created via Roslyn and registered in DI.",
            FilePath = fileCreatedPath
        };
    }

    /// <summary>
    /// Shared pattern for the member-level edits below: apply the change through the accessor, then
    /// look the document up again in Workspace.CurrentSolution. Roslyn solutions are immutable
    /// snapshots, so a document fetched before the edit would still hold the old text.
    /// </summary>
    public virtual async Task<EditMethodResultDto> EditMethod(EditMethodRequestDto request)
    {
        await _solutionAccessor.EnsureSolutionOpenAsync(request.ProjectName);

        // build the file path
        var filePath = ProjectPathHelper.GetArtifactFilePath(
            request.ProjectName,
            request.ServiceName,
            ArtifactType,
            request.ArtifactName);

        // 1) replace the method
        await _solutionAccessor.UpdateMethodAsync(
            filePath,
            request.MethodName,
            request.NewMethodSourceText);

        // 2) grab the updated text from the single matching document
        var doc = _solutionAccessor.Workspace.CurrentSolution
                    .Projects.FirstOrDefault(p => p.Name == request.ServiceName)
                  ?.Documents.FirstOrDefault(d =>
                        NormalizePath(d.FilePath) == NormalizePath(filePath));

        // safeguard in case the doc somehow vanished
        string updated = doc is not null
                       ? (await doc.GetTextAsync()).ToString()
                       : string.Empty;

        // Success is true even when the document lookup failed; an empty NewSourceText is then the
        // only sign.
        return new EditMethodResultDto
        {
            Success = true,
            Message = $"Method {request.MethodName} updated.",
            NewSourceText = updated
        };
    }

    /// <summary>
    /// Takes only the full method source. Unlike EditMethod and DeleteMethod, no method name is
    /// passed, and the message does not name the method.
    /// </summary>
    public virtual async Task<AddMethodResultDto> AddMethod(AddMethodRequestDto request)
    {
        await _solutionAccessor.EnsureSolutionOpenAsync(request.ProjectName);

        // build the on-disk path
        var filePath = ProjectPathHelper.GetArtifactFilePath(
            request.ProjectName,
            request.ServiceName,
            ArtifactType,
            request.ArtifactName);

        // 1) add the method via Roslyn
        await _solutionAccessor.AddMethodAsync(
            filePath,
            request.MethodSourceText);

        // 2) grab the updated text from the single matching document
        var doc = _solutionAccessor.Workspace.CurrentSolution
                     .Projects.FirstOrDefault(p => p.Name == request.ServiceName)
                   ?.Documents.FirstOrDefault(d =>
                         NormalizePath(d.FilePath) == NormalizePath(filePath));

        // in case the doc somehow vanished
        string updated = doc is not null
                       ? (await doc.GetTextAsync()).ToString()
                       : string.Empty;

        return new AddMethodResultDto
        {
            Success = true,
            Message = $"Method added.",
            NewSourceText = updated
        };
    }

    /// <summary>
    /// The method is identified only by MethodName, with no signature passed to DeleteMethodAsync.
    /// </summary>
    public virtual async Task<DeleteMethodResultDto> DeleteMethod(DeleteMethodRequestDto request)
    {
        await _solutionAccessor.EnsureSolutionOpenAsync(request.ProjectName);

        // build the on-disk path
        var filePath = ProjectPathHelper.GetArtifactFilePath(
            request.ProjectName,
            request.ServiceName,
            ArtifactType,
            request.ArtifactName);

        // 1) delete the method via Roslyn
        await _solutionAccessor.DeleteMethodAsync(
            filePath,
            request.MethodName);

        // 2) grab the updated text from the single matching document
        var doc = _solutionAccessor.Workspace.CurrentSolution
                     .Projects.FirstOrDefault(p => p.Name == request.ServiceName)
                   ?.Documents.FirstOrDefault(d =>
                         NormalizePath(d.FilePath) == NormalizePath(filePath));

        // safeguard in case the document is gone
        string updated = doc is not null
                         ? (await doc.GetTextAsync()).ToString()
                         : string.Empty;

        return new DeleteMethodResultDto
        {
            Success = true,
            Message = $"Method {request.MethodName} deleted.",
            NewSourceText = updated
        };
    }

    /// <summary>
    /// The message is built from the request's DependencyTypeName and FieldName, not from the
    /// edited source.
    /// </summary>
    public virtual async Task<AddDependencyResultDto> AddDependency(AddDependencyRequestDto request)
    {
        await _solutionAccessor.EnsureSolutionOpenAsync(request.ProjectName);

        var filePath = ProjectPathHelper.GetArtifactFilePath(
            request.ProjectName,
            request.ServiceName,
            ArtifactType,
            request.ArtifactName);

        await _solutionAccessor.AddDependencyAsync(filePath, request.DependencyTypeName, request.FieldName);

        var doc = _solutionAccessor.Workspace.CurrentSolution.Projects.FirstOrDefault(p => p.Name == request.ServiceName)
                   ?.Documents.FirstOrDefault(d =>
                         NormalizePath(d.FilePath) == NormalizePath(filePath));

        // safeguard in case the doc somehow vanished
        string updated = doc is not null
                         ? (await doc.GetTextAsync()).ToString()
                         : string.Empty;

        return new AddDependencyResultDto
        {
            Success = true,
            Message = $"Dependency {request.DependencyTypeName} injected as {request.FieldName}.",
            NewSourceText = updated
        };
    }

    /// <summary>
    /// Like AddProperty, this takes the member's full source text and returns the document's text
    /// after the addition.
    /// </summary>
    public virtual async Task<AddFieldResultDto> AddField(AddFieldRequestDto request)
    {
        await _solutionAccessor.EnsureSolutionOpenAsync(request.ProjectName);

        var filePath = ProjectPathHelper.GetArtifactFilePath(
            request.ProjectName,
            request.ServiceName,
            ArtifactType,
            request.ArtifactName);

        await _solutionAccessor.AddFieldAsync(filePath, request.FieldSourceText);

        var doc = _solutionAccessor.Workspace.CurrentSolution.Projects.FirstOrDefault(p => p.Name == request.ServiceName)
                   ?.Documents.FirstOrDefault(d =>
                         NormalizePath(d.FilePath) == NormalizePath(filePath));

        // safeguard in case the doc somehow vanished
        string updated = doc is not null
                         ? (await doc.GetTextAsync()).ToString()
                         : string.Empty;

        return new AddFieldResultDto
        {
            Success = true,
            Message = $"Field added.",
            NewSourceText = updated
        };
    }

    public virtual async Task<AddPropertyResultDto> AddProperty(AddPropertyRequestDto request)
    {
        await _solutionAccessor.EnsureSolutionOpenAsync(request.ProjectName);

        var filePath = ProjectPathHelper.GetArtifactFilePath(
            request.ProjectName,
            request.ServiceName,
            ArtifactType,
            request.ArtifactName);

        await _solutionAccessor.AddPropertyAsync(filePath, request.PropertySourceText);

        var doc = _solutionAccessor.Workspace.CurrentSolution.Projects.FirstOrDefault(p => p.Name == request.ServiceName)
                   ?.Documents.FirstOrDefault(d =>
                         NormalizePath(d.FilePath) == NormalizePath(filePath));

        string updated = doc is not null
                         ? (await doc.GetTextAsync()).ToString()
                         : string.Empty;

        return new AddPropertyResultDto
        {
            Success = true,
            Message = $"Property added.",
            NewSourceText = updated
        };
    }
}
