/*
 * Signs a user in to the Cyneza service with email and password, then lists the workflows that
 * account has deployed and emits them as workflow items for downstream components. SignInAsync
 * posts the credentials, keeps the returned cookies, hands them to CynezaApi, and calls
 * FetchDeployedWorkflowsAsync. That method fills the parallel WorkflowIds and WorkflowNames lists
 * and looks up an account-wide key plus one key per workflow. SolveInstance turns those lists into
 * output items, preferring a workflow's own key over the account key. Logout clears all of this
 * state and re-solves, and Write and Read persist only the selection, names and ids with the
 * definition file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using WelteTo.Canvas;
using WelteTo.SolverBar;
using WelteTo.Types;
using Cyneza.Common;

namespace WelteTo.Components
{
    public class CynezaAccountComponent : GH_Component
    {
        /// <summary>
        /// One client shared by every instance of the component, created in the static constructor
        /// with a 30-second timeout and a fixed User-Agent.
        /// </summary>
        private static readonly HttpClient Http;
        /// <summary>
        /// Read once per process: the CYNEZA_BASE_URL environment variable when it is set,
        /// otherwise the built-in address, so changing the variable only takes effect in a new
        /// process.
        /// </summary>
        private static readonly string DefaultBaseUrl = Environment.GetEnvironmentVariable("CYNEZA_BASE_URL") ?? "https://www.flowhub.example";

        // Internal drawer state
        internal string BaseUrl => DefaultBaseUrl;
        internal bool IsLoggedIn { get; private set; } = false;
        internal string LoggedInEmail { get; private set; } = "";
        internal string ApiKey { get; private set; } = "";
        /// <summary>
        /// Keyed by workflow id and filled by FetchWorkflowApiKeyAsync; a workflow missing here
        /// falls back to ApiKey in SolveInstance.
        /// </summary>
        internal Dictionary<string, string> WorkflowApiKeys { get; } = new Dictionary<string, string>();
        /// <summary>
        /// Kept parallel to WorkflowIds, so index i of both lists describes the same workflow;
        /// FetchDeployedWorkflowsAsync stores the id as the name when the server sends none.
        /// </summary>
        internal List<string> WorkflowNames { get; } = new List<string>();
        internal List<string> WorkflowIds { get; } = new List<string>();
        /// <summary>
        /// -1 means nothing is selected; FetchDeployedWorkflowsAsync moves it to 0 when it is out
        /// of range and workflows exist.
        /// </summary>
        internal int SelectedIndex { get; set; } = -1;
        /// <summary>
        /// Set true while SignInAsync runs and cleared on each of its exit paths.
        /// </summary>
        internal bool IsBusy { get; set; } = false;
        /// <summary>
        /// Null when the last sign-in or workflow load raised no error; otherwise the message to
        /// show.
        /// </summary>
        internal string AuthError { get; private set; } = null;

        /// <summary>
        /// Name=value pairs taken from the sign-in response's Set-Cookie headers and sent back by
        /// CreateAuthRequest as the Cookie header.
        /// </summary>
        private List<string> _sessionCookies = new List<string>();

        static CynezaAccountComponent()
        {
            Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("CynezaGrasshopper/1.0");
        }

        public CynezaAccountComponent()
            : base("Cyneza Account", "CynezaAccount",
                   "Sign in to Cyneza. Outputs the list of deployed workflows. Connect to Cyneza Select Workflow, then to Cyneza Run or Solver.",
                   "Cyneza", "Account")
        { }

        public override void CreateAttributes()
        {
            m_attributes = new CynezaComponentAttributes(this);
            CynezaSolverBar.EnsureAttachedToDocumentEditor();
        }

        /// <summary>
        /// Reports zero processing time, while the measured value stays reachable through
        /// DisplayProcessorTime below.
        /// </summary>
        public override TimeSpan ProcessorTime => TimeSpan.Zero;

        /// <summary>Last measured solve time.</summary>
        internal TimeSpan DisplayProcessorTime => base.ProcessorTime;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
        }

        /// <summary>
        /// A single list output and no inputs, so the data comes only from the state filled by
        /// sign-in or by Read.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_CynezaWorkflow(), "Workflows", "Wf", "List of deployed workflows. Connect to Cyneza Select Workflow.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var list = new List<GH_CynezaWorkflow>();
            // Builds one item per id. Example: ids [w1, w2], names [Alpha], ApiKey "A" and
            // WorkflowApiKeys {w2: "B"} give (A, w1, Alpha) and (B, w2, w2), because w2 has no
            // name at index 1 and has its own key.
            for (int i = 0; i < WorkflowIds.Count; i++)
            {
                var id = WorkflowIds[i];
                var name = i < WorkflowNames.Count ? WorkflowNames[i] : id;
                var key = ApiKey;
                if (!string.IsNullOrEmpty(id) && WorkflowApiKeys.TryGetValue(id, out var workflowSpecificKey) && !string.IsNullOrEmpty(workflowSpecificKey))
                {
                    key = workflowSpecificKey;
                }
                list.Add(new GH_CynezaWorkflow(new CynezaWorkflow(key, id, name, DefaultBaseUrl)));
            }
            DA.SetDataList(0, list);

            // The list is still emitted when signed out, so workflows restored by Read appear but
            // carry whatever ApiKey is held, which is empty after a fresh load.
            if (!IsLoggedIn)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Not signed in. Click ••• button to open the drawer and log in.");
        }

        // ---- Sign in / sign out ----
        internal async Task<string> SignInAsync(string email, string password)
        {
            // Returns null on success or the error text otherwise, storing the same text in
            // AuthError; callers must await it before reading the workflow lists, which are filled
            // at the end.
            AuthError = null;
            IsBusy = true;
            try
            {
                var body = JsonSerializer.Serialize(new { email, password });
                var loginRequest = new HttpRequestMessage(HttpMethod.Post, DefaultBaseUrl + "/api/auth/sign-in/email")
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json")
                };
                // CreateAuthRequest sends the same Origin header on every later call.
                loginRequest.Headers.TryAddWithoutValidation("Origin", DefaultBaseUrl);
                loginRequest.Headers.TryAddWithoutValidation("Referer", "https://www.flowhub.example/login");
                var resp = await Http.SendAsync(loginRequest).ConfigureAwait(false);
                // Cookies are captured before the status check, so a failed attempt also replaces
                // the stored cookies with whatever that response set.
                CaptureSessionCookies(resp);

                if (!resp.IsSuccessStatusCode)
                {
                    // The message defaults to text like "Sign-in failed (401)"; when the body is
                    // JSON with a message property, that message replaces it, and a body that
                    // fails to parse keeps the default.
                    var errJson = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var err = $"Sign-in failed ({(int)resp.StatusCode})";
                    try
                    {
                        using var doc = JsonDocument.Parse(errJson);
                        if (doc.RootElement.TryGetProperty("message", out var m)) err = m.GetString() ?? err;
                    }
                    catch { }
                    AuthError = err;
                    IsBusy = false;
                    return err;
                }

                // Marked signed in before the workflow fetch, so a failed fetch still leaves
                // IsLoggedIn true with the error in AuthError, unless the fetch receives a 401.
                IsLoggedIn = true;
                LoggedInEmail = email;
                // Shares the session with CynezaApi so other components reuse the same cookies.
                CynezaApi.SetSessionCookies(_sessionCookies);

                // The fetch catches its own failures and writes them to AuthError, so this method
                // still returns null afterwards.
                await FetchDeployedWorkflowsAsync().ConfigureAwait(false);
                IsBusy = false;
                return null; // success
            }
            catch (Exception ex)
            {
                // Network failures and timeouts from the shared client land here and are returned
                // as the message.
                AuthError = ex.Message;
                IsBusy = false;
                return ex.Message;
            }
        }

        internal void Logout()
        {
            IsLoggedIn = false;
            LoggedInEmail = "";
            ApiKey = "";
            WorkflowApiKeys.Clear();
            WorkflowNames.Clear();
            WorkflowIds.Clear();
            SelectedIndex = -1;
            _sessionCookies.Clear();
            CynezaApi.ClearSessionCookies();
            AuthError = null;
            // Expiring the solution at once re-runs SolveInstance, which then outputs an empty
            // list.
            ExpireSolution(true);
        }

        internal async Task FetchDeployedWorkflowsAsync()
        {
            try
            {
                // Relies on the cookies from an earlier sign-in; with none stored the request goes
                // out without a Cookie header.
                var wfRequest = CreateAuthRequest(HttpMethod.Get, BaseUrl + "/api/workflows/deployed");
                var resp = await Http.SendAsync(wfRequest).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    // Only 401 marks the session as ended; any other failing status returns
                    // quietly and keeps the previous workflow lists.
                    if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        IsLoggedIn = false;
                        AuthError = "Session expired. Please sign in again.";
                    }
                    return;
                }

                var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                // The lists are cleared only after the body parses, so malformed JSON leaves the
                // old lists in place and reports through the catch below.
                WorkflowNames.Clear();
                WorkflowIds.Clear();

                if (doc.RootElement.TryGetProperty("workflows", out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var wf in arr.EnumerateArray())
                    {
                        var id = wf.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                        var name = wf.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : null;
                        // Entries without an id are skipped for both lists, keeping them in step.
                        if (!string.IsNullOrEmpty(id))
                        {
                            WorkflowIds.Add(id);
                            WorkflowNames.Add(name ?? id);
                        }
                    }
                }

                // When the response carries no key, ApiKey keeps its previous value, and the key
                // endpoint is called only if that value is empty.
                if (doc.RootElement.TryGetProperty("apiKey", out var apiKeyEl) && apiKeyEl.ValueKind == JsonValueKind.String)
                {
                    ApiKey = apiKeyEl.GetString() ?? "";
                }

                if (string.IsNullOrEmpty(ApiKey))
                {
                    await FetchApiKeyAsync().ConfigureAwait(false);
                }

                // Per-workflow keys are requested one after another, one request per workflow,
                // each failing quietly on its own.
                WorkflowApiKeys.Clear();
                foreach (var workflowId in WorkflowIds)
                {
                    await FetchWorkflowApiKeyAsync(workflowId).ConfigureAwait(false);
                }

                // Keeps the selection valid: with 3 workflows an index of 5 becomes 0 and -1
                // becomes 0, and with none it becomes -1.
                if (SelectedIndex >= WorkflowIds.Count) SelectedIndex = WorkflowIds.Count > 0 ? 0 : -1;
                if (SelectedIndex < 0 && WorkflowIds.Count > 0) SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                AuthError = "Failed to load workflows: " + ex.Message;
            }
        }

        /// <summary>
        /// Accepts either a bare JSON array or an object with a keys array and stops at the first
        /// entry whose key string is non-empty; any failure is swallowed.
        /// </summary>
        private async Task FetchApiKeyAsync()
        {
            try
            {
                var keyRequest = CreateAuthRequest(HttpMethod.Get, BaseUrl + "/api/users/me/api-keys");
                var resp = await Http.SendAsync(keyRequest).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return;

                var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                JsonElement keysElement;
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    keysElement = doc.RootElement;
                }
                else if (doc.RootElement.TryGetProperty("keys", out var wrappedKeys) && wrappedKeys.ValueKind == JsonValueKind.Array)
                {
                    keysElement = wrappedKeys;
                }
                else
                {
                    return;
                }

                foreach (var key in keysElement.EnumerateArray())
                {
                    if (key.TryGetProperty("key", out var keyString) && keyString.ValueKind == JsonValueKind.String)
                    {
                        ApiKey = keyString.GetString() ?? "";
                        if (!string.IsNullOrEmpty(ApiKey)) return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads the key from a data wrapper when one exists, else from the root, and stores it
        /// only when non-empty; any failure leaves the workflow without an entry, so SolveInstance
        /// uses ApiKey for it.
        /// </summary>
        private async Task FetchWorkflowApiKeyAsync(string workflowId)
        {
            try
            {
                // The id is appended to the path as it stands, without escaping.
                var deployRequest = CreateAuthRequest(HttpMethod.Get, BaseUrl + "/api/workflows/" + workflowId + "/deploy");
                var resp = await Http.SendAsync(deployRequest).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return;

                var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                var jsonRoot = doc.RootElement;
                if (jsonRoot.TryGetProperty("data", out var dataEl))
                {
                    jsonRoot = dataEl;
                }

                if (jsonRoot.TryGetProperty("apiKey", out var apiKeyEl) && apiKeyEl.ValueKind == JsonValueKind.String)
                {
                    var apiKey = apiKeyEl.GetString() ?? "";
                    if (!string.IsNullOrEmpty(apiKey))
                    {
                        WorkflowApiKeys[workflowId] = apiKey;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Every authenticated call is built here; the stored pairs are joined as "a=1; b=2" into
        /// one Cookie header.
        /// </summary>
        private HttpRequestMessage CreateAuthRequest(HttpMethod method, string url)
        {
            var request = new HttpRequestMessage(method, url);
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            request.Headers.TryAddWithoutValidation("Origin", DefaultBaseUrl);
            request.Headers.TryAddWithoutValidation("Referer", "https://www.flowhub.example/");
            if (_sessionCookies.Count > 0)
            {
                request.Headers.TryAddWithoutValidation("Cookie", string.Join("; ", _sessionCookies));
            }
            return request;
        }

        /// <summary>
        /// Keeps only the part before the first semicolon of each Set-Cookie line, so "sid=abc;
        /// Path=/; HttpOnly" becomes "sid=abc".
        /// </summary>
        private void CaptureSessionCookies(HttpResponseMessage response)
        {
            _sessionCookies.Clear();
            if (response.Headers.TryGetValues("Set-Cookie", out var setCookies))
            {
                foreach (var setCookie in setCookies)
                {
                    var cookiePair = setCookie.Split(';')[0].Trim();
                    if (!string.IsNullOrEmpty(cookiePair))
                    {
                        _sessionCookies.Add(cookiePair);
                    }
                }
            }
        }

        /// <summary>
        /// Only the selection, names and ids are stored; sign-in state, cookies and keys are not,
        /// so a reopened file lists workflows without keys until the user signs in again.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetInt32("cyneza_selIdx", SelectedIndex);
            writer.SetString("cyneza_wfNames", string.Join("\n", WorkflowNames));
            writer.SetString("cyneza_wfIds", string.Join("\n", WorkflowIds));
            return base.Write(writer);
        }

        /// <summary>
        /// Empty names are kept on load, so each name stays beside its id; empty ids are dropped.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Each item is read only when present, so a file lacking one keeps the component's
            // current value for it.
            if (reader.ItemExists("cyneza_selIdx")) SelectedIndex = reader.GetInt32("cyneza_selIdx");
            if (reader.ItemExists("cyneza_wfNames"))
            {
                var raw = reader.GetString("cyneza_wfNames");
                WorkflowNames.Clear();
                if (!string.IsNullOrEmpty(raw)) WorkflowNames.AddRange(raw.Split('\n'));
            }
            if (reader.ItemExists("cyneza_wfIds"))
            {
                var raw = reader.GetString("cyneza_wfIds");
                WorkflowIds.Clear();
                if (!string.IsNullOrEmpty(raw)) WorkflowIds.AddRange(raw.Split('\n').Where(s => !string.IsNullOrEmpty(s)));
            }
            return base.Read(reader);
        }

        protected override System.Drawing.Bitmap Icon => CynezaIcons.AccountIcon;

        /// <summary>
        /// Grasshopper uses this id to match saved components to their class, so it must stay fixed
        /// for existing files to load.
        /// </summary>
        public override Guid ComponentGuid => new Guid("a1b2c3d4-0001-4000-8000-000000000001");

    }
}
