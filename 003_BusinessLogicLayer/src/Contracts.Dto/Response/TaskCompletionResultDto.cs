namespace Contracts.Dto
{
    /// <summary>
    /// Result DTO returned when a task completion is requested.
    /// </summary>
    public class TaskCompletionResultDto
    {
        /// <summary>
        /// Indicates whether the operation completed successfully.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Optional message for the caller (success or error details).
        /// </summary>
        public string? Message { get; set; }

        /// <summary>
        /// Backend build or test result, if the build command was attempted.
        /// </summary>
        public BuildResultDto? BackendBuild { get; set; } = null;

        /// <summary>
        /// Frontend build or test result, if the build command was attempted.
        /// </summary>
        public BuildResultDto? FrontendBuild { get; set; } = null;

        /// <summary>
        /// Indicates whether the task remains in review (for example, if coder fix produced commits but review is still active).
        /// </summary>
        public bool TaskInReview { get; set; } = false;

        /// <summary>
        /// Optional commit SHA of the merge commit created during approval (empty if no merge was needed).
        /// </summary>
        public string? CommitSha { get; set; }

        /// <summary>
        /// Thread ID after thread rotation. If null, no rotation occurred or rotation failed.
        /// Frontend should use this ID for subsequent messages.
        /// </summary>
        public string? ThreadId { get; set; } = null;

        /// <summary>
        /// Indicates whether a new thread was created during rotation.
        /// </summary>
        public bool NewThread { get; set; } = false;

        /// <summary>
        /// Indicates whether the frontend should refresh the thread.
        /// </summary>
        public bool ShouldRefreshThread { get; set; } = false;

        /// <summary>
        /// Token to verify refresh operation integrity.
        /// </summary>
        public string? RefreshThreadToken { get; set; } = null;

        /// <summary>
        /// Git operation result details (merge/reopen operations performed after build success).
        /// </summary>
        public Contracts.Dto.LocalGit.LocalGitOperationResultDto? GitOperation { get; set; } = null;
    }
}
