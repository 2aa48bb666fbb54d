/*
 * Signs a user in over HTTP, keeps the session cookies from the response, and uses them to load
 * the user's deployed workflows and their API keys. SignInAsync captures the cookies, shares them
 * with CynezaApi, then calls FetchDeployedWorkflowsAsync. That method rebuilds the name and id
 * lists, finds an account-wide key, fetches per-workflow keys one at a time, and restores a
 * selected index. The last selected workflow id for each email is stored in a JSON file under the
 * application-data folder. Sign-up, waitlist and password-reset are standalone posts that only
 * report an error, and Logout clears the in-memory state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace ZenveVik
{
    /// <summary>
    /// Each instance holds one user's login state. The HttpClient and the preference paths are
    /// static and shared by every instance.
    /// </summary>
    internal class CynezaAuth
    {
        // Single canonical origin for all API calls.
        private static readonly string DefaultBaseUrl = Environment.GetEnvironmentVariable("CYNEZA_BASE_URL") ?? "https://www.cyneza.ai";

        /// <summary>
        /// Session cookies are not held by this client. They are attached to each request by hand
        /// in CreateAuthRequest.
        /// </summary>
        private static readonly HttpClient Http;
        private static readonly string PrefsDir;
        private static readonly string WorkflowPrefsPath;
        /// <summary>
        /// Holds bare name=value pairs with attributes removed by CaptureSessionCookies. Each
        /// sign-in attempt replaces the list, and Logout empties it.
        /// </summary>
        private List<string> _sessionCookies = new();

        /// <summary>Origin passed to <see cref="Cyneza.Common.CynezaApi.SetBaseUrl"/> (cyneza.ai unless CYNEZA_BASE_URL is set).</summary>
        public string BaseUrl => DefaultBaseUrl;
        /// <summary>
        /// Becomes true only after a successful sign-in. It is reset by Logout and by a 401 from
        /// the deployed-workflows request.
        /// </summary>
        public bool IsLoggedIn { get; private set; } = false;
        public string LoggedInEmail { get; private set; } = "";
        /// <summary>
        /// Cleared when sign-in or sign-up starts, then set by those calls, by workflow loading, or
        /// by an expired session. Waitlist and password-reset calls never touch it.
        /// </summary>
        public string? AuthError { get; private set; }

        // Active workflow selection
        public string ApiKey { get; private set; } = "";
        /// <summary>
        /// Keyed by workflow id. An entry exists only when the deploy endpoint returned a non-empty
        /// key, so reads should go through GetApiKeyForWorkflow, which falls back to ApiKey.
        /// </summary>
        public Dictionary<string, string> WorkflowApiKeys { get; } = new();
        /// <summary>
        /// WorkflowNames and WorkflowIds are parallel lists: index i in both describes the same
        /// workflow, and SelectedIndex points into both.
        /// </summary>
        public List<string> WorkflowNames { get; } = new();
        public List<string> WorkflowIds { get; } = new();
        /// <summary>
        /// -1 means nothing is selected. Setting it directly does not save it; call
        /// PersistSelectedWorkflow to remember the choice.
        /// </summary>
        public int SelectedIndex { get; set; } = -1;

        static CynezaAuth()
        {
            // The preferences path is fixed when the type loads. Its directory is created only
            // when a selection is first written.
            PrefsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenveVik");
            WorkflowPrefsPath = Path.Combine(PrefsDir, "workflow_prefs.json");
            Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("ZenveVik/1.0");
        }

        // ── Login via Better Auth API ──────────────────────────────────────────
        // Returns null on success, or an error message string on failure.
        public async Task<string?> SignInAsync(string email, string password)
        {
            // Cleared first so an error from an earlier attempt does not outlive a successful
            // sign-in.
            AuthError = null;
            try
            {
                var body = new { email, password };
                var json = System.Text.Json.JsonSerializer.Serialize(body);
                var req  = new HttpRequestMessage(HttpMethod.Post, $"{DefaultBaseUrl}/api/auth/sign-in/email")
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                req.Headers.TryAddWithoutValidation("Origin", DefaultBaseUrl);
                req.Headers.TryAddWithoutValidation("Referer", "https://www.cyneza.ai/login");

                var resp = await Http.SendAsync(req).ConfigureAwait(false);
                // Cookies are captured before the status check, so a failed attempt also replaces
                // the stored cookie list with whatever the failure response set.
                CaptureSessionCookies(resp);

                if (!resp.IsSuccessStatusCode)
                {
                    // The default text includes the numeric status, for example "Sign-in failed
                    // (401)". It is kept when the body is not JSON or has no usable "message",
                    // because a non-string message makes GetString throw and the empty catch
                    // swallows it.
                    var errBody = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var errMsg = $"Sign-in failed ({(int)resp.StatusCode})";
                    try
                    {
                        using var doc = JsonDocument.Parse(errBody);
                        if (doc.RootElement.TryGetProperty("message", out var m))
                            errMsg = m.GetString() ?? errMsg;
                    }
                    catch { }
                    AuthError = errMsg;
                    return errMsg;
                }

                IsLoggedIn = true;
                LoggedInEmail = email;
                // Gives CynezaApi the same cookie pairs so its own requests carry the session.
                Cyneza.Common.CynezaApi.SetSessionCookies(_sessionCookies);

                // Fetch deployed workflows and API key
                await FetchDeployedWorkflowsAsync().ConfigureAwait(false);
                // Success is reported even if loading workflows failed. That failure shows only in
                // AuthError and in the workflow lists.
                return null; // success
            }
            catch (Exception ex)
            {
                // Network failures and the 30-second client timeout end here, and the exception
                // message becomes the returned error.
                AuthError = ex.Message;
                return ex.Message;
            }
        }

        /// <summary>
        /// Creates the account only. It stores no cookies and leaves IsLoggedIn unchanged, so a
        /// session still needs a separate SignInAsync call.
        /// </summary>
        public async Task<string?> SignUpAsync(string name, string email, string password)
        {
            AuthError = null;
            try
            {
                var json = System.Text.Json.JsonSerializer.Serialize(new { name, email, password });
                var req  = new HttpRequestMessage(HttpMethod.Post, $"{DefaultBaseUrl}/api/auth/sign-up/email")
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                req.Headers.TryAddWithoutValidation("Origin", DefaultBaseUrl);
                req.Headers.TryAddWithoutValidation("Referer", "https://www.cyneza.ai/signup");

                var resp = await Http.SendAsync(req).ConfigureAwait(false);
                // The body is read on every response but used only to build the error message.
                var errBody = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!resp.IsSuccessStatusCode)
                {
                    var errMsg = ReadAuthApiErrorMessage(errBody) ?? $"Sign up failed ({(int)resp.StatusCode})";
                    AuthError = errMsg;
                    return errMsg;
                }

                return null;
            }
            catch (Exception ex)
            {
                AuthError = ex.Message;
                return ex.Message;
            }
        }

        /// <summary>Same endpoint as cyneza.ai/login — stores name, email, and optional discipline. Returns (ok, message).</summary>
        public async Task<(bool Ok, string? ErrorMessage)> JoinWaitlistAsync(string name, string email, string? discipline)
        {
            try
            {
                string json;
                // A blank discipline leaves the key out of the JSON entirely. Otherwise the value
                // is sent trimmed.
                if (string.IsNullOrWhiteSpace(discipline))
                    json = System.Text.Json.JsonSerializer.Serialize(new { name, email });
                else
                    json = System.Text.Json.JsonSerializer.Serialize(new { name, email, discipline = discipline.Trim() });
                var req = new HttpRequestMessage(HttpMethod.Post, $"{DefaultBaseUrl}/api/waitlist")
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                req.Headers.TryAddWithoutValidation("Origin", DefaultBaseUrl);
                req.Headers.TryAddWithoutValidation("Referer", "https://www.cyneza.ai/");

                var resp = await Http.SendAsync(req).ConfigureAwait(false);
                var errBody = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    var m = ReadAuthApiErrorMessage(errBody);
                    // Returns a tuple rather than setting AuthError. Without a server message, a
                    // generic retry prompt is used.
                    return (false, m ?? "Something went wrong. Please try again.");
                }
                return (true, null);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>Better Auth "forget password" — sends email with link to cyneza.ai/reset-password?token=…</summary>
        public async Task<string?> RequestPasswordResetAsync(string email)
        {
            try
            {
                const string redirectTo = "https://www.cyneza.ai/reset-password";
                var json = System.Text.Json.JsonSerializer.Serialize(new { email, redirectTo });
                var req = new HttpRequestMessage(HttpMethod.Post, $"{DefaultBaseUrl}/api/auth/forget-password")
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                req.Headers.TryAddWithoutValidation("Origin", DefaultBaseUrl);
                req.Headers.TryAddWithoutValidation("Referer", "https://www.cyneza.ai/login");

                var resp = await Http.SendAsync(req).ConfigureAwait(false);
                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                // Returns null on success and a message otherwise, the same convention as
                // SignInAsync.
                if (!resp.IsSuccessStatusCode)
                {
                    var msg = ReadAuthApiErrorMessage(body);
                    return msg ?? $"Request failed ({(int)resp.StatusCode})";
                }

                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Prefers a string "message", then a string "error". For example,
        /// {"message":5,"error":"Taken"} gives "Taken". A blank body, invalid JSON, or non-string
        /// values give null, so each caller falls back to its own default.
        /// </summary>
        private static string? ReadAuthApiErrorMessage(string? respBody)
        {
            if (string.IsNullOrWhiteSpace(respBody)) return null;
            try
            {
                using var doc = JsonDocument.Parse(respBody);
                if (doc.RootElement.TryGetProperty("message", out var m) &&
                    m.ValueKind == JsonValueKind.String)
                    return m.GetString();
                if (doc.RootElement.TryGetProperty("error", out var e) &&
                    e.ValueKind == JsonValueKind.String)
                    return e.GetString();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Resets only local state and the cookies shared with CynezaApi; no request is sent to the
        /// server. The preferences file is left alone so the selection can return at the next
        /// sign-in.
        /// </summary>
        public void Logout()
        {
            IsLoggedIn    = false;
            LoggedInEmail = "";
            ApiKey        = "";
            WorkflowApiKeys.Clear();
            WorkflowNames.Clear();
            WorkflowIds.Clear();
            SelectedIndex = -1;
            _sessionCookies.Clear();
            Cyneza.Common.CynezaApi.ClearSessionCookies();
            AuthError = null;
        }

        // ── Fetch deployed workflows for the logged-in user ───────────────────
        public async Task FetchDeployedWorkflowsAsync()
        {
            try
            {
                // Authenticated request carrying the session cookies
                var req = CreateAuthRequest(HttpMethod.Get, BaseUrl + "/api/workflows/deployed");
                var resp = await Http.SendAsync(req).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    // 401 means session expired — prompt re-login
                    if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // Only the flag and the message change. Cookies and workflow lists stay
                        // until Logout. Any other non-success status returns silently and keeps
                        // the lists from the previous load.
                        IsLoggedIn  = false;
                        AuthError   = "Session expired. Please sign in again.";
                    }
                    return;
                }

                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(body);

                // The selected id is saved before the lists are cleared, so the selection follows
                // the workflow even if its position changes. For example, if the old selection was
                // id "b" at index 1 and "b" now comes first, it is restored to index 0.
                var previousId = SelectedIndex >= 0 && SelectedIndex < WorkflowIds.Count
                    ? WorkflowIds[SelectedIndex]
                    : null;

                WorkflowNames.Clear();
                WorkflowIds.Clear();

                if (doc.RootElement.TryGetProperty("workflows", out var workflows) &&
                    workflows.ValueKind == JsonValueKind.Array)
                {
                    foreach (var wf in workflows.EnumerateArray())
                    {
                        // Entries with no id or an empty id are skipped, so names and ids stay
                        // aligned. A missing name falls back to the id.
                        var idStr = wf.TryGetProperty("id", out var wid) ? wid.GetString() : null;
                        var nameStr = wf.TryGetProperty("name", out var wn) ? wn.GetString() : null;
                        if (!string.IsNullOrEmpty(idStr))
                        {
                            WorkflowIds.Add(idStr);
                            WorkflowNames.Add(nameStr ?? idStr);
                        }
                    }
                }

                // Fallback: try to extract API key directly from the deployed endpoint
                if (doc.RootElement.TryGetProperty("apiKey", out var apiKeyEl) &&
                    apiKeyEl.ValueKind == JsonValueKind.String)
                {
                    // ApiKey changes only when a string apiKey is present. A key from an earlier
                    // load is otherwise kept, which also stops FetchApiKeyAsync from running
                    // again.
                    ApiKey = apiKeyEl.GetString() ?? "";
                }

                // If no key yet, try /api/users/me/api-keys
                if (string.IsNullOrEmpty(ApiKey))
                    await FetchApiKeyAsync().ConfigureAwait(false);

                // Fetch per-workflow API keys one after another
                WorkflowApiKeys.Clear();
                // One deploy request per workflow, run in sequence, so ten workflows means ten
                // round trips. A failed request just leaves that id without an entry.
                foreach (var workflowId in WorkflowIds)
                    await FetchWorkflowApiKeyAsync(workflowId).ConfigureAwait(false);

                // Restore logged-in user's last workflow selection (per email)
                SelectedIndex = PickWorkflowIndexAfterLoad(previousId);
                // The choice is written to disk immediately, so a fallback to index 0 becomes the
                // remembered selection.
                if (SelectedIndex >= 0)
                    PersistSelectedWorkflow();
            }
            catch (Exception ex)
            {
                // Thrown after the Clear calls, this can leave the lists empty or only partly
                // filled.
                AuthError = $"Failed to load workflows: {ex.Message}";
            }
        }

        /// <summary>Saves last selected workflow for the current user email to disk.</summary>
        public void PersistSelectedWorkflow()
        {
            // Quietly does nothing when no one is signed in or the index is out of range.
            if (!IsLoggedIn || string.IsNullOrWhiteSpace(LoggedInEmail)) return;
            if (SelectedIndex < 0 || SelectedIndex >= WorkflowIds.Count) return;

            var wid = WorkflowIds[SelectedIndex];
            try
            {
                Directory.CreateDirectory(PrefsDir);
                // Keys are trimmed and lowercased, and the map ignores case, so variants of one
                // email collapse to one entry with the last value winning. A file that cannot be
                // parsed is treated as empty, and the rewrite then keeps only the current user.
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (File.Exists(WorkflowPrefsPath))
                {
                    try
                    {
                        var prev = JsonSerializer.Deserialize<WorkflowPrefsFile>(File.ReadAllText(WorkflowPrefsPath));
                        if (prev?.LastWorkflowIdByEmail != null)
                        {
                            foreach (var kv in prev.LastWorkflowIdByEmail)
                            {
                                if (!string.IsNullOrEmpty(kv.Key))
                                    map[kv.Key.Trim().ToLowerInvariant()] = kv.Value;
                            }
                        }
                    }
                    catch { }
                }
                map[LoggedInEmail.Trim().ToLowerInvariant()] = wid;
                var wrap = new WorkflowPrefsFile { LastWorkflowIdByEmail = map };
                // Write failures are swallowed, so the only effect is that the selection is not
                // remembered.
                File.WriteAllText(
                    WorkflowPrefsPath,
                    JsonSerializer.Serialize(wrap, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        /// <summary>
        /// Tries the in-memory previous id first, then the saved id for this email, then index 0.
        /// With ids [a,b,c]: previous "c" gives 2. Previous "z" with saved "b" gives 1. Neither
        /// found gives 0. An empty list gives -1.
        /// </summary>
        private int PickWorkflowIndexAfterLoad(string? previousId)
        {
            if (WorkflowIds.Count == 0)
                return -1;

            foreach (var id in new[] { previousId, ReadPersistedWorkflowId(LoggedInEmail) })
            {
                if (string.IsNullOrEmpty(id)) continue;
                var idx = WorkflowIds.IndexOf(id);
                if (idx >= 0)
                    return idx;
            }
            return 0;
        }

        /// <summary>
        /// Any read or parse error gives null, which simply falls through to the next candidate in
        /// PickWorkflowIndexAfterLoad.
        /// </summary>
        private static string? ReadPersistedWorkflowId(string email)
        {
            if (string.IsNullOrWhiteSpace(email) || !File.Exists(WorkflowPrefsPath))
                return null;
            try
            {
                var prev = JsonSerializer.Deserialize<WorkflowPrefsFile>(File.ReadAllText(WorkflowPrefsPath));
                if (prev?.LastWorkflowIdByEmail == null)
                    return null;
                var key = email.Trim().ToLowerInvariant();
                return prev.LastWorkflowIdByEmail.TryGetValue(key, out var id) ? id : null;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Returns the workflow's own key if present, else the account-wide key. Both may be ""
        /// when neither endpoint supplied one.
        /// </summary>
        public string GetApiKeyForWorkflow(string workflowId)
        {
            if (WorkflowApiKeys.TryGetValue(workflowId, out var key) && !string.IsNullOrEmpty(key))
                return key;
            return ApiKey;
        }

        // ── Fetch the user's API key (fallback) ───────────────────────────────
        private async Task FetchApiKeyAsync()
        {
            try
            {
                var req  = CreateAuthRequest(HttpMethod.Get, BaseUrl + "/api/users/me/api-keys");
                var resp = await Http.SendAsync(req).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return;

                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;

                // Accepts either a bare array or an object with a "keys" array. Any other shape
                // returns without changing ApiKey.
                JsonElement arr;
                if (root.ValueKind == JsonValueKind.Array)
                    arr = root;
                else if (root.TryGetProperty("keys", out var k) && k.ValueKind == JsonValueKind.Array)
                    arr = k;
                else return;

                // Takes the first item whose string "key" is non-empty. Empty strings keep the
                // loop going.
                foreach (var item in arr.EnumerateArray())
                {
                    if (item.TryGetProperty("key", out var keyEl) && keyEl.ValueKind == JsonValueKind.String)
                    {
                        ApiKey = keyEl.GetString() ?? "";
                        if (!string.IsNullOrEmpty(ApiKey)) break;
                    }
                }
            }
            catch { }
        }

        // ── Fetch per-workflow API key from the deploy endpoint ────────────────
        private async Task FetchWorkflowApiKeyAsync(string workflowId)
        {
            try
            {
                // The id is placed into the path exactly as the deployed list returned it.
                var req  = CreateAuthRequest(HttpMethod.Get, $"{BaseUrl}/api/workflows/{workflowId}/deploy");
                var resp = await Http.SendAsync(req).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return;

                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;

                // Handle both { data: { apiKey } } and { apiKey } shapes
                if (root.TryGetProperty("data", out var dataEl)) root = dataEl;
                // Only non-empty keys are stored, so a missing entry means GetApiKeyForWorkflow
                // falls back to ApiKey.
                if (root.TryGetProperty("apiKey", out var keyEl) && keyEl.ValueKind == JsonValueKind.String)
                {
                    var key = keyEl.GetString() ?? "";
                    if (!string.IsNullOrEmpty(key))
                        WorkflowApiKeys[workflowId] = key;
                }
            }
            catch { }
        }

        // ── Helpers ───────────────────────────────────────────────────────────
        private HttpRequestMessage CreateAuthRequest(HttpMethod method, string url)
        {
            var req = new HttpRequestMessage(method, url);
            req.Headers.TryAddWithoutValidation("Accept", "application/json");
            req.Headers.TryAddWithoutValidation("Origin", DefaultBaseUrl);
            req.Headers.TryAddWithoutValidation("Referer", "https://www.cyneza.ai/");
            // Pairs are joined into one header, for example ["a=1","b=2"] becomes "a=1; b=2". The
            // header is left out when no cookies are stored.
            if (_sessionCookies.Count > 0)
                req.Headers.TryAddWithoutValidation("Cookie", string.Join("; ", _sessionCookies));
            return req;
        }

        private void CaptureSessionCookies(HttpResponseMessage response)
        {
            // Every call replaces the list, even when the response sets no cookies.
            _sessionCookies.Clear();
            if (response.Headers.TryGetValues("Set-Cookie", out var setCookieValues))
            {
                foreach (var raw in setCookieValues)
                {
                    // Keeps only the text before the first ';', for example "sid=abc; Path=/;
                    // HttpOnly" becomes "sid=abc".
                    var cookiePair = raw.Split(';')[0].Trim();
                    if (!string.IsNullOrEmpty(cookiePair))
                        _sessionCookies.Add(cookiePair);
                }
            }
        }

        /// <summary>
        /// The JSON written to workflow_prefs.json has one object, "lastWorkflowIdByEmail", that
        /// maps each normalized email to its last workflow id.
        /// </summary>
        private sealed class WorkflowPrefsFile
        {
            [JsonPropertyName("lastWorkflowIdByEmail")]
            public Dictionary<string, string>? LastWorkflowIdByEmail { get; set; }
        }
    }
}
