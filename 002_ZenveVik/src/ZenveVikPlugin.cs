/*
 * Loads the plugin at Rhino startup on Windows, makes the WebView2 core assembly resolvable from
 * the plugin's own folder, sets an API user agent and registers the Cyneza panel. OnLoad runs the
 * bootstrap before registering the panel, so the resolve hook exists before panel code asks for
 * WebView2. Any exception during load becomes a dialog error that is also written to the command
 * line.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using Cyneza.Common;

namespace ZenveVik
{
    /// <summary>
    /// Cyneza panel plugin for Rhino (Windows only).
    /// </summary>
    [Guid("F4B8C2E6-9D01-4A53-B8D7-2E6A9C0F1B4D")]
    public class ZenveVikPlugin : PlugIn
    {
        /// <summary>
        /// Set by the constructor, so it refers to the plugin object Rhino created.
        /// </summary>
        public static ZenveVikPlugin Instance { get; private set; }
        internal CynezaAuth Auth { get; } = new CynezaAuth();

        public ZenveVikPlugin()
        {
            Instance = this;
        }

        // Must be AtStartup.
        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            try
            {
                if (!Rhino.Runtime.HostUtils.RunningOnWindows)
                {
                    errorMessage = "Cyneza is Windows-only. Mac is not supported.";
                    return LoadReturnCode.ErrorShowDialog;
                }

                // A null or empty directory makes Ensure return without hooking or preloading
                // anything.
                string? pluginDir = Path.GetDirectoryName(typeof(ZenveVikPlugin).Assembly.Location);

                CynezaWebView2Bootstrap.Ensure(pluginDir);

                CynezaApi.SetUserAgent("ZenveVik/1.0");

                Panels.RegisterPanel(this, typeof(CynezaPanel), "Cyneza", null);
                RhinoApp.WriteLine("ZenveVik plugin loaded.");
                return LoadReturnCode.Success;
            }
            catch (Exception ex)
            {
                // Any exception thrown by the steps above ends here, with reinstall advice added
                // to its message.
                errorMessage = "Cyneza failed to load: " + ex.Message + ". Try uninstalling and reinstalling from Package Manager.";
                RhinoApp.WriteLine(errorMessage);
                return LoadReturnCode.ErrorShowDialog;
            }
        }
    }

    /// <summary>
    /// Loads the WebView2 core assembly from the plugin folder and
    /// hooks AssemblyResolve so later requests find it there.
    /// </summary>
    internal static class CynezaWebView2Bootstrap
    {
        /// <summary>
        /// Gate and _done together let Ensure register the resolve handler at most once, even with
        /// repeated or concurrent calls.
        /// </summary>
        private static readonly object Gate = new object();
        private static bool _done;

        internal static void Ensure(string? pluginDir)
        {
            if (string.IsNullOrEmpty(pluginDir)) return;
            // Non-null for the lambda capture.
            string dir = pluginDir!;

            lock (Gate)
            {
                if (_done) return;

                // The handler answers only requests whose simple name is exactly the WebView2 core
                // name; version, culture and key are ignored. For any other name, a missing file
                // or an exception, it returns null, so other resolvers or the normal failure take
                // over.
                AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
                {
                    try
                    {
                        var name = new AssemblyName(args.Name).Name;
                        if (!string.Equals(name, "Microsoft.Web.WebView2.Core", StringComparison.Ordinal))
                            return null;
                        string dll = Path.Combine(dir, "Microsoft.Web.WebView2.Core.dll");
                        return File.Exists(dll)
                            ? Assembly.LoadFrom(dll)
                            : null;
                    }
                    catch
                    {
                        return null;
                    }
                };

                // Preloading after hooking means that, when the file exists, the copy from the
                // plugin folder is already loaded before first use; a failure here is only logged.
                TryLoadFrom(dir, "Microsoft.Web.WebView2.Core.dll");

                // Set even when the preload failed or the file is absent, so later calls add no
                // second handler.
                _done = true;
            }
        }

        private static void TryLoadFrom(string pluginDir, string fileName)
        {
            try
            {
                string p = Path.Combine(pluginDir, fileName);
                if (File.Exists(p))
                    Assembly.LoadFrom(p);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Cyneza: could not preload " + fileName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Lists every loaded assembly whose name starts with the WebView2 prefix; assemblies
        /// without a location show a placeholder, and errors are ignored.
        /// </summary>
        internal static void LogLoadedWebView2Assemblies()
        {
            try
            {
                RhinoApp.WriteLine("Cyneza: WebView2-related assemblies currently loaded:");
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string? n = a.GetName().Name;
                    if (n != null && n.StartsWith("Microsoft.Web.WebView2", StringComparison.Ordinal))
                    {
                        string loc = string.IsNullOrEmpty(a.Location) ? "(dynamic)" : a.Location;
                        RhinoApp.WriteLine("  " + a.FullName);
                        RhinoApp.WriteLine("    " + loc);
                    }
                }
            }
            catch
            {
                // ignore
            }
        }
    }
}
