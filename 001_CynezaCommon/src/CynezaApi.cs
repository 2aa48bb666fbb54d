using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Cyneza.Common;

/// <summary>
/// Shared HTTP client and helpers for the CYNEZA Copilot /api/execute endpoint.
/// </summary>
public static class CynezaApi
{
    /// <summary>
    /// One client is shared by every request so connections are reused; per-request settings go on
    /// each HttpRequestMessage, not on this instance.
    /// </summary>
    public static readonly HttpClient HttpClient;

    // Must cover the server's maximum allowed workflow execution time.
    private static readonly TimeSpan WorkflowExecuteTimeout = TimeSpan.FromHours(2);

    // Session cookies (stored as raw Set-Cookie strings)
    internal static List<string> SessionCookies { get; set; } = new();

    /// <summary>
    /// The timeout is fixed here because HttpClient rejects Timeout changes once it has sent its
    /// first request.
    /// </summary>
    static CynezaApi()
    {
        HttpClient = new HttpClient
        {
            Timeout = WorkflowExecuteTimeout
        };
    }

    /// <summary>Set or update the User-Agent header on the shared client.</summary>
    public static void SetUserAgent(string agent)
    {
        // Clearing first replaces any earlier agent instead of appending a second product token.
        HttpClient.DefaultRequestHeaders.UserAgent.Clear();
        HttpClient.DefaultRequestHeaders.UserAgent.ParseAdd(agent);
    }

    /// <summary>
    /// Set session cookies from a login response (Set-Cookie header values).
    /// </summary>
    public static void SetSessionCookies(IEnumerable<string> cookies)
    {
        // The list is copied so later changes to the caller's sequence do not alter the cookies
        // sent.
        SessionCookies = new List<string>(cookies);
    }

    /// <summary>Clear all session cookies.</summary>
    public static void ClearSessionCookies()
    {
        SessionCookies = new List<string>();
    }

    /// <summary>
    /// Execute a CYNEZA Copilot workflow via HTTP POST.
    /// Returns (success, responseBody, statusCode, errorMessage).
    /// </summary>
    public static async Task<(bool success, string responseBody, int statusCode, string errorMessage)> ExecuteAsync(
        string executeUrl,
        string apiKey,
        string bodyJson)
    {
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Post, executeUrl);
            // TryAdd skips header validation, so an unusual key value is sent as given rather than
            // throwing.
            request.Headers.TryAddWithoutValidation("X-API-Key", apiKey);
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            request.Headers.TryAddWithoutValidation("Origin", "https://www.copilot-service.example");
            request.Headers.TryAddWithoutValidation("Referer", "https://www.copilot-service.example/");
            request.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");

            using HttpResponseMessage response = await HttpClient.SendAsync(request).ConfigureAwait(false);
            // The body is read before the status check so error responses can also be returned and
            // parsed.
            string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                string error = TryGetApiErrorMessage(responseBody, (int)response.StatusCode);
                return (false, responseBody, (int)response.StatusCode, error);
            }

            return (true, responseBody, (int)response.StatusCode, string.Empty);
        }
        catch (Exception ex)
        {
            // Status code 0 marks a transport failure, timeout or bad URL, as distinct from any
            // HTTP status.
            return (false, string.Empty, 0, ex.Message);
        }
    }

    /// <summary>
    /// Upload a local file to the CYNEZA platform via /api/files/upload with the session cookies.
    /// Returns the uploaded file URL on success, or null on failure.
    /// </summary>
    public static async Task<string?> UploadFileAsync(string baseUrl, string filePath, string mimeType, string? workflowId = null)
    {
        // Without a session the upload endpoint cannot accept the request, so no call is made.
        if (SessionCookies.Count == 0)
            return null;

        try
        {
            // The whole file is read into memory; very large files grow memory use by their full
            // size.
            byte[] fileBytes = File.ReadAllBytes(filePath);
            string fileName = Path.GetFileName(filePath);

            using MultipartFormDataContent form = new();
            ByteArrayContent fileContent = new(fileBytes);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
            form.Add(fileContent, "file", fileName);
            form.Add(new StringContent("copilot"), "uploadType");
            if (!string.IsNullOrEmpty(workflowId))
                form.Add(new StringContent(workflowId), "workflowId");

            using HttpRequestMessage request = new(HttpMethod.Post, baseUrl.TrimEnd('/') + "/api/files/upload");
            // Cookies are joined with "; " as one Cookie header, the form HTTP uses to send
            // several cookies.
            request.Headers.TryAddWithoutValidation("Cookie", string.Join("; ", SessionCookies));
            request.Headers.TryAddWithoutValidation("Origin", "https://www.copilot-service.example");
            request.Headers.TryAddWithoutValidation("Referer", "https://www.copilot-service.example/");
            // The request takes ownership of the form, so disposing the request also disposes the
            // form and its parts.
            request.Content = form;

            using HttpResponseMessage response = await HttpClient.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;

            using JsonDocument doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            JsonElement root = doc.RootElement;
            // "url" is preferred; "fileUrl" is tried only when "url" is absent, not a string, or
            // empty.
            if (root.TryGetProperty("url", out JsonElement urlEl) && urlEl.GetString() is string url && !string.IsNullOrEmpty(url))
                return url;
            if (root.TryGetProperty("fileUrl", out JsonElement fileUrlEl) && fileUrlEl.GetString() is string fileUrl && !string.IsNullOrEmpty(fileUrl))
                return fileUrl;
            return null;
        }
        catch
        {
            // Any failure, whether a missing file, a network error or invalid JSON, is reported
            // the same way as a rejected upload.
            return null;
        }
    }


    /// <summary>
    /// Extract a human-readable error message from an API error response body.
    /// </summary>
    public static string TryGetApiErrorMessage(string content, int statusCode)
    {
        // An empty body gives just the status, for example "HTTP 502".
        if (string.IsNullOrWhiteSpace(content))
            return $"HTTP {statusCode}";

        try
        {
            using JsonDocument document = JsonDocument.Parse(content);
            JsonElement root = document.RootElement;
            // If "error" exists but is not a string, GetString throws and the raw body is used
            // instead.
            if (root.TryGetProperty("error", out JsonElement error))
                return $"HTTP {statusCode}: {error.GetString() ?? content}";
            if (root.TryGetProperty("message", out JsonElement message))
                return $"HTTP {statusCode}: {message.GetString() ?? content}";
        }
        catch
        {
        }

        // Reached for non-JSON bodies and for JSON with neither field, e.g. "HTTP 500: Internal
        // Server Error".
        return $"HTTP {statusCode}: {content}";
    }
}
