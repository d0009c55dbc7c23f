/*
 * Plain data holder naming a manager, one of its methods, and untyped argument values.
 */
namespace App.ServiceInvoker.Contracts
{
    public class ServiceInvocationRequestDto
    {
        public string ManagerName { get; set; }
        public string MethodName { get; set; }
        public object[] Parameters { get; set; }
    }
}
