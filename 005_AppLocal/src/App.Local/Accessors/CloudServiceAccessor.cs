/*
 * Sends a call to a named cloud manager method as one JSON POST to the cloud API's /api/invoke
 * endpoint, and deserializes the response body into the caller's type. The request uses the bearer
 * token held by the token store. One shared options instance serializes the request and reads the
 * response. If the token is missing, the status is not a success, or the body can't be parsed, the
 * code logs the problem and throws an ApplicationException with a localized message.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Contracts.Dto;
using Microsoft.Extensions.Logging;
using App.Local.Utilities;
using App.Local.Utilities.I18n;

namespace App.Local.Accessors;

public class CloudServiceAccessor
{
    /// <summary>
    /// JsonSerializerOptions instances are expensive to construct (reflection caching),  
    /// so we create it once per process and reuse.
    /// </summary>
    private static readonly JsonSerializerOptions _json = CreateJsonOptions();
    /// <summary>
    /// The string enum converter makes enums go out as their names and lets names be read back when
    /// parsing responses.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions()
    {
        var options = new JsonSerializerOptions();
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }

    private readonly IHttpClientFactory      _httpClientFactory;
    private readonly LocalAppConfiguration   _localAppConfiguration;
    private readonly TokenStoreService       _tokenStoreService;
    private readonly ILogger<CloudServiceAccessor> _logger;
    private readonly LocalizerFactory        _localizerFactory;

    public CloudServiceAccessor(
        IHttpClientFactory httpClientFactory,
        LocalAppConfiguration localAppConfiguration,
        TokenStoreService tokenStoreService,
        ILogger<CloudServiceAccessor> logger,
        LocalizerFactory localizerFactory)
    {
        _httpClientFactory        = httpClientFactory;
        _localAppConfiguration    = localAppConfiguration;
        _tokenStoreService        = tokenStoreService;
        _logger                   = logger;
        _localizerFactory         = localizerFactory;
    }

    /// <summary>
    /// The payload is wrapped as the only element of Parameters. When longRunning is set, the named
    /// "LongRunning" client is used instead of the default client. markInternal and skipLogging
    /// each add their header, with the value "true", only when they are set.
    /// </summary>
    public async Task<T> InvokeCloudMethodAsync<T>(
        string managerName,
        string methodName,
        object requestPayload,
        bool longRunning   = false,
        bool markInternal  = false,
        bool skipLogging   = false)
    {
        // The localizer is created on every call, before the token check, so every error path
        // below can use localized text.
        var localizer = await _localizerFactory.CreateAsync();

        var token = _tokenStoreService.Token;
        // An empty or whitespace-only token counts as missing, and the method throws before any
        // request is built.
        if (string.IsNullOrWhiteSpace(token))
        {
            _logger.LogWarning(
                "[CloudServiceAccessor] Auth token is not available for manager: {Manager}, method: {Method}",
                managerName, methodName);
            throw new ApplicationException(localizer.T(LocalStringKey.Cloud_AuthTokenNotAvailable));
        }

        var cloudInvokeUrl = $"{_localAppConfiguration.CloudApiUrl}/api/invoke";

        // Prepare request payload
        var serviceRequest = new ServiceInvocationRequestDto
        {
            ManagerName = managerName,
            MethodName  = methodName,
            Parameters  = new object[] { requestPayload }
        };

        var jsonPayload = JsonSerializer.Serialize(serviceRequest, _json);

        var request = new HttpRequestMessage(HttpMethod.Post, cloudInvokeUrl)
        {
            Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json")
        };

        // Set auth header
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        // The internal-call and log-skip headers are absent unless their flags are true; they are
        // never sent as "false".
        if (markInternal)
        {
            request.Headers.Add("X-RIDE-Internal-Call", "true");
        }
        if (skipLogging)
        {
            request.Headers.Add("X-RIDE-LOG-SKIP", "true");
        }

        // Create HTTP client (named long-running client if required)
        var httpClient = longRunning
            ? _httpClientFactory.CreateClient("LongRunning")
            : _httpClientFactory.CreateClient();

        // Send request
        var response = await httpClient.SendAsync(request);

        // On a non-success status, the body is read, then logged together with the full request
        // JSON. The same values fill the localized message in the order manager, method, request
        // JSON, status code, response body.
        if (!response.IsSuccessStatusCode)
        {
            var errorContent = await response.Content.ReadAsStringAsync();
            _logger.LogError(
                "[CloudServiceAccessor] Cloud method failed: Manager={Manager}, Method={Method}, StatusCode={StatusCode}, RequestJson={RequestJson}, Response={Response}",
                managerName, methodName, response.StatusCode, jsonPayload, errorContent);
            throw new ApplicationException(
                string.Format(localizer.T(LocalStringKey.Cloud_InvokeFailed),
                              managerName, methodName, jsonPayload,
                              response.StatusCode, errorContent));
        }

        // Process response
        var resultJson = await response.Content.ReadAsStringAsync();
        var result = JsonSerializer.Deserialize<T>(resultJson, _json);

        // Trim lets a body like " null " through as a legitimate null result. When T is a value
        // type, result is never null, so this check never throws.
        if (result == null && resultJson.Trim() != "null") // a null answer is the cloud's "none", read as null by its callers
        {
            _logger.LogError(
                "[CloudServiceAccessor] Could not parse cloud API response: Manager={Manager}, Method={Method}, RawJson={Json}",
                managerName, methodName, resultJson);
            throw new ApplicationException(localizer.T(LocalStringKey.Cloud_ResponseParseFailed));
        }

        return result;
    }
}
