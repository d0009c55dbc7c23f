/*
 * Wraps the Supabase Management API at api.supabase.com for a local app, covering token checks,
 * organization and project creation, readiness polling, pooler host lookup, API key retrieval,
 * auth URL setup and project deletion. Most calls go through SendRequestAsync, which adds the
 * bearer token, serializes any payload and turns a non-success status into an exception carrying
 * the endpoint, status and response body. Public methods then parse the returned JSON text with
 * JsonDocument and map the fields they need into DTOs. Each call creates its own HttpClient from
 * the factory and its own localizer, so the class keeps no per-call state between requests.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Contracts.Domain.Logic;
using Contracts.Domain.Logic.ApplicationResources;
using Contracts.Dto;
using Contracts.Dto.Environments;
using App.Local.Utilities.I18n;

namespace App.Local.Accessors;

public class LocalSupabaseApiAccessor
{
    /// <summary>
    /// Every request asks this factory for a fresh client rather than holding one, so no client
    /// lives on between calls.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private const string BaseUrl = "https://api.supabase.com";
    private readonly string _clientId;
    /// <summary>
    /// Each method builds a localizer from this factory before working, and uses it only to
    /// translate the text of the exceptions or error messages it produces.
    /// </summary>
    private readonly LocalizerFactory _localizerFactory;

    public LocalSupabaseApiAccessor(
        IHttpClientFactory httpClientFactory,
        LocalAppConfiguration appConfig,
        LocalizerFactory localizerFactory)
    {
        _httpClientFactory = httpClientFactory;
        _clientId = appConfig.SupabaseAppClientId;
        _localizerFactory = localizerFactory;
    }
    private const string SupabaseManagementBaseUrl = "https://api.supabase.com";

    /// <summary>
    /// Returns true only when the organizations request succeeds. A 401 or 403 returns false, and
    /// any other non-success status throws from EnsureSuccessStatusCode and is caught as false, as
    /// are network errors.
    /// </summary>
    public async Task<bool> IsPatValidAsync(string userToken)
    {
        try
        {
            var url = $"{SupabaseManagementBaseUrl}/v1/organizations";
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", userToken);

            var client = _httpClientFactory.CreateClient();
            var response = await client.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                return true;
            }

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                return false;
            }

            response.EnsureSuccessStatusCode();
            return false;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> WaitForProjectToBeReady(
        string projectRef,
        string userToken,
        int timeoutInSeconds = 300,
        int delayInSeconds = 5)
    {
        var t = await _localizerFactory.CreateAsync();
        var startTime = DateTime.UtcNow;

        // The timeout is checked only at the top of each pass, so the time a request takes counts
        // against it. With the defaults of 300 and 5 seconds, that allows at most about 60 polls.
        while ((DateTime.UtcNow - startTime).TotalSeconds < timeoutInSeconds)
        {
            var projectResponse = await SendRequestAsync(
                HttpMethod.Get,
                $"/v1/projects/{projectRef}",
                null,
                userToken
            );

            using var projectDoc = JsonDocument.Parse(projectResponse);
            var root = projectDoc.RootElement;

            var status = root.GetProperty("status").GetString();

            // Both active statuses, healthy or unhealthy, count as ready. The method then waits a
            // further 60 seconds before returning, time that falls outside the timeout budget.
            if (status == "ACTIVE_HEALTHY" || status == "ACTIVE_UNHEALTHY")
            {
                await Task.Delay(TimeSpan.FromSeconds(60));
                return true;
            }

            // These three failure statuses stop polling at once; any other status, such as one
            // still initializing, falls through to the delay and polls again.
            if (status == "INIT_FAILED" || status == "RESTORE_FAILED" || status == "PAUSE_FAILED")
            {
                throw new Exception(string.Format(t.T(LocalStringKey.Supabase_ProjectInitFailedWithStatus), status));
            }

            await Task.Delay(TimeSpan.FromSeconds(delayInSeconds));
        }

        throw new TimeoutException(t.T(LocalStringKey.Supabase_ProjectReadyTimedOut));
    }

    public async Task<string?> GetDatabaseHostAsync(string projectId, string userToken)
    {
        var t = await _localizerFactory.CreateAsync();
        var jsonResponse = await SendRequestAsync(
            HttpMethod.Get,
            $"/v1/projects/{projectId}/config/database/pooler",
            null,
            userToken
        );

        using var document = JsonDocument.Parse(jsonResponse);

        var root = document.RootElement;
        // Only the first pooler configuration is read. An empty array, a non-array body or a first
        // entry without db_host all end in the exception below, while a db_host holding JSON null
        // returns null.
        if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
        {
            var firstConfig = root[0];
            if (firstConfig.TryGetProperty("db_host", out var dbHostElement))
            {
                return dbHostElement.GetString();
            }
        }

        throw new InvalidOperationException(t.T(LocalStringKey.Supabase_ParseDbHostFailed));
    }

    public async Task<CreateProjectResponse> CreateProjectAsync(
        string projectName,
        string databasePassword,
        string orgId,
        string region,
        string userToken)
    {
        var t = await _localizerFactory.CreateAsync();
        // Property names are written as the API's snake_case keys because SendRequestAsync
        // serializes with default options, which keep them exactly as declared.
        var createProjectPayload = new
        {
            db_pass = databasePassword,
            name = projectName,
            organization_id = orgId,
            region
        };

        // Any failure, whether an HTTP error, a parse error or a missing id or name, is turned
        // into a result with Success false and the exception message, so callers must check
        // Success rather than catch.
        try
        {
            var jsonResponse = await SendRequestAsync(
                HttpMethod.Post,
                "/v1/projects",
                createProjectPayload,
                userToken
            );

            using var document = JsonDocument.Parse(jsonResponse);
            var root = document.RootElement;

            var projectId = root.GetProperty("id").GetString();
            var parsedProjectName = root.GetProperty("name").GetString();

            return new CreateProjectResponse
            {
                Success = true,
                ProjectId = projectId,
                ProjectName = parsedProjectName
            };
        }
        catch (Exception ex)
        {
            return new CreateProjectResponse
            {
                Success = false,
                ErrorMessage = string.Format(t.T(LocalStringKey.Supabase_CreateProjectFailed), ex.Message)
            };
        }
    }

    public async Task<SupabaseKeysDto> GetApiKeysAsync(string projectRef, string userToken)
    {
        var t = await _localizerFactory.CreateAsync();
        // Up to five attempts with 500 ms between them. On attempts 1 to 4 an empty reply or any
        // exception just moves on to the next attempt, and on attempt 5 the exception is wrapped
        // with the attempt count.
        for (int attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                var jsonResponse = await SendRequestAsync(
                    HttpMethod.Get,
                    $"/v1/projects/{projectRef}/api-keys",
                    null,
                    userToken
                );

                // A blank body or a bare "[]" is treated as keys not yet available. On attempt 5
                // the exception thrown here is caught by the second handler below and rewrapped.
                if (string.IsNullOrWhiteSpace(jsonResponse) || jsonResponse.Trim() == "[]")
                {
                    if (attempt == 5)
                        throw new Exception(t.T(LocalStringKey.Supabase_ApiKeysEmptyAfterRetries));
                }
                else
                {
                    string? anon = null, serviceRole = null, publishable = null;

                    using (var doc = JsonDocument.Parse(jsonResponse))
                    {
                        var root = doc.RootElement;

                        // Keys are matched case-insensitively by name; a publishable key may match
                        // on either name or type. If two entries match the same role, the later
                        // one wins.
                        foreach (var item in root.EnumerateArray())
                        {
                            var name = item.TryGetProperty("name", out var n) ? n.GetString() : null;
                            var type = item.TryGetProperty("type", out var ty) ? ty.GetString() : null;
                            var value = item.GetProperty("api_key").GetString();

                            if (string.Equals(name, "anon", StringComparison.OrdinalIgnoreCase))
                                anon = value;
                            else if (string.Equals(name, "service_role", StringComparison.OrdinalIgnoreCase))
                                serviceRole = value;
                            else if (string.Equals(name, "publishable", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(type, "publishable", StringComparison.OrdinalIgnoreCase))
                                publishable = value;
                        }
                    }

                    // The JWT secret comes from the PostgREST config rather than the key list. If
                    // jwt_secret is missing, GetProperty throws, and that attempt is retried like
                    // any other failure.
                    var postgrestResponse = await SendRequestAsync(
                        HttpMethod.Get,
                        $"/v1/projects/{projectRef}/postgrest",
                        null,
                        userToken
                    );

                    string? jwtKey = null;
                    using (var doc = JsonDocument.Parse(postgrestResponse))
                    {
                        var root = doc.RootElement;
                        jwtKey = root.GetProperty("jwt_secret").GetString();
                    }

                    // Any key not found in the list is returned as an empty string rather than
                    // null.
                    return new SupabaseKeysDto
                    {
                        PublishableKey = publishable ?? string.Empty,
                        SecretKey = string.Empty, // intentionally omitted
                        AnonKey = anon ?? string.Empty,
                        ServiceRoleKey = serviceRole ?? string.Empty,
                        JwtKey = jwtKey
                    };
                }
            }
            catch (Exception ex) when (attempt < 5)
            {
                // Swallow and retry
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format(t.T(LocalStringKey.Supabase_ApiKeysFailedAfterRetries), 5, ex.Message), ex);
            }

            await Task.Delay(500);
        }

        throw new Exception(t.T(LocalStringKey.Supabase_ApiKeysUnexpectedNoResult));
    }

    /// <summary>The project's API keys, revealed, each with its name, type, the role a secret key signs as, and the key.</summary>
    public async Task<List<SupabaseApiKeyDto>> GetApiKeyListAsync(string projectRef, string userToken)
    {
        var jsonResponse = await SendRequestAsync(HttpMethod.Get, $"/v1/projects/{projectRef}/api-keys?reveal=true", null, userToken);
        using var document = JsonDocument.Parse(jsonResponse);
        // Role is filled only when secret_jwt_template is an object with a role field. An entry
        // without api_key throws, while one whose api_key is null gets an empty string.
        return document.RootElement.EnumerateArray().Select(item => new SupabaseApiKeyDto
        {
            Name = item.TryGetProperty("name", out var name) ? name.GetString() : null,
            Type = item.TryGetProperty("type", out var type) ? type.GetString() : null,
            Role = item.TryGetProperty("secret_jwt_template", out var template) && template.ValueKind == JsonValueKind.Object && template.TryGetProperty("role", out var role) ? role.GetString() : null,
            ApiKey = item.GetProperty("api_key").GetString() ?? string.Empty
        }).ToList();
    }

    public async Task ConfigureAuthUrlsAsync(
        string projectRef,
        string siteUrl,
        IEnumerable<string> redirectUrls,
        string userToken)
    {
        // Redirect URLs are sent as one comma-joined string, so ["a", "b"] becomes "a,b" and an
        // empty sequence becomes "".
        var payload = new
        {
            site_url = siteUrl,
            uri_allow_list = string.Join(",", redirectUrls)
        };

        // This PATCH goes straight to the client instead of through SendRequestAsync, so a failure
        // surfaces as the HttpRequestException from EnsureSuccessStatusCode, without the response
        // body in its message.
        var request = new HttpRequestMessage(
            HttpMethod.Patch,
            $"{SupabaseManagementBaseUrl}/v1/projects/{projectRef}/config/auth"
        )
        {
            Content = JsonContent.Create(payload)
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", userToken);

        var client = _httpClientFactory.CreateClient();
        var response = await client.SendAsync(request);

        _ = await response.Content.ReadAsStringAsync();
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Returns the raw response body unparsed; a non-success status throws from SendRequestAsync.
    /// </summary>
    public async Task<string> DeleteProjectAsync(string projectRef, string userToken)
    {
        var jsonResponse = await SendRequestAsync(
            HttpMethod.Delete,
            $"/v1/projects/{projectRef}",
            null,
            userToken
        );
        return jsonResponse;
    }

    public async Task<List<SupabaseOrganization>> ListOrganizationsAsync(string userToken)
    {
        var t = await _localizerFactory.CreateAsync();
        // Any failure, including a missing id or name on an element, is rethrown as a new
        // exception that carries only the original message in translated text.
        try
        {
            var jsonResponse = await SendRequestAsync(
                HttpMethod.Get,
                "/v1/organizations",
                null,
                userToken
            );

            var organizations = new List<SupabaseOrganization>();
            using var document = JsonDocument.Parse(jsonResponse);
            var root = document.RootElement;

            foreach (var element in root.EnumerateArray())
            {
                var org = new SupabaseOrganization
                {
                    Id = element.GetProperty("id").GetString(),
                    Name = element.GetProperty("name").GetString()
                };
                organizations.Add(org);
            }

            return organizations;
        }
        catch (Exception ex)
        {
            throw new Exception(string.Format(t.T(LocalStringKey.Supabase_ListOrganizationsFailed), ex.Message));
        }
    }

    /// <summary>
    /// Unlike the listing method, failures here pass up unchanged, either from SendRequestAsync or
    /// from GetProperty when id or name is absent.
    /// </summary>
    public async Task<SupabaseOrganization> CreateOrganizationAsync(
        string orgName,
        string userToken)
    {
        var payload = new
        {
            name = orgName
        };

        var jsonResponse = await SendRequestAsync(
            HttpMethod.Post,
            "/v1/organizations",
            payload,
            userToken
        );

        using var document = JsonDocument.Parse(jsonResponse);
        var root = document.RootElement;

        return new SupabaseOrganization
        {
            Id = root.GetProperty("id").GetString(),
            Name = root.GetProperty("name").GetString()
        };
    }

    /// <summary>
    /// Builds the full URL by appending endpoint to the management base URL, so endpoint must start
    /// with "/". A payload, when given, is sent as UTF-8 JSON.
    /// </summary>
    private async Task<string> SendRequestAsync(
        HttpMethod method,
        string endpoint,
        object? payload,
        string userToken)
    {
        var t = await _localizerFactory.CreateAsync();
        var url = $"{SupabaseManagementBaseUrl}{endpoint}";
        var request = new HttpRequestMessage(method, url);

        if (payload is not null)
        {
            var json = JsonSerializer.Serialize(payload);
            request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
        }

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", userToken);

        var client = _httpClientFactory.CreateClient();
        var response = await client.SendAsync(request);

        // The error body is read before throwing so that the exception message carries the
        // endpoint, status code and the server's reply text together.
        if (!response.IsSuccessStatusCode)
        {
            var errorContent = await response.Content.ReadAsStringAsync();
            throw new Exception(string.Format(t.T(LocalStringKey.Supabase_ApiCallFailed), endpoint, response.StatusCode, errorContent));
        }

        return await response.Content.ReadAsStringAsync();
    }
}
