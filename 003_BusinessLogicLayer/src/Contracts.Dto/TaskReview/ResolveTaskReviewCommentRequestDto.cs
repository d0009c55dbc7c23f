using System;

namespace Contracts.Dto
{
    /// <summary>
    /// Request DTO for resolving a task review comment and triggering an agent response
    /// to make the requested change. The system handles constructing the instruction
    /// message and tool input internally.
    /// </summary>
    public class ResolveTaskReviewCommentRequestDto
    {
        /// <summary>
        /// The project ID containing the task.
        /// </summary>
        public Guid ProjectId { get; set; }

        /// <summary>
        /// The task ID that owns the review comment.
        /// </summary>
        public Guid TaskId { get; set; }

        /// <summary>
        /// The ID of the review comment to resolve and act upon.
        /// </summary>
        public Guid CommentId { get; set; }
    }
}
