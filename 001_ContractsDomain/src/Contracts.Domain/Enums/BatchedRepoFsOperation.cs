namespace Contracts.Domain.Enums;

/// <summary>
/// One operation of a batched repository edit: the RepoFsOperation ones plus editing and replacing a file's content.
/// </summary>
public enum BatchedRepoFsOperation
{
    AddFile,
    EditFile,
    ReplaceFile,
    DeleteFile,
    RenameFile,
    MoveFile,
    AddDirectory,
    DeleteDirectory,
    RenameDirectory,
    MoveDirectory
}
