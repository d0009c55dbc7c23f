using Services.Contracts.Dto;

namespace Services.App.Local.Engines.ArtifactEditing;

/// <summary>
/// Creates, reads, replaces and deletes one kind of artifact file in a user's project.
/// </summary>
public interface IArtifactEditingEngine
{
    Task<CreateArtifactResultDto> CreateArtifact(CreateArtifactRequestDto request);
    Task<ReadArtifactResultDto> ReadArtifact(ReadArtifactRequestDto request);
    Task<EditArtifactResultDto> EditArtifact(EditArtifactRequestDto request);
    Task<DeleteArtifactResultDto> DeleteArtifact(DeleteArtifactRequestDto request);
}

/// <summary>
/// Edits the members of a back-end C# artifact: methods, fields, properties and constructor-injected dependencies.
/// </summary>
public interface IBackendArtifactEditingEngine : IArtifactEditingEngine
{
    Task<AddMethodResultDto> AddMethod(AddMethodRequestDto request);
    Task<EditMethodResultDto> EditMethod(EditMethodRequestDto request);
    Task<DeleteMethodResultDto> DeleteMethod(DeleteMethodRequestDto request);
    Task<AddFieldResultDto> AddField(AddFieldRequestDto request);
    Task<AddPropertyResultDto> AddProperty(AddPropertyRequestDto request);
    Task<AddDependencyResultDto> AddDependency(AddDependencyRequestDto request);
}
