namespace Contracts.Domain.Enums;

/// <summary>
/// The tool name used for controlled mutations of relative repository paths (add/delete/rename/move).
/// </summary>
public enum RepoFsOperation
{
    AddFile,
    DeleteFile,
    RenameFile,
    MoveFile,
    AddDirectory,
    DeleteDirectory,
    RenameDirectory,
    MoveDirectory
}
