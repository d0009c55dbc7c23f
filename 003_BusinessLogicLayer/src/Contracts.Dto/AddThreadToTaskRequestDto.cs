/*
 * Request identifying, by three ids, a thread to attach to a task within a project.
 */
namespace Contracts.Dto;

public class AddThreadToTaskRequestDto
{
    public Guid ProjectId { get; set; }

    public Guid TaskId { get; set; }

    public Guid ThreadId { get; set; }
}
