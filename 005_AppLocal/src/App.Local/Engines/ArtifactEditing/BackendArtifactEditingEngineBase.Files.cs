using App.Local.Utilities.Helpers;
using Services.Contracts.Dto;

namespace App.Local.Engines.ArtifactEditing;

public abstract partial class BackendArtifactEditingEngineBase
{
    /// <summary>
    /// Removes the artifact's document from the solution, its file from disk and, where its service has a Program.cs,
    /// its DI registration there.
    /// </summary>
    public virtual async Task<DeleteArtifactResultDto> DeleteArtifact(DeleteArtifactRequestDto request)
    {
        await _solutionAccessor.EnsureSolutionOpenAsync(request.ProjectName);

        var filePath = ProjectPathHelper.GetArtifactFilePath(request.ProjectName, request.ServiceName, ArtifactType, request.ArtifactName);
        // A false result leaves Program.cs untouched, so the DI registration is only removed once
        // the class itself has been deleted.
        if (!await _solutionAccessor.DeleteClassAsync(request.ProjectName, filePath))
            return new DeleteArtifactResultDto { Success = false, Message = $"{ArtifactType} {request.ArtifactName} not found.", FilePath = filePath };

        var programFilePath = ProjectPathHelper.GetProgramCsPath(request.ProjectName, request.ServiceName);
        // A service without a Program.cs has no registration to remove, and the delete still
        // reports success.
        if (File.Exists(programFilePath))
            await RemoveDiRegistrationAsync(programFilePath, request.ArtifactName, ProjectPathHelper.ArtifactFolderName(ArtifactType), request.ServiceName);

        return new DeleteArtifactResultDto { Success = true, Message = $"{ArtifactType} {request.ArtifactName} deleted.", FilePath = filePath };
    }

    /// <summary>
    /// Scaffolds the artifact's class file via Roslyn without registering it in DI: contracts, enums and static utilities
    /// are not services.
    /// </summary>
    protected async Task<CreateArtifactResultDto> CreateUnregisteredArtifact(CreateArtifactRequestDto request)
    {
        await _solutionAccessor.EnsureSolutionOpenAsync(request.ProjectName);

        var filePath = await _solutionAccessor.AddClassAsync(
            request.ProjectName, request.ServiceName, ArtifactType, request.ArtifactName, request.InitialSourceText);
        // The solution is reopened after AddClassAsync, as CreateArtifact does, so later edits run
        // on a solution opened after the new file exists.
        await _solutionAccessor.EnsureSolutionOpenAsync(request.ProjectName, reopen: true);

        return new CreateArtifactResultDto { Success = true, Message = $"{ArtifactType} {request.ArtifactName} created via Roslyn.", FilePath = filePath };
    }
}
