using App.ServiceInvoker.Reflection;
using Contracts.Dto;
using Microsoft.AspNetCore.Http;

namespace App.ServiceInvoker.Interfaces
{
    /// <summary>
    /// Marks a class whose public methods the front end may call by name through the invoker.
    /// </summary>
    public interface IManagerService
    {
    }

    public interface IAuthHandler
    {
        void ParseToken(HttpRequest request);

        void ValidateAccess(MethodMetadata methodMetadata);
    }

    /// <summary>
    /// Told of each invocation that the invoker serves.
    /// </summary>
    public interface IInsightsLogger
    {
        Task LogInvocation(LogInvocationRequestDto request);
    }
}
