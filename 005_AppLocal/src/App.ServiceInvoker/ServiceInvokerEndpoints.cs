/*
 * InvokeAsync serves both routes. It parses the caller's token, finds the manager among this
 * assembly's IManagerService classes and resolves it from the request's services, then finds and
 * caches the method. It checks route kind, the internal-only header and access, binds at most one
 * argument, and invokes the method by reflection. Awaitable results are unwrapped before
 * serializing, while streamed items are written as they arrive. Each served call is timed and
 * reported in the background, unless a header skips it or the manager is the insights logger.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.ServiceInvoker.Contracts;
using App.ServiceInvoker.Interfaces;
using App.ServiceInvoker.Reflection;
using LogInvocationRequestDto = Contracts.Dto.LogInvocationRequestDto;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace App.ServiceInvoker
{
    /// <summary>
    /// The routes the front end posts to: POST /api/invoke calls a manager's method by name and answers its result as JSON;
    /// POST /api/stream does the same for a method that returns IAsyncEnumerable, one JSON item per line as each is yielded.
    /// </summary>
    public static class ServiceInvokerEndpoints
    {
        /// <summary>
        /// A request with this header equal to "true", in any case, may call methods marked
        /// InternalOnly. Without it, those methods answer 403.
        /// </summary>
        public const string InternalCallHeader = "X-RIDE-Internal-Call";
        public const string LogSkipHeader = "X-RIDE-LOG-SKIP";

        /// <summary>Names as written, enums as strings: the options CloudServiceAccessor uses.</summary>
        public static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

        /// <summary>
        /// Keyed by simple class name without regard to case, so "projectmanager" finds
        /// ProjectManager. Two managers with the same class name make this type fail to initialize.
        /// </summary>
        private static readonly Dictionary<string, Type> Managers = typeof(ServiceInvokerEndpoints).Assembly.GetTypes()
            .Where(t => t.IsClass && !t.IsAbstract && typeof(IManagerService).IsAssignableFrom(t))
            .ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Misses are cached as null as well, so each unknown name costs one reflection search per
        /// manager type.
        /// </summary>
        private static readonly ConcurrentDictionary<(Type, string), MethodMetadata?> Methods = new();

        public static void MapServiceInvoker(this IEndpointRouteBuilder app)
        {
            app.MapPost("/api/invoke", (ServiceInvocationRequestDto request, HttpContext context) =>
                InvokeAsync(context, request.ManagerName, request.MethodName, request.Parameters, streaming: false));
            app.MapPost("/api/stream", (ServiceStreamingRequestDto request, HttpContext context) =>
                InvokeAsync(context, request.ManagerName, request.MethodName, request.Parameters, streaming: true));
        }

        private static async Task<IResult> InvokeAsync(HttpContext context, string managerName, string methodName, object[]? parameters, bool streaming)
        {
            var services = context.RequestServices;
            var authHandler = services.GetRequiredService<IAuthHandler>();
            authHandler.ParseToken(context.Request);

            // Answers 404 when the name is missing, matches no manager class, or the class is not
            // registered in the container.
            if (managerName == null || !Managers.TryGetValue(managerName, out var managerType) || services.GetService(managerType) is not { } manager)
                return Results.NotFound(new { Message = $"Unknown manager '{managerName}'." });

            var metadata = Methods.GetOrAdd((managerType, methodName ?? string.Empty), key =>
            {
                var method = key.Item1.GetMethod(key.Item2, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                // Methods inherited from object, such as ToString, are refused and answer 404 like
                // unknown names.
                return method == null || method.DeclaringType == typeof(object) ? null : new MethodMetadata(key.Item1, method);
            });
            if (metadata == null)
                return Results.NotFound(new { Message = $"Unknown method '{methodName}' on {managerType.Name}." });
            if (metadata.IsStreaming != streaming)
                return Results.BadRequest(new { Message = streaming
                    ? $"{managerType.Name}.{metadata.Method.Name} does not stream: call /api/invoke."
                    : $"{managerType.Name}.{metadata.Method.Name} streams: call /api/stream." });
            // Checked before ValidateAccess, so without the header the answer is 403 whatever the
            // token.
            if (metadata.InternalOnly && !string.Equals(context.Request.Headers[InternalCallHeader], "true", StringComparison.OrdinalIgnoreCase))
                return Results.Json(new { Message = $"{managerType.Name}.{metadata.Method.Name} is internal only." }, statusCode: StatusCodes.Status403Forbidden);

            authHandler.ValidateAccess(metadata);

            object?[] arguments;
            try
            {
                arguments = BindArguments(metadata, parameters);
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException)
            {
                return Results.BadRequest(new { Message = $"The parameter of {managerType.Name}.{metadata.Method.Name} does not bind: {ex.Message}" });
            }

            // A manager that is itself the insights logger is never logged, so logging calls don't
            // log themselves.
            var logged = !string.Equals(context.Request.Headers[LogSkipHeader], "true", StringComparison.OrdinalIgnoreCase) && manager is not IInsightsLogger;
            var stopwatch = Stopwatch.StartNew();
            try
            {
                var returned = metadata.Method.Invoke(manager, arguments);
                if (streaming)
                {
                    // For an async iterator, the call above only builds the enumerable. Its body,
                    // and any exception from it, runs as StreamAsync pulls items, so the logged
                    // duration covers the whole stream.
                    await StreamAsync(context, AsObjects(returned!, metadata.StreamItemType!));
                    if (logged) Log(services, managerType, metadata, stopwatch, null);
                    return Results.Empty;
                }

                object? result = null;
                // ValueTask and ValueTask<T> become Task so that one await path handles all of
                // them. ValueTask<T> needs reflection because T is only known at run time.
                if (returned is ValueTask valueTask)
                    returned = valueTask.AsTask();
                else if (returned != null && returned.GetType().IsGenericType && returned.GetType().GetGenericTypeDefinition() == typeof(ValueTask<>))
                    returned = returned.GetType().GetMethod(nameof(ValueTask<object>.AsTask))!.Invoke(returned, null);
                if (returned is Task task)
                {
                    await task;
                    var resultProperty = task.GetType().GetProperty("Result");
                    // An async Task method returns a Task<VoidTaskResult> at run time. Skipping
                    // that Result makes such methods answer null rather than an empty object.
                    if (task.GetType().IsGenericType && resultProperty != null && resultProperty.PropertyType.Name != "VoidTaskResult")
                        result = resultProperty.GetValue(task);
                }
                else
                {
                    result = returned;
                }
                if (logged) Log(services, managerType, metadata, stopwatch, null);
                // Serialized here so the shared Json options apply rather than the app's HTTP JSON
                // settings. A void or null result is sent as null.
                return Results.Text(JsonSerializer.Serialize(result, Json), "application/json");
            }
            catch (Exception ex)
            {
                var error = ex is TargetInvocationException { InnerException: { } inner } ? inner : ex;
                if (logged) Log(services, managerType, metadata, stopwatch, error.Message);
                // Once a stream has begun writing, a JSON error body can no longer be sent, so the
                // error goes to the host instead.
                if (context.Response.HasStarted) throw error;
                return Results.Json(new { Message = error.Message }, statusCode: StatusCodes.Status500InternalServerError);
            }
        }

        private static object?[] BindArguments(MethodMetadata metadata, object[]? parameters)
        {
            if (metadata.ParameterType == null) return Array.Empty<object?>();
            var first = parameters is { Length: > 0 } ? parameters[0] : null;
            // A missing or empty parameters array gives null. JSON input arrives as JsonElement
            // and is converted to the parameter type; other values pass as they are.
            var value = first is JsonElement element
                ? element.Deserialize(metadata.ParameterType, Json)
                : first;
            // Nullable<T> is a value type too, so an int or int? parameter with nothing sent ends
            // here as 400.
            if (value == null && metadata.ParameterType.IsValueType)
                throw new ArgumentException($"a {metadata.ParameterType.Name} is required.");
            // Later parameters are never filled from the request. Each gets its declared default,
            // or null when it has none.
            var extra = metadata.Method.GetParameters().Skip(1).Select(p => p.HasDefaultValue ? p.DefaultValue : null);
            return extra.Prepend(value).ToArray();
        }

        private static async Task StreamAsync(HttpContext context, IAsyncEnumerable<object?> items)
        {
            context.Response.ContentType = "application/x-ndjson";
            await foreach (var item in items.WithCancellation(context.RequestAborted))
            {
                await context.Response.WriteAsync(JsonSerializer.Serialize(item, Json) + "\n", context.RequestAborted);
                await context.Response.Body.FlushAsync(context.RequestAborted);
            }
        }

        private static IAsyncEnumerable<object?> AsObjects(object returned, Type itemType)
        {
            // Covariance lets a sequence of a reference type pass directly. Value-type items, e.g.
            // IAsyncEnumerable<int>, need BoxItems made for that type.
            if (returned is IAsyncEnumerable<object?> items) return items;
            return (IAsyncEnumerable<object?>)typeof(ServiceInvokerEndpoints).GetMethod(nameof(BoxItems), BindingFlags.NonPublic | BindingFlags.Static)!
                .MakeGenericMethod(itemType).Invoke(null, new object[] { returned, CancellationToken.None })!;
        }

        private static async IAsyncEnumerable<object?> BoxItems<T>(IAsyncEnumerable<T> items, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await foreach (var item in items.WithCancellation(cancellationToken))
                yield return item;
        }

        private static void Log(IServiceProvider services, Type managerType, MethodMetadata metadata, Stopwatch stopwatch, string? error)
        {
            if (services.GetService<IInsightsLogger>() is not { } insights) return;
            var entry = new LogInvocationRequestDto
            {
                ManagerName = managerType.Name,
                MethodName = metadata.Method.Name,
                Succeeded = error == null,
                DurationMs = stopwatch.ElapsedMilliseconds,
                ErrorMessage = error
            };
            // The response doesn't wait for logging, and a failure in LogInvocation is not
            // observed here.
            _ = Task.Run(() => insights.LogInvocation(entry));
        }
    }
}
