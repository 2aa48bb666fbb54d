using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using ZenveVik;

namespace Cyneza.Tests;

/// <summary>
/// Plays Rhino and the panel's page for the panel tests. One STA thread runs the WinForms message loop; on it
/// ZenveVikPlugin is constructed and loaded as Rhino loads it, and the CynezaPanel command opens the panel. The page
/// side goes through the WebView2 stand-in: Send delivers a message as the page's script would, WaitFor reads what
/// the panel posted back. The panel's app data (history, workflow prefs, media) lives under a temp folder (the XDG
/// folders Mono reads), seeded with 40 earlier chat messages before the panel loads its history.
/// </summary>
public static class RhinoPanelHost
{
    public static readonly string AppData = Path.Combine(Path.GetTempPath(), "cyneza-rhino-" + Guid.NewGuid().ToString("N"));
    public static readonly string History = Path.Combine(AppData, "ZenveVik", "chat_history.json");
    public static readonly Guid PanelId = typeof(CynezaPanel).GUID;
    public static readonly LoadReturnCode Loaded;
    public static readonly CoreWebView2 Page;
    private static readonly Control Ui;

    static RhinoPanelHost()
    {
        _ = ServiceStandIn.BaseUrl;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
        Directory.CreateDirectory(Path.GetDirectoryName(History)!);
        File.WriteAllText(History, JsonSerializer.Serialize(Enumerable.Range(0, 40).Select(i => new { role = "user", text = "earlier " + i })));

        Control? ui = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() => { ui = new Control(); _ = ui.Handle; ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        Ui = ui!;

        Loaded = OnUi(() => new ZenveVikPlugin().Load(out _));
        OnUi(() => RhinoApp.RunScript("CynezaPanel", false));
        var id = typeof(CynezaPanel).GUID; // not PanelId: the UI thread must not wait for this class's initializer
        Page = Until(() => OnUi(() => CoreWebView2.ForWindow(Panels.GetPanel(id)!.Handle)), "the panel's page");
    }

    public static T OnUi<T>(Func<T> f) => (T)Ui.Invoke(f);

    private static T Until<T>(Func<T?> f, string what) where T : class
    {
        for (var end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end; Thread.Sleep(20))
            if (f() is T t) return t;
        throw new TimeoutException("waited for " + what);
    }

    public static int Mark { get { lock (Page.PostedMessages) return Page.PostedMessages.Count; } }

    /// <summary>Delivers a message from the page, e.g. new { cmd = "logout" }.</summary>
    public static void Send(object message) => OnUi(() => { Page.PostMessageFromPage(JsonSerializer.Serialize(message)); return 0; });

    /// <summary>Messages of this type the panel posted since mark.</summary>
    public static List<JsonElement> Posted(int mark, string type)
    {
        lock (Page.PostedMessages)
            return Page.PostedMessages.Skip(mark).Select(j => JsonDocument.Parse(j).RootElement)
                .Where(m => m.GetProperty("type").GetString() == type).ToList();
    }

    /// <summary>The first message of this type posted since mark that matches, waited for.</summary>
    public static JsonElement WaitFor(int mark, string type, Func<JsonElement, bool>? match = null) =>
        (JsonElement)Until(() => Posted(mark, type).Where(m => match?.Invoke(m) ?? true).Cast<object>().FirstOrDefault(), type);

    /// <summary>Sends the message and returns the first answer of this type.</summary>
    public static JsonElement Ask(object message, string type)
    {
        var mark = Mark;
        Send(message);
        return WaitFor(mark, type);
    }

    /// <summary>Logs out, signs in and returns the state that follows.</summary>
    public static JsonElement SignIn(string email = ServiceStandIn.Email, string password = ServiceStandIn.Password)
    {
        var mark = Mark;
        Send(new { cmd = "logout" });
        Send(new { cmd = "signIn", email, password });
        return WaitFor(mark, "state", s => s.GetProperty("isLoggedIn").GetBoolean());
    }

    /// <summary>Selects the workflow with this id from the state's list; returns its index.</summary>
    public static int Select(JsonElement state, string workflowId)
    {
        var index = state.GetProperty("workflows").EnumerateArray().Select(w => w.GetProperty("id").GetString()).ToList().IndexOf(workflowId);
        Send(new { cmd = "selectWf", index });
        return index;
    }

    /// <summary>Sends a prompt and returns the reply bubble once the run is over.</summary>
    public static JsonElement Prompt(string prompt, bool sendViewport, params string[] files)
    {
        var mark = Mark;
        Send(new { cmd = "send", prompt, sendViewport, inputJson = "{}", files });
        WaitFor(mark, "setRunning", m => !m.GetProperty("value").GetBoolean());
        return Posted(mark, "addBubble").Last().GetProperty("msg");
    }
}
