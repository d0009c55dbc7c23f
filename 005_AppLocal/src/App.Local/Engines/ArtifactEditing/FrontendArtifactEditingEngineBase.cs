/*
 * Creates, reads, overwrites and deletes one front-end artifact file, each through a path built
 * from the project name, the subclass's artifact type and the artifact name. Create throws when
 * the file already exists. Edit and delete report a missing file as Success false, and read
 * returns empty text for it. Every operation is virtual, so a subclass can replace any of them.
 */
using App.Local.Utilities.Helpers;
using Contracts.Domain.Enums;
using Services.Contracts.Dto;

namespace Services.App.Local.Engines.ArtifactEditing;

/// <summary>
/// Base engine for front-end artifacts: files under the user project's react-app/src (views and components as .tsx,
/// stores and utilities as .ts). Subclasses only name the <see cref="ArtifactType"/> they handle.
/// </summary>
public abstract class FrontendArtifactEditingEngineBase : IArtifactEditingEngine
{
    protected abstract ArtifactType ArtifactType { get; }

    /// <summary>
    /// The service name is passed as empty, so a request's ServiceName never affects front-end
    /// paths.
    /// </summary>
    private string GetFilePath(string projectName, string artifactName) =>
        ProjectPathHelper.GetArtifactFilePath(projectName, string.Empty, ArtifactType, artifactName);

    public virtual async Task<CreateArtifactResultDto> CreateArtifact(CreateArtifactRequestDto request)
    {
        var filePath = GetFilePath(request.ProjectName, request.ArtifactName);
        // An existing file raises an exception here, whereas edit and delete report a missing file
        // in their result.
        if (File.Exists(filePath))
            throw new InvalidOperationException(
                $"A file named {Path.GetFileName(filePath)} already exists in react-app/src/{ProjectPathHelper.ArtifactFolderName(ArtifactType)}.");

        // Creates the artifact folder when it is missing; the call does nothing when the folder
        // already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        await File.WriteAllTextAsync(filePath, request.InitialSourceText);

        return new CreateArtifactResultDto { Success = true, Message = $"{ArtifactType} {request.ArtifactName} created.", FilePath = filePath };
    }

    public virtual async Task<ReadArtifactResultDto> ReadArtifact(ReadArtifactRequestDto request)
    {
        var filePath = GetFilePath(request.ProjectName, request.ArtifactName);
        // A missing file yields empty SourceText, the same as an empty file would.
        return new ReadArtifactResultDto
        {
            ArtifactName = request.ArtifactName,
            FilePath = filePath,
            SourceText = File.Exists(filePath) ? await File.ReadAllTextAsync(filePath) : string.Empty
        };
    }

    public virtual async Task<EditArtifactResultDto> EditArtifact(EditArtifactRequestDto request)
    {
        var filePath = GetFilePath(request.ProjectName, request.ArtifactName);
        // Editing never creates a file. A missing artifact must go through CreateArtifact first.
        if (!File.Exists(filePath))
            return new EditArtifactResultDto { Success = false, Message = $"{ArtifactType} {request.ArtifactName} not found." };

        // Replaces the whole file with NewSourceText, without merging in the old content.
        await File.WriteAllTextAsync(filePath, request.NewSourceText);
        return new EditArtifactResultDto { Success = true, NewSourceText = request.NewSourceText, Message = $"{ArtifactType} file updated." };
    }

    /// <summary>
    /// The work is synchronous, and each result is wrapped in a completed task to fit the async
    /// interface.
    /// </summary>
    public virtual Task<DeleteArtifactResultDto> DeleteArtifact(DeleteArtifactRequestDto request)
    {
        var filePath = GetFilePath(request.ProjectName, request.ArtifactName);
        if (!File.Exists(filePath))
            return Task.FromResult(new DeleteArtifactResultDto { Success = false, Message = $"{ArtifactType} {request.ArtifactName} not found.", FilePath = filePath });

        // Deletes only the file. The now empty folder created by CreateArtifact is left in place.
        File.Delete(filePath);
        return Task.FromResult(new DeleteArtifactResultDto { Success = true, Message = $"{ArtifactType} {request.ArtifactName} deleted.", FilePath = filePath });
    }
}
