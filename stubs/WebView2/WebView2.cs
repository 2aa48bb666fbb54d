// Stand-in for Microsoft.Web.WebView2.Core. The WebView2 runtime is a Windows-only browser engine and is not
// rebuilt here: this plain stand-in holds only the members the Cyneza panel calls and runs no script. It keeps the
// page it is given and the virtual host folders, records (and prints) each message C# posts to the page, and lets
// the page's side (a host or a test) deliver a message as the page's chrome.webview.postMessage would.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null) =>
            Task.FromResult(new CoreWebView2Environment());

        public Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr ParentWindow) =>
            Task.FromResult(new CoreWebView2Controller(new CoreWebView2(ParentWindow)));
    }

    public class CoreWebView2Controller
    {
        internal CoreWebView2Controller(CoreWebView2 core) { CoreWebView2 = core; }

        public CoreWebView2 CoreWebView2 { get; }
        public Rectangle Bounds { get; set; }
        public bool IsVisible { get; set; }

        public void Close() => CoreWebView2.Close();
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }

        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
        private static readonly Dictionary<IntPtr, CoreWebView2> ByWindow = new Dictionary<IntPtr, CoreWebView2>();
        private readonly IntPtr _window;

        internal CoreWebView2(IntPtr window)
        {
            _window = window;
            lock (ByWindow) ByWindow[window] = this;
        }

        /// <summary>The CoreWebView2 made for this parent window, or null (the host's way to reach a page).</summary>
        public static CoreWebView2? ForWindow(IntPtr window)
        {
            lock (ByWindow) return ByWindow.TryGetValue(window, out var core) ? core : null;
        }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        /// <summary>The page last navigated to.</summary>
        public string? Html { get; private set; }

        /// <summary>Virtual host names and the folders they map to.</summary>
        public Dictionary<string, string> VirtualHostFolders { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Every message posted to the page, in order.</summary>
        public List<string> PostedMessages { get; } = new List<string>();

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
            VirtualHostFolders[hostName] = folderPath;

        public void NavigateToString(string htmlContent)
        {
            Html = htmlContent;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (PostedMessages) PostedMessages.Add(webMessageAsJson);
            Console.WriteLine("page <- " + webMessageAsJson);
        }

        /// <summary>Delivers a message from the page, as its chrome.webview.postMessage would.</summary>
        public void PostMessageFromPage(string webMessageAsJson) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(webMessageAsJson));

        internal void Close()
        {
            lock (ByWindow) ByWindow.Remove(_window);
        }
    }
}
