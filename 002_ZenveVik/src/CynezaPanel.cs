/*
 * Hosts a web chat UI inside a dockable Rhino panel through WebView2 and connects it to native
 * code with JSON web messages. The constructor loads the saved chat history and then starts
 * WebView2 setup, which waits for the window handle. When navigation completes, the panel is
 * marked ready and PushState sends a full snapshot; before that, Post drops every message. Each
 * inbound message carries a "cmd" that OnWebMessage routes to handlers for auth, workflow choice,
 * prompt sending, attachments, links, folders, model import and paging. Local media reaches the
 * page through virtual host names mapped to the images and temp folders, and ToUrl and
 * FromVirtualUrl convert between the two forms.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Rhino;
using Cyneza.Common;

namespace ZenveVik
{
  /// <summary>Native dockable panel hosting a WebView2 web UI; the bridge runs over web messages.</summary>
  [Guid("B8F3A1D2-4E56-4C89-9A01-DE5607FA8E01")]
  public class CynezaPanel : UserControl
  {
    /// <summary>
    /// Owns the WebView2 hosted in this control's window. OnResize keeps its Bounds in step with
    /// the control, and Dispose closes it.
    /// </summary>
    private CoreWebView2Controller _controller;
    private CoreWebView2 _coreWebView;
    /// <summary>
    /// Only OnNavigationCompleted sets this flag. Until it is set, Post discards every message, so
    /// the first full state comes from the PushState call made after navigation.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// True while one DoSend execution is in flight. DoSend returns at once while it is set, so a
    /// second prompt is ignored rather than queued. Its value is sent to the page through
    /// setRunning and the state snapshot.
    /// </summary>
    private bool _running;
    /// <summary>
    /// True while a workflow list refresh is running. It blocks a second refresh and is sent in the
    /// state so the page can show that a refresh is in progress.
    /// </summary>
    private bool _workflowsRefreshBusy;

    /// <summary>
    /// Read through the plugin singleton on every access, so the panel always sees the plugin's
    /// current auth object.
    /// </summary>
    private CynezaAuth Auth => ZenveVikPlugin.Instance.Auth;

    private readonly ChatHistory _history = new ChatHistory();

    /// <summary>
    /// Number of newest messages included in each state push. It starts at one page, grows by
    /// PageSize on each loadMore and is reset on sign-in. For example, with 75 messages and a value
    /// of 30, PushState skips 45 and reports hasMore.
    /// </summary>
    private int _visibleCount = PageSize;
    private const int PageSize = 30;

    /// <summary>
    /// Set once per process by the static constructor, then reused by every panel instance.
    /// </summary>
    private static readonly string PanelHtml;

    static CynezaPanel()
    {
      // The resource name has to match the embedded resource name; if the lookup returns null, the
      // inline error page below is used.
      using (var stream = typeof(CynezaPanel).Assembly.GetManifestResourceStream("ZenveVik.CynezaPanel.html"))
      {
        if (stream != null)
        {
          using (var reader = new StreamReader(stream))
          {
            PanelHtml = reader.ReadToEnd();
            return;
          }
        }
      }
      // Only reached when the resource stream is null. The page still loads, so navigation
      // completes and the panel becomes ready.
      PanelHtml = "<html><body style='background:#111;color:#fff;padding:40px'><p>Panel HTML resource not found.</p></body></html>";
    }

    /// <summary>
    /// The history is loaded before InitAsync starts, so the first PushState after navigation
    /// already includes the saved messages. InitAsync is async void, which means the constructor
    /// returns before the web view exists.
    /// </summary>
    public CynezaPanel()
    {
      BackColor = Color.FromArgb(17, 17, 17);
      _history.Load();
      InitAsync();
    }

    /// <summary>
    /// File extensions that DoAttachFromUrl will accept, compared case-insensitively. A path with
    /// no extension is rejected.
    /// </summary>
    private static readonly HashSet<string> s_attachableImageExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
      ".jpg", ".jpeg", ".png", ".webp", ".gif", ".bmp", ".tif", ".tiff"
    };
    /// <summary>
    /// A 0/1 flag swapped with Interlocked, so repeated or concurrent InitAsync calls start setup
    /// only once. The failure path resets it to 0 so a later call can try again.
    /// </summary>
    private int _webviewInitStarted;

    private async void InitAsync()
    {
      if (Interlocked.Exchange(ref _webviewInitStarted, 1) != 0)
        return;

      // Directory of the plugin assembly. It is used to bootstrap WebView2 and to find the
      // optional PanelAssets folder.
      var plugDir = Path.GetDirectoryName(typeof(CynezaPanel).Assembly.Location);

      // Bootstrap the WebView2 core assembly before any WebView2 load.
      CynezaWebView2Bootstrap.Ensure(plugDir);

      // Creating the controller needs a native window handle. If there is none yet, the method
      // awaits a one-shot HandleCreated handler that unsubscribes itself before completing the
      // task.
      if (!IsHandleCreated)
      {
        var tcs = new TaskCompletionSource<bool>();
        EventHandler onHandleCreated = null;
        onHandleCreated = (s, a) => { HandleCreated -= onHandleCreated; tcs.SetResult(true); };
        HandleCreated += onHandleCreated;
        await tcs.Task;
      }

      try
      {
        // Cyneza-specific WebView2 profile (do not point at Grasshopper's user data folder).
        var userData = Path.Combine(
          Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
          "ZenveVik", "WebView2");
        // Passing a null browser folder selects the installed runtime. The user data folder here
        // keeps cookies and cache in the panel's own profile under local app data.
        var env = await CoreWebView2Environment.CreateAsync(null, userData, null);
        _controller = await env.CreateCoreWebView2ControllerAsync(Handle);

        _coreWebView = _controller.CoreWebView2;
        // Sets the initial size from the control's current size. After this, OnResize keeps the
        // bounds in step.
        _controller.Bounds = new Rectangle(0, 0, Width, Height);
        _controller.IsVisible = true;

        _coreWebView.Settings.IsStatusBarEnabled = false;

        // Map virtual host names to local directories so local files can be shown in the web UI
        Directory.CreateDirectory(ChatHistory.ImagesDir);
        // The host names mapped here must match the URL prefixes that ToUrl, FromVirtualUrl and
        // the resolve helpers use. The folders are created first so the mapping points at an
        // existing directory.
        _coreWebView.SetVirtualHostNameToFolderMapping(
          "cyneza.images", ChatHistory.ImagesDir,
          CoreWebView2HostResourceAccessKind.Allow);
        Directory.CreateDirectory(CynezaTempDir);
        _coreWebView.SetVirtualHostNameToFolderMapping(
          "cyneza.temp", CynezaTempDir,
          CoreWebView2HostResourceAccessKind.Allow);
        // Static assets are mapped only when a PanelAssets folder sits next to the plugin
        // assembly; otherwise that host is simply not served.
        if (!string.IsNullOrEmpty(plugDir))
        {
          var assetsDir = Path.Combine(plugDir, "PanelAssets");
          if (Directory.Exists(assetsDir))
          {
            _coreWebView.SetVirtualHostNameToFolderMapping(
              "cyneza.assets", assetsDir,
              CoreWebView2HostResourceAccessKind.Allow);
          }
        }

        // Removing the handlers before adding them guarantees a single subscription of each.
        _coreWebView.WebMessageReceived -= OnWebMessage;
        _coreWebView.WebMessageReceived += OnWebMessage;
        _coreWebView.NavigationCompleted -= OnNavigationCompleted;
        _coreWebView.NavigationCompleted += OnNavigationCompleted;

        // Loads the HTML as a string. The NavigationCompleted event that follows is what makes the
        // panel ready.
        _coreWebView.NavigateToString(PanelHtml);
      }
      catch (Exception ex)
      {
        // Clearing the flag lets a later InitAsync call try again after this failure.
        Interlocked.Exchange(ref _webviewInitStarted, 0);
        RhinoApp.WriteLine("Cyneza WebView2 initialization failed:");
        RhinoApp.WriteLine(ex.ToString());
        CynezaWebView2Bootstrap.LogLoadedWebView2Assemblies();

        // The label shows the innermost exception's message and replaces every child control. The
        // full exception and the loaded WebView2 assemblies go to the command line.
        var inner = ex.GetBaseException().Message;
        Controls.Clear();
        Controls.Add(new Label
        {
          Text = $"WebView2 not available.\n\n{inner}\n\nDetails were written to the Rhino command line.\n\nInstall or repair WebView2 Runtime:\nhttps://go.microsoft.com/fwlink/p/?LinkId=2124703",
          ForeColor = Color.White,
          BackColor = Color.FromArgb(17, 17, 17),
          Dock = DockStyle.Fill,
          TextAlign = ContentAlignment.MiddleCenter,
          Font = new Font("Segoe UI", 10f),
          AutoSize = false
        });
      }
    }

    /// <summary>
    /// Keeps the hosted web view filling the whole control. Before setup finishes, the controller
    /// is null and only the base resize runs.
    /// </summary>
    protected override void OnResize(EventArgs e)
    {
      base.OnResize(e);
      if (_controller != null)
        _controller.Bounds = new Rectangle(0, 0, Width, Height);
    }

    /// <summary>
    /// Closing the controller can throw if setup only half finished, so errors are swallowed.
    /// Nulling both fields makes any later Post return early.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        try { _controller?.Close(); } catch { }
        _controller = null;
        _coreWebView = null;
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Marks the panel ready whether or not navigation succeeded, then pushes the full state.
    /// </summary>
    private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
      _ready = true;
      PushState();
    }

    // ── outbound (C# → JS) ──────────────────────────────────────────────────

    private static readonly JsonSerializerOptions PostJsonOptions = new JsonSerializerOptions
    {
      PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Sends any object to the page as camel-case JSON. When called off the UI thread with a handle
    /// available, it re-posts itself through BeginInvoke, and the ready check runs again there.
    /// Serialization or posting errors are logged, not thrown.
    /// </summary>
    private void Post(object msg)
    {
      // Messages sent before navigation completes, or after disposal, are dropped silently.
      if (!_ready || _coreWebView == null) return;
      if (IsHandleCreated && InvokeRequired)
      {
        BeginInvoke(new Action(() => Post(msg)));
        return;
      }
      try
      {
        var json = JsonSerializer.Serialize(msg, PostJsonOptions);
        _coreWebView.PostWebMessageAsJson(json);
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine("Cyneza Post: " + ex.Message);
      }
    }

    /// <summary>
    /// The skip count keeps only the newest _visibleCount messages, and it is never negative. For
    /// example, 20 messages with a window of 30 gives a skip of 0.
    /// </summary>
    private void PushState()
    {
      var skip = Math.Max(0, _history.Messages.Count - _visibleCount);
      // Builds the full snapshot the page renders from. Each workflow name is paired with the id
      // at the same index, so WorkflowIds must hold at least as many entries as WorkflowNames or
      // the indexer throws.
      Post(new
      {
        type = "state",
        baseUrl = Auth.BaseUrl.TrimEnd('/'),
        isLoggedIn = Auth.IsLoggedIn,
        loggedInEmail = Auth.LoggedInEmail,
        workflows = Auth.WorkflowNames.Select((n, i) => new { name = n, id = Auth.WorkflowIds[i] }).ToArray(),
        selectedIndex = Auth.SelectedIndex,
        messages = _history.Messages.Skip(skip).Select(ToJs).ToArray(),
        hasMore = _history.Messages.Count > _visibleCount,
        isRunning = _running,
        workflowsRefreshBusy = _workflowsRefreshBusy
      });
    }

    /// <summary>
    /// Converts a stored message into the shape the page expects. Every media path becomes a
    /// browser URL through ToUrl, and the timestamp uses the round-trip "o" format.
    /// </summary>
    private object ToJs(ChatMessage m) => new
    {
      role = m.Role,
      text = m.Text ?? "",
      imagePaths = m.ImagePaths.Select(ToUrl).ToList(),
      videoPaths = m.VideoPaths.Select(ToUrl).ToList(),
      modelPaths = m.ModelPaths.Select(ToUrl).ToList(),
      timestamp = m.Timestamp.ToString("o"),
      showCynezaAgentLoading = m.ShowCynezaAgentLoading,
      outputFolderHints = GetOutputFolderHints(m),
      workflowName = m.WorkflowName ?? ""
    };

    /// <summary>
    /// Per-user temp folder. Downloads go here, and the page can reach it through the cyneza.temp
    /// host.
    /// </summary>
    private static string CynezaTempDir { get; } = Path.Combine(Path.GetTempPath(), "Cyneza");

    /// <summary>
    /// Works out which local folders a message's media lives in and returns at most two
    /// folder-button entries, images before temp. http(s) paths are skipped, and paths that
    /// GetFullPath rejects are ignored.
    /// </summary>
    private static object[] GetOutputFolderHints(ChatMessage m)
    {
      var kinds = new HashSet<string>(StringComparer.Ordinal);
      void OnPath(string p)
      {
        if (string.IsNullOrEmpty(p)) return;
        if (p.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            p.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
        try
        {
          var full = Path.GetFullPath(p);
          var imagesRoot = Path.GetFullPath(ChatHistory.ImagesDir);
          var tempRoot = Path.GetFullPath(CynezaTempDir);
          if (full.StartsWith(imagesRoot, StringComparison.OrdinalIgnoreCase))
            kinds.Add("images");
          else if (full.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase))
            kinds.Add("temp");
        }
        catch { }
      }
      // Null media lists are treated as empty, so messages loaded from older history files do not
      // throw here.
      foreach (var p in m.ImagePaths ?? Enumerable.Empty<string>()) OnPath(p);
      foreach (var p in m.VideoPaths ?? Enumerable.Empty<string>()) OnPath(p);
      foreach (var p in m.ModelPaths ?? Enumerable.Empty<string>()) OnPath(p);
      var list = new List<object>();
      if (kinds.Contains("images"))
        list.Add(new { which = "images", label = "Open saved media folder" });
      if (kinds.Contains("temp"))
        list.Add(new { which = "temp", label = "Open temp folder" });
      return list.ToArray();
    }

    private string ToUrl(string path)
    {
      if (string.IsNullOrEmpty(path)) return "";
      // Catches both http and https, and also any local path that happens to begin with those
      // letters.
      if (path.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return path;
      var imagesRoot = ChatHistory.ImagesDir.TrimEnd('\\', '/');
      if (path.StartsWith(imagesRoot, StringComparison.OrdinalIgnoreCase))
      {
        var rel = path.Substring(imagesRoot.Length).TrimStart('\\', '/');
        return "https://cyneza.images/" + rel.Replace('\\', '/');
      }
      var tempRoot = CynezaTempDir.TrimEnd('\\', '/');
      if (path.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase))
      {
        var rel = path.Substring(tempRoot.Length).TrimStart('\\', '/');
        return "https://cyneza.temp/" + rel.Replace('\\', '/');
      }
      return "file:///" + path.Replace('\\', '/');
    }

    /// <summary>
    /// Reverses ToUrl for the two virtual hosts: the prefix is stripped, slashes become separators,
    /// percent-escapes are decoded and the result is joined to the mapped folder. Any other URL is
    /// returned unchanged.
    /// </summary>
    private string FromVirtualUrl(string url)
    {
      if (url.StartsWith("https://cyneza.images/", StringComparison.OrdinalIgnoreCase))
      {
        var rel = url.Substring("https://cyneza.images/".Length).Replace('/', Path.DirectorySeparatorChar);
        try { rel = Uri.UnescapeDataString(rel); } catch { }
        return Path.Combine(ChatHistory.ImagesDir, rel);
      }
      if (url.StartsWith("https://cyneza.temp/", StringComparison.OrdinalIgnoreCase))
      {
        var rel = url.Substring("https://cyneza.temp/".Length).Replace('/', Path.DirectorySeparatorChar);
        try { rel = Uri.UnescapeDataString(rel); } catch { }
        return Path.Combine(CynezaTempDir, rel);
      }
      return url;
    }

    // ── inbound (JS → C#) ───────────────────────────────────────────────────

    private async void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
      // Every handler runs inside this try, so a missing "cmd" or other property, or a failing
      // handler, is only logged. Unknown commands are ignored. Because the method awaits, another
      // message can be handled while one is still pending.
      try
      {
        var json = e.WebMessageAsJson;
        // The document is disposed only after the awaited handler finishes, so handlers may still
        // read the element after they await.
        using var doc = JsonDocument.Parse(json);
        var m = doc.RootElement;
        var cmd = m.GetProperty("cmd").GetString() ?? "";

        switch (cmd)
        {
          case "signIn":       await DoSignIn(m); break;
          case "signUp":       await DoSignUp(m); break;
          case "waitlist":     await DoWaitlist(m); break;
          case "forgotPassword": await DoForgotPassword(m); break;
          case "logout":       DoLogout(); break;
          case "selectWf":     DoSelectWorkflow(m); break;
          case "refreshWorkflows": await DoRefreshWorkflowsAsync(); break;
          case "send":         await DoSend(m); break;
          case "openFile":     DoOpenFile(); break;
          case "openUrl":      DoOpenUrl(m); break;
          case "attachFromUrl": DoAttachFromUrl(m); break;
          case "importModel":  await DoImportModelAsync(m); break;
          case "copyText":     DoCopyText(m); break;
          case "openFolder":    DoOpenFolder(); break;
          case "openFolderAt":  DoOpenFolderAt(m); break;
          case "loadMore":     DoLoadMore(); break;
        }
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine("Cyneza bridge: " + ex.Message);
      }
    }

    /// <summary>
    /// A null error means success. Paging is then reset, and the pushed state carries the login
    /// status and the workflow list.
    /// </summary>
    private async Task DoSignIn(JsonElement r)
    {
      var email    = r.GetProperty("email").GetString() ?? "";
      var password = r.GetProperty("password").GetString() ?? "";

      var err = await Auth.SignInAsync(email, password);
      if (err != null)
      {
        Post(new { type = "signInError", message = err });
        return;
      }

      _visibleCount = PageSize;
      PushState();
    }

    /// <summary>
    /// Name and email are trimmed but the password is not. ConfigureAwait(true) resumes on the
    /// captured context, so Post runs without needing to marshal.
    /// </summary>
    private async Task DoSignUp(JsonElement r)
    {
      var name = r.GetProperty("name").GetString()?.Trim() ?? "";
      var email = r.GetProperty("email").GetString()?.Trim() ?? "";
      var password = r.GetProperty("password").GetString() ?? "";

      if (name.Length == 0 || email.Length == 0 || password.Length == 0)
      {
        Post(new { type = "signUpResult", ok = false, message = "Name, email, and password are required." });
        return;
      }

      var err = await Auth.SignUpAsync(name, email, password).ConfigureAwait(true);
      if (err != null)
      {
        Post(new { type = "signUpResult", ok = false, message = err });
        return;
      }

      Post(new { type = "signUpResult", ok = true, message = "Account created. Check your email to verify, then sign in here with the same email and password." });
    }

    /// <summary>
    /// Discipline is optional; a missing or blank value is sent as null. A failure with no message
    /// is reported as "Failed.".
    /// </summary>
    private async Task DoWaitlist(JsonElement r)
    {
      var name = r.GetProperty("name").GetString()?.Trim() ?? "";
      var email = r.GetProperty("email").GetString()?.Trim() ?? "";
      string discipline = null;
      if (r.TryGetProperty("discipline", out var discEl))
      {
        var d = discEl.GetString()?.Trim();
        if (!string.IsNullOrEmpty(d)) discipline = d;
      }

      if (name.Length == 0 || email.Length == 0)
      {
        Post(new { type = "waitlistResult", ok = false, message = "Name and email are required." });
        return;
      }

      var (ok, err) = await Auth.JoinWaitlistAsync(name, email, discipline).ConfigureAwait(true);
      if (!ok)
      {
        Post(new { type = "waitlistResult", ok = false, message = err ?? "Failed." });
        return;
      }

      Post(new { type = "waitlistResult", ok = true, message = "You're on the list. We'll be in touch." });
    }

    /// <summary>
    /// The success text is the same whether or not the account exists. Only a required-field check
    /// and a service error produce ok=false.
    /// </summary>
    private async Task DoForgotPassword(JsonElement r)
    {
      var email = r.GetProperty("email").GetString()?.Trim() ?? "";
      if (email.Length == 0)
      {
        Post(new { type = "forgotPasswordResult", ok = false, message = "Email is required." });
        return;
      }

      var err = await Auth.RequestPasswordResetAsync(email).ConfigureAwait(true);
      if (err != null)
      {
        Post(new { type = "forgotPasswordResult", ok = false, message = err });
        return;
      }

      Post(new { type = "forgotPasswordResult", ok = true, message = "If an account exists for that email, a reset link was sent." });
    }

    /// <summary>
    /// Pushes the state again so the page sees the logged-out flags.
    /// </summary>
    private void DoLogout()
    {
      Auth.Logout();
      PushState();
    }

    /// <summary>
    /// Out-of-range indexes are ignored. A valid index is stored and persisted, but no state is
    /// pushed back to the page.
    /// </summary>
    private void DoSelectWorkflow(JsonElement r)
    {
      var idx = r.GetProperty("index").GetInt32();
      if (idx >= 0 && idx < Auth.WorkflowIds.Count)
      {
        Auth.SelectedIndex = idx;
        Auth.PersistSelectedWorkflow();
      }
    }

    /// <summary>
    /// Returns at once when logged out or already refreshing. The busy flag is pushed before the
    /// fetch and cleared in finally, so it resets even if the fetch throws. That exception then
    /// reaches OnWebMessage and is logged.
    /// </summary>
    private async Task DoRefreshWorkflowsAsync()
    {
      if (!Auth.IsLoggedIn || _workflowsRefreshBusy)
        return;

      _workflowsRefreshBusy = true;
      PushState();
      try
      {
        await Auth.FetchDeployedWorkflowsAsync().ConfigureAwait(true);
      }
      finally
      {
        _workflowsRefreshBusy = false;
        PushState();
      }
    }

    /// <summary>
    /// Every early return before _running is set is silent: already running, empty prompt, invalid
    /// workflow selection or missing API key. The page gets no message for these cases.
    /// </summary>
    private async Task DoSend(JsonElement r)
    {
      if (_running) return;

      var prompt = r.GetProperty("prompt").GetString()?.Trim() ?? "";
      if (prompt.Length == 0) return;
      if (Auth.SelectedIndex < 0 || Auth.SelectedIndex >= Auth.WorkflowIds.Count) return;

      var wfId = Auth.WorkflowIds[Auth.SelectedIndex];
      // Falls back to the workflow id when the names list is shorter than the ids list.
      var workflowLabel = Auth.SelectedIndex < Auth.WorkflowNames.Count
        ? Auth.WorkflowNames[Auth.SelectedIndex]
        : wfId;
      var apiKey = Auth.GetApiKeyForWorkflow(wfId);
      if (string.IsNullOrEmpty(apiKey)) return;

      _running = true;
      Post(new { type = "setRunning", value = true });

      // A missing flag means false. A present flag that is not a boolean throws and is logged by
      // OnWebMessage.
      var sendViewport = r.TryGetProperty("sendViewport", out var svProp) && svProp.GetBoolean();
      // A missing inputJson becomes "{}". A JSON null becomes "{}" through the null check.
      // Malformed JSON is tolerated later, in BuildBodyAsync.
      var inputJsonText = r.TryGetProperty("inputJson", out var ij) ? ij.GetString() ?? "{}" : "{}";

      var userFiles = new List<string>();
      if (r.TryGetProperty("files", out var filesProp) && filesProp.ValueKind == JsonValueKind.Array)
      {
        foreach (var f in filesProp.EnumerateArray())
        {
          var p = f.GetString();
          if (!string.IsNullOrEmpty(p)) userFiles.Add(p);
        }
      }

      // Capture viewport on UI thread
      List<(string Label, string Base64)> viewports;
      // Capture happens here, before the Task.Run below, so it runs on the UI thread.
      if (sendViewport)
        viewports = CynezaViewportCapture.CaptureViewports();
      else
        viewports = new List<(string, string)>();

      string vpPath = null;
      if (viewports.Count > 0)
      {
        // Only the first viewport is stored in the history as an image. A decode or save failure
        // leaves vpPath null, and the prompt still goes ahead.
        try { vpPath = ChatHistory.SaveImage(Convert.FromBase64String(viewports[0].Base64), "viewport"); }
        catch { }
      }

      // The single legacy ImagePath field and the ImagePaths list are both set, matching what
      // MigrateLegacyMediaPaths expects when reading older files.
      var userMsg = new ChatMessage { Role = "user", Text = prompt, ImagePath = vpPath, Timestamp = DateTime.Now };
      if (vpPath != null)
        userMsg.ImagePaths.Add(vpPath);
      _history.Messages.Add(userMsg);
      Post(new { type = "addBubble", msg = ToJs(userMsg) });

      // The pending bubble exists only in the page and is never added to the history. The
      // removePending message below takes it away.
      var pendingMsg = new { role = "assistant", text = "", imagePaths = Array.Empty<string>(), videoPaths = Array.Empty<string>(), modelPaths = Array.Empty<string>(), timestamp = DateTime.Now.ToString("o"), pending = true };
      Post(new { type = "addBubble", msg = pendingMsg });

      // Saving before the network call keeps the user's message on disk even if execution takes a
      // long time.
      _history.Save();

      var baseUrl = Auth.BaseUrl;
      var execUrl = baseUrl + "/api/workflows/" + wfId.Trim() + "/execute";

      // Uploads and execution run on a pool thread so the UI stays responsive.
      // ConfigureAwait(true) brings the rest of the method back to the UI context, where Post and
      // the history changes run. The third tuple element is discarded.
      var (ok, responseText, _, errorMsg) = await System.Threading.Tasks.Task.Run(async () =>
      {
        var body = await BuildBodyAsync(prompt, viewports, userFiles, inputJsonText, baseUrl, wfId.Trim()).ConfigureAwait(false);
        return await CynezaApi.ExecuteAsync(execUrl, apiKey, body).ConfigureAwait(false);
      }).ConfigureAwait(true);

      Post(new { type = "removePending" });

      var assistantText = "";
      var imagePaths = new List<string>();
      var videoPaths = new List<string>();
      var modelPaths = new List<string>();

      if (ok)
      {
        // The extractor gets ImagesDir as its folder argument, and the media paths it returns are
        // copied into this message.
        var ext = CynezaResultExtractor.Extract(responseText, null, ChatHistory.ImagesDir);
        assistantText = ext.Text ?? "";
        imagePaths.AddRange(ext.ImagePaths);
        videoPaths.AddRange(ext.VideoPaths);
        modelPaths.AddRange(ext.ModelPaths);
        // A successful response with no text and no media still produces a visible reply.
        if (assistantText.Length == 0 && imagePaths.Count == 0 && videoPaths.Count == 0 && modelPaths.Count == 0)
          assistantText = "(No output returned)";
      }
      else
        assistantText = "Error: " + errorMsg;

      // The first entry of each media list is also copied into the single legacy path fields.
      var asstMsg = new ChatMessage { Role = "assistant", Text = assistantText, ImagePaths = imagePaths, VideoPaths = videoPaths, ModelPaths = modelPaths, ImagePath = imagePaths.Count > 0 ? imagePaths[0] : null, VideoPath = videoPaths.Count > 0 ? videoPaths[0] : null, ModelPath = modelPaths.Count > 0 ? modelPaths[0] : null, Timestamp = DateTime.Now, WorkflowName = workflowLabel };
      _history.Messages.Add(asstMsg);
      Post(new { type = "addBubble", msg = ToJs(asstMsg) });

      // After the assistant message is added, the oldest entries are dropped down to 100 and the
      // history is written out. _visibleCount is left unchanged.
      _history.Trim(100);
      _history.Save();

      _running = false;
      Post(new { type = "setRunning", value = false });
    }

    /// <summary>
    /// Shows a modal multi-select picker and posts one fileAttached message per chosen file. A
    /// cancelled dialog posts nothing.
    /// </summary>
    private void DoOpenFile()
    {
      using var dlg = new OpenFileDialog
      {
        Title       = "Attach file",
        Filter      = "All files (*.*)|*.*",
        Multiselect = true
      };
      if (dlg.ShowDialog() == DialogResult.OK)
        foreach (var f in dlg.FileNames)
          Post(new { type = "fileAttached", path = f });
    }

    /// <summary>
    /// Resolves the link first and opens it through the shell only if resolution succeeds. Process
    /// start errors are swallowed.
    /// </summary>
    private void DoOpenUrl(JsonElement r)
    {
      var url = r.GetProperty("url").GetString() ?? "";
      if (url.Length == 0) return;
      try
      {
        if (!TryResolveOpenTarget(url.Trim(), out var target))
        {
          RhinoApp.WriteLine("Cyneza: Could not open link (unsupported URL or path).");
          return;
        }
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = target, UseShellExecute = true });
      }
      catch { }
    }

    /// <summary>
    /// Web links open in the browser; local files open only when they are chat media (virtual hosts, file URLs or paths).
    /// </summary>
    private bool TryResolveOpenTarget(string url, out string target)
    {
      // Virtual-host URLs must resolve inside their mapped folder and exist on disk. Any http or
      // https URL is accepted. A file URI must exist and pass IsChatMediaFile. Every other scheme
      // is rejected.
      target = null;
      if (url.StartsWith("https://cyneza.images/", StringComparison.OrdinalIgnoreCase) ||
          url.StartsWith("https://cyneza.temp/", StringComparison.OrdinalIgnoreCase))
      {
        if (!TryResolveLocalPathForAttachment(url, out var local) || !File.Exists(local))
          return false;
        target = local;
        return true;
      }

      if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        return false;

      if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
      {
        target = uri.AbsoluteUri;
        return true;
      }

      if (uri.IsFile)
      {
        var full = Path.GetFullPath(uri.LocalPath);
        if (!File.Exists(full) || !IsChatMediaFile(full))
          return false;
        target = full;
        return true;
      }

      return false;
    }

    /// <summary>
    /// A file counts as chat media if it lies under the images or temp root, or if its full path
    /// equals, case-insensitively, a local media path in any stored message. The history is scanned
    /// linearly.
    /// </summary>
    private bool IsChatMediaFile(string fullPath)
    {
      if (IsPathUnderRoot(fullPath, Path.GetFullPath(ChatHistory.ImagesDir)) ||
          IsPathUnderRoot(fullPath, Path.GetFullPath(CynezaTempDir)))
        return true;
      foreach (var m in _history.Messages)
      {
        var paths = (m.ImagePaths ?? new List<string>())
          .Concat(m.VideoPaths ?? new List<string>())
          .Concat(m.ModelPaths ?? new List<string>());
        foreach (var p in paths)
        {
          if (string.IsNullOrEmpty(p) || p.StartsWith("http", StringComparison.OrdinalIgnoreCase)) continue;
          try
          {
            if (string.Equals(Path.GetFullPath(p), fullPath, StringComparison.OrdinalIgnoreCase))
              return true;
          }
          catch { }
        }
      }
      return false;
    }

    /// <summary>
    /// Resolve an image URL or local path (same roots as <see cref="ToUrl"/>) and send it
    /// through the same <c>fileAttached</c> path as the file picker (Download + upload queue).
    /// </summary>
    private void DoAttachFromUrl(JsonElement r)
    {
      // Reuses the fileAttached message that DoOpenFile sends, so the page treats a chat image the
      // same way as a picked file.
      var url = r.GetProperty("url").GetString()?.Trim() ?? "";
      if (url.Length == 0)
        return;

      if (!TryResolveLocalPathForAttachment(url, out var path) || string.IsNullOrEmpty(path))
      {
        RhinoApp.WriteLine("Cyneza: Could not attach image (unsupported URL or path).");
        return;
      }

      if (!File.Exists(path))
      {
        RhinoApp.WriteLine("Cyneza: Image file is missing on disk.");
        return;
      }

      var ext = Path.GetExtension(path);
      if (!s_attachableImageExtensions.Contains(ext))
      {
        RhinoApp.WriteLine("Cyneza: Only image files can be attached from the chat.");
        return;
      }

      Post(new { type = "fileAttached", path });
    }

    /// <summary>
    /// Map cyneza.images / cyneza.temp URLs or file:// URLs to a full path; virtual hosts must stay under their folder.
    /// </summary>
    private bool TryResolveLocalPathForAttachment(string url, out string fullPath)
    {
      fullPath = null;

      if (url.StartsWith("https://cyneza.images/", StringComparison.OrdinalIgnoreCase))
      {
        var candidate = Path.GetFullPath(FromVirtualUrl(url));
        var root = Path.GetFullPath(ChatHistory.ImagesDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (!IsPathUnderRoot(candidate, root))
          return false;
        fullPath = candidate;
        return true;
      }

      if (url.StartsWith("https://cyneza.temp/", StringComparison.OrdinalIgnoreCase))
      {
        var candidate = Path.GetFullPath(FromVirtualUrl(url));
        var root = Path.GetFullPath(CynezaTempDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (!IsPathUnderRoot(candidate, root))
          return false;
        fullPath = candidate;
        return true;
      }

      if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
      {
        try
        {
          var u = new Uri(url);
          if (!u.IsFile)
            return false;
          fullPath = Path.GetFullPath(u.LocalPath);
          return true;
        }
        catch
        {
          return false;
        }
      }

      return false;
    }

    /// <summary>
    /// A path counts as under the root only if it equals the root or continues past it with a
    /// separator. For example, with root C:\a\images, C:\a\images\x.png passes but
    /// C:\a\images2\x.png does not.
    /// </summary>
    private static bool IsPathUnderRoot(string path, string rootDir)
    {
      var root = rootDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
      var full = Path.GetFullPath(path);
      if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
        return true;
      return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
        || full.StartsWith(root + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Last requested import (handles duplicate Post or double invoke).</summary>
    private static readonly object ImportDedupeLock = new object();
    /// <summary>
    /// Static, so the last import path and time are shared by every panel instance. They are read
    /// and written only under ImportDedupeLock.
    /// </summary>
    private static string s_lastImportNormalizedPath;
    private static long s_lastImportUtcTicks;

    /// <summary>
    /// Resolves the URL to a local file, drops a repeat of the same path within one second, then
    /// schedules the import on the Rhino UI thread without waiting for it.
    /// </summary>
    private async Task DoImportModelAsync(JsonElement r)
    {
      var url = r.GetProperty("url").GetString()?.Trim() ?? "";
      if (url.Length == 0)
        return;

      var localPath = await ResolveModelToLocalPathAsync(url).ConfigureAwait(true);
      if (string.IsNullOrEmpty(localPath) || !File.Exists(localPath))
      {
        RhinoApp.WriteLine("Cyneza: Could not resolve model file for import.");
        return;
      }

      var fullPath = Path.GetFullPath(localPath);
      // Checks and records the path in one locked step. For example, two requests for one file 0.4
      // s apart import once, but a third 1.2 s after the first imports again.
      lock (ImportDedupeLock)
      {
        var now = DateTime.UtcNow.Ticks;
        if (s_lastImportNormalizedPath != null &&
            string.Equals(s_lastImportNormalizedPath, fullPath, StringComparison.OrdinalIgnoreCase) &&
            now - s_lastImportUtcTicks < TimeSpan.TicksPerSecond)
          return;
        s_lastImportNormalizedPath = fullPath;
        s_lastImportUtcTicks = now;
      }

      RhinoApp.InvokeOnUiThread(new Action(() =>
      {
        try
        {
          RunImportModelOnRhinoUiThread(fullPath);
        }
        catch (Exception ex)
        {
          RhinoApp.WriteLine("Cyneza import: " + ex.Message);
        }
      }));
    }

    /// <summary>
    /// An active document is required, only the listed extensions pass, and paths containing a
    /// double quote are refused. The method tries a direct document import first and falls back to
    /// a scripted command.
    /// </summary>
    private static void RunImportModelOnRhinoUiThread(string fullPath)
    {
      var doc = RhinoDoc.ActiveDoc;
      if (doc == null)
      {
        RhinoApp.WriteLine("Cyneza: No active Rhino document.");
        return;
      }

      var ext = Path.GetExtension(fullPath).ToLowerInvariant();
      var supported = new[] { ".obj", ".stl", ".glb", ".gltf", ".ply", ".3dm", ".dae", ".fbx" };
      if (Array.IndexOf(supported, ext) < 0)
      {
        RhinoApp.WriteLine("Cyneza: Import is not enabled for this file type (" + ext + ").");
        return;
      }

      // Macro path must not contain double quotes.
      if (fullPath.IndexOf('"') >= 0)
      {
        RhinoApp.WriteLine("Cyneza: File path is not supported for import.");
        return;
      }

      var displayName = Path.GetFileName(fullPath);

      try
      {
        // If Import returns false or throws, execution falls through to the macro path below.
        if (TryImportModel(doc, fullPath, ext))
        {
          doc.Views.Redraw();
          RhinoApp.WriteLine("Cyneza: Imported " + displayName);
          return;
        }
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine("Cyneza import: " + ex.Message);
      }

      // Fall back to the import command with a forward-slash path.
      string macroPath = fullPath.Replace('\\', '/');
      string macro = BuildImportMacro(macroPath, ext);
      // RunScript runs the command text and reports whether it was accepted. A false result
      // reaches the final failure message.
      if (RhinoApp.RunScript(macro, true))
      {
        RhinoApp.WriteLine("Cyneza: Import started — " + displayName);
        return;
      }

      RhinoApp.WriteLine("Cyneza: Import failed. Close any active command and try again, or use File → Import.");
    }

    private static bool TryImportModel(RhinoDoc doc, string fullPath, string ext)
    {
      return doc.Import(fullPath);
    }

    /// <summary>
    /// OBJ files also answer the MapYtoZ option, while other types end with two _Enter tokens to
    /// finish the command prompts. The path is quoted, which is why RunImportModelOnRhinoUiThread
    /// rejects paths containing quotes.
    /// </summary>
    private static string BuildImportMacro(string macroPath, string ext)
    {
      if (string.Equals(ext, ".obj", StringComparison.OrdinalIgnoreCase))
        return "_-Import \"" + macroPath + "\" MapYtoZ=Yes _Enter";
      return "_-Import \"" + macroPath + "\" _Enter _Enter";
    }

    /// <summary>
    /// Resolve chat URL or local path to a file on disk (downloads http(s) to temp).
    /// </summary>
    private async Task<string> ResolveModelToLocalPathAsync(string url)
    {
      // The virtual-host check must come before the generic http(s) branch; otherwise those URLs
      // would be downloaded instead of read from disk. A bare existing local path is tried last,
      // and any failure returns null.
      try
      {
        if (url.StartsWith("https://cyneza.images/", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("https://cyneza.temp/", StringComparison.OrdinalIgnoreCase))
        {
          var p = FromVirtualUrl(url);
          return File.Exists(p) ? p : null;
        }

        if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
        {
          try
          {
            var u = new Uri(url);
            var p = u.LocalPath;
            return File.Exists(p) ? p : null;
          }
          catch
          {
            return null;
          }
        }

        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
          return await DownloadModelToTempAsync(url).ConfigureAwait(false);

        if (File.Exists(url))
          return url;
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine("Cyneza: " + ex.Message);
      }

      return null;
    }

    /// <summary>
    /// Downloads into the temp folder under a GUID-prefixed name, so repeated downloads of one file
    /// never collide. The body is streamed after the headers arrive, with a three-minute timeout,
    /// and any failure is logged and returns null.
    /// </summary>
    private static async Task<string> DownloadModelToTempAsync(string url)
    {
      try
      {
        var uri = new Uri(url);
        var name = Path.GetFileName(uri.AbsolutePath);
        // A URL with no file name in its path gets the generic name "model".
        if (string.IsNullOrEmpty(name) || name == "/" || name == "\\")
          name = "model";
        Directory.CreateDirectory(CynezaTempDir);
        var dest = Path.Combine(CynezaTempDir, Guid.NewGuid().ToString("N") + "_" + name);
        using (var client = new System.Net.Http.HttpClient())
        {
          client.Timeout = TimeSpan.FromMinutes(3);
          using (var resp = await client.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
          {
            resp.EnsureSuccessStatusCode();
            using (var fs = File.Create(dest))
              await resp.Content.CopyToAsync(fs).ConfigureAwait(false);
          }
        }

        return dest;
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine("Cyneza: Download failed — " + ex.Message);
        return null;
      }
    }

    /// <summary>
    /// Empty text is ignored.
    /// </summary>
    private void DoCopyText(JsonElement r)
    {
      var t = r.GetProperty("text").GetString() ?? "";
      if (t.Length > 0)
        Clipboard.SetText(t);
    }

    private void DoOpenFolder()
    {
      OpenFolderInExplorer(ChatHistory.ImagesDir);
    }

    /// <summary>
    /// Any value other than "temp", including a missing one, opens the images folder.
    /// </summary>
    private void DoOpenFolderAt(JsonElement r)
    {
      var which = r.GetProperty("which").GetString() ?? "images";
      var dir = string.Equals(which, "temp", StringComparison.OrdinalIgnoreCase)
        ? CynezaTempDir : ChatHistory.ImagesDir;
      OpenFolderInExplorer(dir);
    }

    /// <summary>
    /// A folder that does not exist is ignored. Shell errors are swallowed.
    /// </summary>
    private static void OpenFolderInExplorer(string dir)
    {
      if (!Directory.Exists(dir)) return;
      try
      {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = dir, UseShellExecute = true });
      }
      catch { }
    }

    /// <summary>
    /// Widens the visible window by one page and pushes the whole snapshot again.
    /// </summary>
    private void DoLoadMore()
    {
      _visibleCount += PageSize;
      PushState();
    }

    // ── API helpers ─────────────────────────────────────────────────────────

    private static async Task<string> BuildBodyAsync(
      string prompt,
      List<(string Label, string Base64)> viewports,
      List<string> userFiles,
      string inputJsonText,
      string baseUrl,
      string workflowId)
    {
      // The body starts as the caller's inputJson object. Malformed or non-object JSON leaves it
      // empty. Then "input", "viewport" and "files" overwrite any keys with those names. For
      // example, {"input":"x","k":1} with the prompt "hi" becomes {"input":"hi","k":1}.
      var body = new Dictionary<string, object>();
      try
      {
        var extra = JsonSerializer.Deserialize<Dictionary<string, object>>(inputJsonText);
        if (extra != null) body = extra;
      }
      catch { }

      if (!string.IsNullOrEmpty(prompt)) body["input"] = prompt;

      var allFiles = new List<Dictionary<string, object>>();
      if (viewports.Count > 0)
      {
        // Viewport images are uploaded together. The returned URL, when present, becomes the
        // viewport field, and their file entries lead the files list.
        var (fileData, url) = await CynezaViewportUploadHelper.UploadViewportsAsync(viewports, baseUrl, workflowId).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(url)) body["viewport"] = url;
        allFiles.AddRange(fileData);
      }

      // Files missing on disk are skipped. A failed upload falls back to an entry built from the
      // local path, and that entry is also left out if the helper returns null.
      foreach (var fp in userFiles)
      {
        if (!File.Exists(fp)) continue;
        var mime   = CynezaFileHelper.GuessMimeType(fp);
        var url    = await CynezaApi.UploadFileAsync(baseUrl, fp, mime, workflowId).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(url))
        {
          allFiles.Add(new Dictionary<string, object>
          {
            ["name"] = Path.GetFileName(fp),
            ["url"]  = url,
            ["type"] = mime,
            ["size"] = new FileInfo(fp).Length
          });
        }
        else
        {
          var fallbackFile = CynezaFileHelper.CreateFileEntryFromPath(fp);
          if (fallbackFile != null) allFiles.Add(fallbackFile);
        }
      }

      // The files key is added only when at least one entry exists.
      if (allFiles.Count > 0) body["files"] = allFiles;

      return JsonSerializer.Serialize(body);
    }

    // ── persistence ─────────────────────────────────────────────────────────

    internal class ChatMessage
    {
      /// <summary>
      /// The JSON names fix the on-disk history format. Each media kind keeps both a single legacy
      /// path and a list.
      /// </summary>
      [JsonPropertyName("role")]       public string Role { get; set; } = "user";
      [JsonPropertyName("text")]       public string Text { get; set; } = "";
      [JsonPropertyName("imagePath")]  public string ImagePath { get; set; }
      [JsonPropertyName("imagePaths")] public List<string> ImagePaths { get; set; } = new List<string>();
      [JsonPropertyName("videoPath")]  public string VideoPath { get; set; }
      [JsonPropertyName("videoPaths")] public List<string> VideoPaths { get; set; } = new List<string>();
      [JsonPropertyName("modelPath")]  public string ModelPath { get; set; }
      [JsonPropertyName("modelPaths")] public List<string> ModelPaths { get; set; } = new List<string>();
      [JsonPropertyName("timestamp")]  public DateTime Timestamp { get; set; } = DateTime.Now;
      [JsonPropertyName("workflowName")] public string WorkflowName { get; set; }
      /// <summary>Legacy pending flag; new pending rows use addBubble pending in JS only.</summary>
      [JsonIgnore]
      public bool ShowCynezaAgentLoading { get; set; }
    }

    /// <summary>
    /// Reads and writes the chat history as one JSON file under roaming app data. ImagesDir is the
    /// same folder the page reaches through the cyneza.images host.
    /// </summary>
    internal class ChatHistory
    {
      private static readonly string AppDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenveVik");
      public static readonly string ImagesDir = Path.Combine(AppDir, "images");
      private static readonly string HistoryFile = Path.Combine(AppDir, "chat_history.json");

      public List<ChatMessage> Messages { get; set; } = new List<ChatMessage>();

      /// <summary>
      /// A missing, unreadable or invalid file leaves Messages as it was. Each loaded message is
      /// normalised so its media lists are never null.
      /// </summary>
      public void Load()
      {
        try
        {
          if (!File.Exists(HistoryFile)) return;
          var loaded = JsonSerializer.Deserialize<List<ChatMessage>>(File.ReadAllText(HistoryFile));
          if (loaded != null) { Messages = loaded; foreach (var m in Messages) MigrateLegacyMediaPaths(m); }
        }
        catch { }
      }

      /// <summary>
      /// Replaces null lists with empty ones, and copies a single legacy path into its list only
      /// when the list is empty, so running it twice adds nothing.
      /// </summary>
      private static void MigrateLegacyMediaPaths(ChatMessage m)
      {
        if (m.ImagePaths == null) m.ImagePaths = new List<string>();
        if (m.VideoPaths == null) m.VideoPaths = new List<string>();
        if (m.ModelPaths == null) m.ModelPaths = new List<string>();
        if (m.ImagePaths.Count == 0 && !string.IsNullOrEmpty(m.ImagePath))
          m.ImagePaths.Add(m.ImagePath);
        if (m.VideoPaths.Count == 0 && !string.IsNullOrEmpty(m.VideoPath))
          m.VideoPaths.Add(m.VideoPath);
        if (m.ModelPaths.Count == 0 && !string.IsNullOrEmpty(m.ModelPath))
          m.ModelPaths.Add(m.ModelPath);
      }

      /// <summary>
      /// Rewrites the whole list as indented JSON. Any I/O or serialization error is swallowed.
      /// </summary>
      public void Save()
      {
        try
        {
          Directory.CreateDirectory(AppDir);
          var json = JsonSerializer.Serialize(Messages, new JsonSerializerOptions { WriteIndented = true });
          File.WriteAllText(HistoryFile, json);
        }
        catch { }
      }

      /// <summary>
      /// Removes from the front, so the oldest messages go first. For example, 103 messages trimmed
      /// to 100 drops the first 3.
      /// </summary>
      public void Trim(int maxMessages)
      {
        while (Messages.Count > maxMessages)
          Messages.RemoveAt(0);
      }

      /// <summary>
      /// Names follow the pattern prefix_yyyyMMdd_HHmmss_ plus six GUID hex characters, always with
      /// a .jpg extension whatever the bytes are. It returns null on any failure.
      /// </summary>
      public static string SaveImage(byte[] bytes, string prefix)
      {
        try
        {
          Directory.CreateDirectory(ImagesDir);
          var name = $"{prefix}_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N").Substring(0, 6)}.jpg";
          var path = Path.Combine(ImagesDir, name);
          File.WriteAllBytes(path, bytes);
          return path;
        }
        catch { return null; }
      }
    }
  }
}
