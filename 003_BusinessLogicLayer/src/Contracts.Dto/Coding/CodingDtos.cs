/*
 * Plain request and response shapes with no behaviour, spread over several namespaces: general
 * coding operations in Contracts.Dto, batched file-system edits in Contracts.Dto.RepoFs, thread
 * messages in Contracts.Dto.Chat, task lookups in Contracts.Dto.Tasks, and undo requests in
 * Services.Contracts.Dto, which callers must import separately. Properties are mutable
 * auto-properties so a JSON serializer can fill them. Non-nullable strings start empty and lists
 * start as new instances, so an omitted field reads as empty, not null, unless the payload sends
 * null explicitly.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto
{
    // CodingManager's requests and answers: chat, config values, file tree, diffs, search, file and directory edits.

    public class InitiateCodingChatDto
    {
        public string ProjectName { get; set; } = string.Empty;
        public Guid ProjectId { get; set; }
        /// <summary>
        /// TaskId is optional here while ProjectId is not; a Guid left out of the JSON reads as
        /// Guid.Empty rather than failing.
        /// </summary>
        public Guid? TaskId { get; set; }
    }

    public class InitiateChatRequestDto
    {
        public Guid ProjectId { get; set; }
        public AgentType AgentType { get; set; }
        public Guid? TaskId { get; set; }
    }

    public class InitiateChatResponseDto
    {
        public string ThreadId { get; set; } = string.Empty;
    }

    public class GetAllConfigsRequestDto
    {
        public Guid ProjectId { get; set; }
        /// <summary>
        /// Unlike the other request types, TaskId here is a nullable string rather than a Guid, so
        /// text that does not parse as a Guid still passes deserialization.
        /// </summary>
        public string? TaskId { get; set; }
    }

    public class GetAllConfigsResponseDto
    {
        public List<ConfigItemDto> Configs { get; set; } = new();
    }

    public class UpdateConfigRequestDto
    {
        public Guid ProjectId { get; set; }
        public string Name { get; set; } = string.Empty;
        public ConfigType Type { get; set; }
        public string? Value { get; set; }
        public bool IsSecret { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// Unlike ClassDto's Visibility, these enum properties carry no JsonStringEnumConverter
        /// attribute, so their wire form depends on the serializer's options.
        /// </summary>
        public ConfigDiffOperation Operation { get; set; }
        public Guid? TaskId { get; set; }
    }

    public class AddConfigDiffToTaskRequestDto
    {
        public Guid ProjectId { get; set; }
        public Guid TaskId { get; set; }
        public ConfigDiffOperation Operation { get; set; }
        public string ConfigName { get; set; } = string.Empty;
        public string? Description { get; set; }
        public ConfigType Type { get; set; }
        /// <summary>
        /// The value can arrive in ConfigValue or SecretValue, both optional, next to the IsSecret
        /// flag; the type itself does not tie the flag to either field.
        /// </summary>
        public string? ConfigValue { get; set; }
        public string? SecretValue { get; set; }
        public bool IsSecret { get; set; }
    }

    public class TaskRequestDto
    {
        public Guid ProjectId { get; set; }
        public Guid TaskId { get; set; }
    }

    public class UserIdDto
    {
        public string UserId { get; set; } = string.Empty;
    }

    public class CommitChangesRequestDto
    {
        public string ProjectName { get; set; } = string.Empty;
        public string CommitMessage { get; set; } = string.Empty;
        public string? AuthorName { get; set; }
        public string? AuthorEmail { get; set; }
    }

    public class CreateRepoRequestDto
    {
        public string Owner { get; set; } = string.Empty;
        public string RepoName { get; set; } = string.Empty;
        /// <summary>
        /// UserId is a Guid here but a string in UserIdDto.
        /// </summary>
        public Guid UserId { get; set; }
        public string Description { get; set; } = string.Empty;
    }

    public class GetProjectFileTreeRequestDto
    {
        public string ProjectName { get; set; } = string.Empty;
    }

    public class GetProjectFileTreeAtRequestDto
    {
        public string ProjectName { get; set; } = string.Empty;
        /// <summary>
        /// BaseDirectory is optional, and it is the only difference from
        /// GetProjectFileTreeRequestDto.
        /// </summary>
        public string? BaseDirectory { get; set; }
    }

    public class GetStructuredPlainTextFileTreeResponseDto
    {
        public string PlainTextTree { get; set; } = string.Empty;
    }

    /// <summary>
    /// A recursive tree: each node holds its own files and child nodes, and both lists start empty,
    /// so a leaf needs no extra setup.
    /// </summary>
    public class DirectoryNodeDto
    {
        public string Name { get; set; } = string.Empty;
        public List<DirectoryNodeDto> Subdirectories { get; set; } = new();
        public List<FileEntryDto> Files { get; set; } = new();
    }

    public class FileEntryDto
    {
        public string FileName { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
    }

    public class GetDiffsRequestDto
    {
        /// <summary>
        /// The project can be named by ProjectName or ProjectId, both optional. The derived
        /// requests inherit all three fields.
        /// </summary>
        public string? ProjectName { get; set; }
        public Guid? ProjectId { get; set; }
        public Guid? TaskId { get; set; }
    }

    public class GetFileDiffsRequestDto : GetDiffsRequestDto
    {
        public List<string> FilePaths { get; set; } = new();
    }

    /// <summary>
    /// This type is declared with a semicolon instead of a body, so it adds no members to
    /// GetDiffsRequestDto.
    /// </summary>
    public class ListChangedFilesRequestDto : GetDiffsRequestDto;

    public class ListChangedFilesResponseDto
    {
        public List<ChangedFileDto> ChangedFiles { get; set; } = new();
        public List<ConfigDiffDto> ConfigDiffs { get; set; } = new();
    }

    public class ChangedFileDto
    {
        public string RelativePath { get; set; } = string.Empty;
        public DiffType DiffType { get; set; }
    }

    public class FullTextSearchRequestDto
    {
        public string ProjectName { get; set; } = string.Empty;
        public string Query { get; set; } = string.Empty;
    }

    public class FullTextSearchResponseDto
    {
        public List<SearchResultDto> Results { get; set; } = new();
    }

    public class FindInCodebaseRequestDto
    {
        public string ProjectName { get; set; } = string.Empty;
        public string Query { get; set; } = string.Empty;
        public string? FilePath { get; set; }
    }

    public class FindInCodebaseResponseDto
    {
        public List<SearchResultDto> Results { get; set; } = new();
    }

    public class FindInCodebaseBatchRequestDto
    {
        /// <summary>
        /// Each inner request also has its own ProjectName, so a batch carries the project name at
        /// two levels.
        /// </summary>
        public string ProjectName { get; set; } = string.Empty;
        public List<FindInCodebaseRequestDto> Requests { get; set; } = new();
    }

    public class FindInCodebaseBatchResponseDto
    {
        public List<FindInCodebaseResponseDto> Results { get; set; } = new();
    }

    public class UpdateFileRequestDto
    {
        public string ProjectName { get; set; } = string.Empty;
        public string RelativeFilePath { get; set; } = string.Empty;
        /// <summary>
        /// UnifiedDiff and NewContent are both nullable, so a request may send either, both or
        /// neither; nothing in the type chooses between them.
        /// </summary>
        public string? UnifiedDiff { get; set; }
        public string? NewContent { get; set; }
        /// <summary>
        /// DryRun is a nullable bool, so an absent value stays distinct from an explicit false.
        /// </summary>
        public bool? DryRun { get; set; }
        public string? UserEditedContent { get; set; }
    }

    public class UpdateFileResponseDto
    {
        public bool? DryRun { get; set; }
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? PreviewContent { get; set; }
        /// <summary>
        /// ChangedFiles lists paths as strings and starts empty, so a response that changed nothing
        /// still has a list to read.
        /// </summary>
        public List<string> ChangedFiles { get; set; } = new();
    }

    public class DeleteFileRequestDto
    {
        public string ProjectName { get; set; } = string.Empty;
        public string RelativeFilePath { get; set; } = string.Empty;
    }

    public class MoveFileRequestDto
    {
        public string ProjectName { get; set; } = string.Empty;
        public string SourceRelativeFilePath { get; set; } = string.Empty;
        public string TargetRelativeFilePath { get; set; } = string.Empty;
    }

    public class CSharpApiGenerationResultDto
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public List<string> ChangedFiles { get; set; } = new();
    }

    public class GenerateFrontEndFileFromBackendRequestDto
    {
        public string ProjectName { get; set; } = string.Empty;
        public string RelativeFilePath { get; set; } = string.Empty;
    }

    public class DeleteDirectoryRequestDto
    {
        public string ProjectName { get; set; } = string.Empty;
        public string RelativeDirectoryPath { get; set; } = string.Empty;
        /// <summary>
        /// ConfirmDelete is false unless the request sets it.
        /// </summary>
        public bool ConfirmDelete { get; set; }
    }

    public class MoveDirectoryRequestDto
    {
        public string ProjectName { get; set; } = string.Empty;
        public string SourceRelativeDirectoryPath { get; set; } = string.Empty;
        public string TargetRelativeDirectoryPath { get; set; } = string.Empty;
    }

    public class UploadAttachmentsRequestDto
    {
        public string ProjectName { get; set; } = string.Empty;
        public string TargetDirectory { get; set; } = string.Empty;
        public List<UploadAttachmentFileDto> Files { get; set; } = new();
    }

    public class UploadAttachmentFileDto
    {
        public string FileName { get; set; } = string.Empty;
        /// <summary>
        /// File content travels as Base64 text inside the JSON, so a binary file grows by about a
        /// third on the wire; null is allowed.
        /// </summary>
        public string? Base64Content { get; set; }
    }

    public class NugetPackageSearchRequestDto
    {
        public string Query { get; set; } = string.Empty;
        /// <summary>
        /// Every search option here is nullable, so a missing option stays distinct from an
        /// explicit false or zero.
        /// </summary>
        public bool? IncludePrerelease { get; set; }
        public int? PageSize { get; set; }
        public int? MaxVersionsPerPackage { get; set; }
    }

    public class NugetPackageSearchResultDto
    {
        public List<NugetPackageInfoDto> Results { get; set; } = new();
    }

    public class NugetPackageInfoDto
    {
        public string Id { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string Authors { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string? IconUrl { get; set; }
        public string? ProjectUrl { get; set; }
        public List<string> Versions { get; set; } = new();
        /// <summary>
        /// Latest and LatestStable are nullable and kept apart from Version, so a package can lack
        /// either one.
        /// </summary>
        public string? Latest { get; set; }
        public string? LatestStable { get; set; }
        public bool HasMoreVersions { get; set; }
    }

    public class NpmPackageSearchRequestDto
    {
        public string Query { get; set; } = string.Empty;
        public int? Size { get; set; }
        /// <summary>
        /// Unlike in the NuGet request, MaxVersionsPerPackage is a plain int, so leaving it out
        /// yields 0, not null.
        /// </summary>
        public int MaxVersionsPerPackage { get; set; }
    }

    public class NpmPackageSearchResultDto
    {
        public List<NpmPackageInfoDto> Results { get; set; } = new();
    }

    public class NpmPackageInfoDto
    {
        public string Name { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string? Homepage { get; set; }
        public string? Repository { get; set; }
        public List<string> Versions { get; set; } = new();
        /// <summary>
        /// DistTags maps an npm dist-tag name, such as "latest", to the version that tag points at.
        /// </summary>
        public Dictionary<string, string> DistTags { get; set; } = new();
        public bool HasMoreVersions { get; set; }
    }
}

namespace Contracts.Dto.RepoFs
{
    /// <summary>
    /// The preview request and the apply request share the same operation list; only the apply
    /// request adds AcceptedOperationIndexes.
    /// </summary>
    public class BatchedRepoFsPreviewRequestDto
    {
        public string ProjectName { get; set; } = string.Empty;
        public List<BatchedRepoFsOperationDto> Operations { get; set; } = new();
    }

    public class BatchedRepoFsRequestDto
    {
        public string ProjectName { get; set; } = string.Empty;
        public List<BatchedRepoFsOperationDto> Operations { get; set; } = new();
        /// <summary>
        /// AcceptedOperationIndexes is nullable, so a missing list (null) is different from an
        /// empty one. Its entries are ints, like the Index fields of the preview and result items.
        /// </summary>
        public List<int>? AcceptedOperationIndexes { get; set; }
    }

    public class BatchedRepoFsOperationDto
    {
        public BatchedRepoFsOperation Operation { get; set; }
        public BatchedRepoFsToolArgsDto? Args { get; set; }
    }

    /// <summary>
    /// Every field is nullable, so one argument type can hold the arguments of any
    /// BatchedRepoFsOperation, whether it is about files or directories.
    /// </summary>
    public class BatchedRepoFsToolArgsDto
    {
        public string? FilePath { get; set; }
        public string? SourceFilePath { get; set; }
        public string? TargetFilePath { get; set; }
        public string? DirectoryPath { get; set; }
        public string? SourceDirectoryPath { get; set; }
        public string? TargetDirectoryPath { get; set; }
        public string? NewContent { get; set; }
        public string? UnifiedDiff { get; set; }
        public bool? ConfirmDelete { get; set; }
    }

    public class BatchedRepoFsPreviewResponseDto
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public List<BatchedRepoFsPreviewItemDto> Items { get; set; } = new();
        /// <summary>
        /// Items and Failures are separate lists, and each entry carries its own Index, so one
        /// preview can hold both successes and failures next to the overall Success flag.
        /// </summary>
        public List<BatchedRepoFsPreviewFailureDto> Failures { get; set; } = new();
    }

    public class BatchedRepoFsPreviewItemDto
    {
        public int Index { get; set; }
        public BatchedRepoFsOperation Operation { get; set; }
        public string Title { get; set; } = string.Empty;
        public string ActionTag { get; set; } = string.Empty;
        public string PathDisplay { get; set; } = string.Empty;
        public string FullPathTitle { get; set; } = string.Empty;
        public string FilePathForLanguage { get; set; } = string.Empty;
        public string OriginalContent { get; set; } = string.Empty;
        public string NewContent { get; set; } = string.Empty;
    }

    public class BatchedRepoFsPreviewFailureDto
    {
        public int Index { get; set; }
        public string Summary { get; set; } = string.Empty;
        public string Error { get; set; } = string.Empty;
    }

    public class BatchedRepoFsResponseDto
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public List<BatchedRepoFsOperationResultDto> Results { get; set; } = new();
    }

    public class BatchedRepoFsOperationResultDto
    {
        public int Index { get; set; }
        public BatchedRepoFsOperation Operation { get; set; }
        public bool Success { get; set; }
        public string Summary { get; set; } = string.Empty;
        public string? Error { get; set; }
        public List<string> RegeneratedFiles { get; set; } = new();
    }
}

namespace Contracts.Dto.Chat
{
    public class AddSystemMessageToThreadRequestDto
    {
        /// <summary>
        /// ThreadId is a string, matching InitiateChatResponseDto.ThreadId.
        /// </summary>
        public string ThreadId { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
    }

    public class AddSystemMessageToThreadResponseDto
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
    }
}

namespace Contracts.Dto.Tasks
{
    public class GetTaskByBranchNameRequestDto
    {
        public Guid ProjectId { get; set; }
        public string BranchName { get; set; } = string.Empty;
    }

    public class GetTaskByBranchNameResponseDto
    {
        /// <summary>
        /// Task is nullable, so a response may carry no task at all.
        /// </summary>
        public PlannedTaskDto? Task { get; set; }
    }

    public class ClearTaskConfigDiffsRequestDto
    {
        public Guid ProjectId { get; set; }
        public Guid TaskId { get; set; }
    }
}

namespace Services.Contracts.Dto
{
    /// <summary>
    /// UndoAllTaskChangesRequestDto carries both the project's name and its id, while this request
    /// names the project only.
    /// </summary>
    public class UndoFileChangesRequestDto
    {
        public string ProjectName { get; set; } = string.Empty;
        public string RelativeFilePath { get; set; } = string.Empty;
    }

    public class UndoAllTaskChangesRequestDto
    {
        public string ProjectName { get; set; } = string.Empty;
        public Guid ProjectId { get; set; }
        public Guid TaskId { get; set; }
    }
}
