// Stand-in for RhinoCommon, the API of Rhino (a CAD system that can't be had here). It is not Rhino:
// it holds only the members the Cyneza code calls, enough for the plug-in to load, open its panel,
// capture plain pictures of the views and take imported files into the document.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public static class RhinoApp
    {
        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>Runs the registered command the script names (leading _ - ! dropped); false when none does.</summary>
        public static bool RunScript(string script, bool echo)
        {
            var name = (script ?? "").Trim().Split(' ')[0].TrimStart('_', '-', '!');
            var command = Command.Registered.FirstOrDefault(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase));
            if (command == null || RhinoDoc.ActiveDoc == null) return false;
            if (echo) WriteLine("Command: " + command.EnglishName);
            return command.Run(RhinoDoc.ActiveDoc, RunMode.Interactive) == Result.Success;
        }

        /// <summary>Runs on the thread of the first open window when there is one, else at once.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            var ui = Application.OpenForms.Cast<Form>().FirstOrDefault();
            if (ui != null && ui.InvokeRequired) ui.BeginInvoke(method, args);
            else method.DynamicInvoke(args);
        }
    }

    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; } = new RhinoDoc();

        public ViewTable Views { get; }

        /// <summary>Names of the files imported into the document.</summary>
        public List<string> Objects { get; } = new List<string>();

        public RhinoDoc()
        {
            Views = new ViewTable(this, new[] { "Perspective", "Top", "Front", "Right" });
        }

        public bool Import(string filePath)
        {
            if (!File.Exists(filePath)) return false;
            lock (Objects) Objects.Add(Path.GetFileName(filePath));
            return true;
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ViewTable : IEnumerable<RhinoView>
    {
        private readonly List<RhinoView> _views;

        internal ViewTable(RhinoDoc doc, IEnumerable<string> names)
        {
            _views = names.Select(n => new RhinoView(doc, n)).ToList();
        }

        public RhinoView ActiveView => _views[0];

        public int RedrawCount { get; private set; }

        public void Redraw() => RedrawCount++;

        public IEnumerator<RhinoView> GetEnumerator() => _views.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.Display
{
    public class RhinoViewport
    {
        internal RhinoViewport(string name) { Name = name; }

        public string Name { get; }
    }

    public class RhinoView
    {
        private readonly RhinoDoc _doc;

        internal RhinoView(RhinoDoc doc, string name)
        {
            _doc = doc;
            ActiveViewport = new RhinoViewport(name);
        }

        public RhinoViewport ActiveViewport { get; }

        /// <summary>A plain picture of the view: its name and the document's objects on a grey ground.</summary>
        public Bitmap CaptureToBitmap(Size size)
        {
            var bmp = new Bitmap(size.Width, size.Height);
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.FromArgb(160, 160, 160));
            using var font = new Font(FontFamily.GenericSansSerif, 12f);
            g.DrawString(ActiveViewport.Name, font, Brushes.Black, 8, 8);
            string[] objects;
            lock (_doc.Objects) objects = _doc.Objects.ToArray();
            for (int i = 0; i < objects.Length; i++)
                g.DrawString(objects[i], font, Brushes.DarkBlue, 8, 32 + 20 * i);
            return bmp;
        }
    }
}

namespace Rhino.Geometry
{
    public struct Interval
    {
        public Interval(double min, double max) { Min = min; Max = max; }
        public double Min { get; }
        public double Max { get; }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }
}

namespace Rhino.Runtime
{
    public static class HostUtils
    {
        /// <summary>The stand-in plays Rhino for Windows, which the plug-in requires.</summary>
        public static bool RunningOnWindows => true;
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }

    public abstract class PlugIn
    {
        protected PlugIn() { }

        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        /// <summary>What Rhino does on loading a plug-in: OnLoad, then the assembly's commands are registered.</summary>
        public LoadReturnCode Load(out string errorMessage)
        {
            errorMessage = "";
            var code = OnLoad(ref errorMessage);
            if (code == LoadReturnCode.Success)
            {
                foreach (var type in GetType().Assembly.GetTypes().Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract))
                    if (!Command.Registered.Any(c => c.GetType() == type))
                        Command.Registered.Add((Command)Activator.CreateInstance(type));
            }
            return code;
        }
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }

    public enum RunMode { Interactive, Scripted }

    public abstract class Command
    {
        internal static readonly List<Command> Registered = new List<Command>();

        protected Command() { }

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}

namespace Rhino.UI
{
    /// <summary>Dockable panels keyed by their type's GUID; an open panel is shown in a window of its own.</summary>
    public static class Panels
    {
        private static readonly Dictionary<Guid, Type> Types = new Dictionary<Guid, Type>();
        private static readonly Dictionary<Guid, string> Captions = new Dictionary<Guid, string>();
        private static readonly Dictionary<Guid, Form> Windows = new Dictionary<Guid, Form>();

        public static void RegisterPanel(PlugIns.PlugIn plugIn, Type panelType, string caption, Icon? icon)
        {
            Types[panelType.GUID] = panelType;
            Captions[panelType.GUID] = caption;
        }

        public static bool IsPanelVisible(Guid panelId) => Windows.TryGetValue(panelId, out var w) && w.Visible;

        public static void OpenPanel(Guid panelId)
        {
            if (!Types.TryGetValue(panelId, out var type)) return;
            if (!Windows.TryGetValue(panelId, out var window) || window.IsDisposed)
            {
                var panel = (Control)Activator.CreateInstance(type);
                panel.Dock = DockStyle.Fill;
                window = new Form { Text = Captions[panelId], Width = 420, Height = 640 };
                window.Controls.Add(panel);
                window.FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; window.Hide(); } };
                Windows[panelId] = window;
            }
            window.Show();
        }

        public static void ClosePanel(Guid panelId)
        {
            if (Windows.TryGetValue(panelId, out var w)) w.Hide();
        }

        /// <summary>The panel control created for this id, or null before it was first opened.</summary>
        public static Control? GetPanel(Guid panelId) =>
            Windows.TryGetValue(panelId, out var w) && w.Controls.Count > 0 ? w.Controls[0] : null;
    }
}
