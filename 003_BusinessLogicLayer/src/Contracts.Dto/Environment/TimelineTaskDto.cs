/*
 * One timeline entry: a task's identifier, its type, and a name defaulting to empty.
 */
using System;
using Contracts.Domain.Enums;

namespace Contracts.Dto
{
    public class TimelineTaskDto
    {
        public Guid TaskId { get; set; }
        public TaskType TaskType { get; set; }
        public string TaskName { get; set; } = string.Empty;
    }
}
