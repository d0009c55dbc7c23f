/*
 * Same shape as ServiceInvocationRequestDto, for streaming calls; StreamLogsRequestDto has no
 * members.
 */
namespace Contracts.Dto
{
    public class ServiceStreamingRequestDto
    {
        public string ManagerName { get; set; }
        public string MethodName { get; set; }
        public object[] Parameters { get; set; }
    }

    public class StreamLogsRequestDto
    {

    }
}
