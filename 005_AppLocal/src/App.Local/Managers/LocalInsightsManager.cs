/*
 * Forwards invocation-log requests to the cloud InsightsManager through CloudServiceAccessor. If
 * the cloud call throws, the caller still gets a success result carrying a localized skip message,
 * so logging never blocks the calling flow. The IInsightsLogger implementation reuses the same
 * public method.
 */
using App.Local.Accessors;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using Contracts.Dto;
using App.ServiceInvoker.Interfaces;

namespace App.Local.Managers
{
    /// <summary>
    /// LocalInsightsManager：本地端 insights 代理。
    /// 把 LogInvocation 轉送到 cloud 的 InsightsManager，失敗時回 stub 訊息（不阻斷呼叫流程）。
    /// </summary>
    public class LocalInsightsManager : IManagerService, IInsightsLogger
    {
        private readonly CloudServiceAccessor _cloudServiceAccessor;
        private readonly LocalizerFactory _localizerFactory;

        public LocalInsightsManager(CloudServiceAccessor cloudServiceAccessor, LocalizerFactory localizerFactory)
        {
            _cloudServiceAccessor = cloudServiceAccessor;
            _localizerFactory = localizerFactory;
        }

        [InternalOnly]
        public async Task<OperationResultDto> LogInvocation(LogInvocationRequestDto request)
        {
            // The localizer is created before the try, so the fallback message is ready. A failure
            // here is not caught and propagates to the caller.
            var localizer = await _localizerFactory.CreateAsync();
            try
            {
                return await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                    "InsightsManager",
                    nameof(LogInvocation),
                    request,
                    false,
                    true,
                    true);
            }
            catch
            {
                // Success stays true on purpose, because a skipped forward must not look like a
                // failed operation.
                return new OperationResultDto
                {
                    Success = true,
                    Message = localizer.T(LocalStringKey.Common_SkippedForwardingToCloud)
                };
            }
        }

        /// <summary>
        /// Discards the returned result, so callers through the interface only ever see an
        /// exception from localizer creation.
        /// </summary>
        async Task IInsightsLogger.LogInvocation(LogInvocationRequestDto request)
        {
            await LogInvocation(request);
        }
    }
}
