/*
 * Start-app-run request whose project name, project id and task id are all nullable.
 */
namespace Contracts.Dto
{
    public class StartAppRunRequestDto
    {
        public string? ProjectName { get; set; }
        public Guid? ProjectId { get; set; }
        public Guid? TaskId { get; set; }
    }
}
