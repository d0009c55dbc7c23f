/*
 * Records, once per manager method, what the invoker needs in order to call it: whether
 * authentication is required, whether it is internal only, the type of its first parameter, and,
 * when it returns IAsyncEnumerable<T>, that T, which marks it as streaming.
 */
using System.Reflection;
using App.ServiceInvoker.Attributes;

namespace App.ServiceInvoker.Reflection
{
    /// <summary>
    /// A manager method as the invoker found it.
    /// </summary>
    public class MethodMetadata
    {
        public MethodMetadata(Type managerType, MethodInfo method)
        {
            ManagerType = managerType;
            Method = method;
            RequireAuthenticated = method.IsDefined(typeof(RequireAuthenticatedAttribute));
            InternalOnly = method.IsDefined(typeof(InternalOnlyAttribute));
            // Only the first parameter is bound from a request. Null means the method takes none.
            ParameterType = method.GetParameters().FirstOrDefault()?.ParameterType;
            StreamItemType = method.ReturnType.IsGenericType && method.ReturnType.GetGenericTypeDefinition() == typeof(IAsyncEnumerable<>)
                ? method.ReturnType.GetGenericArguments()[0]
                : null;
        }

        public Type ManagerType { get; }
        public MethodInfo Method { get; }
        public bool RequireAuthenticated { get; }
        public bool InternalOnly { get; }
        public Type? ParameterType { get; }
        public Type? StreamItemType { get; }
        public bool IsStreaming => StreamItemType != null;
    }
}
