// The example host: it plays Rhino and Grasshopper, which can't be had here, through their stand-ins in stubs/.
// As Rhino, it loads the ZenveVik plug-in (constructor, load) and runs the CynezaPanel command; as Grasshopper, it
// opens the editor window with the WelteTo components placed and wired as a user would place them. Its console is
// Rhino's command line: a line that names a command runs it, and a line that is a JSON object goes to the open
// panel as a message from its page.
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Microsoft.Web.WebView2.Core;
using Rhino;
using Rhino.UI;
using ZenveVik;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        var plugin = new ZenveVikPlugin();
        var loaded = plugin.Load(out var error);
        RhinoApp.WriteLine("ZenveVik: " + loaded + " " + error);
        RhinoApp.RunScript("CynezaPanel", true);

        // Grasshopper loads its plug-in assemblies at start; the component server then lists their objects.
        System.Reflection.Assembly.Load("WelteTo");
        var editor = new GH_DocumentEditor();
        var doc = new GH_Document();
        var account = Place(doc, "Cyneza Account", 20, 20);
        var select = Place(doc, "Cyneza Select Workflow", 470, 20);
        var runToggle = Place(doc, "Boolean Toggle", 470, 130);
        var prompt = Place(doc, "Cyneza Prompt Input", 470, 200);
        var run = Place(doc, "Cyneza Run", 920, 20);
        var display = Place(doc, "Cyneza Display", 920, 560);
        var status = Place(doc, "Panel", 1370, 20);
        var goal = Place(doc, "Panel", 20, 300);
        var solverToggle = Place(doc, "Boolean Toggle", 20, 420);
        var width = Place(doc, "Number Slider", 20, 470);
        var height = Place(doc, "Number Slider", 20, 520);
        var solver = Place(doc, "Cyneza Solver", 470, 420);
        var groupName = Place(doc, "Panel", 20, 600);
        var graphToggle = Place(doc, "Boolean Toggle", 20, 710);
        var graph = Place(doc, "Cyneza Graph", 20, 760);
        var groupSlider = Place(doc, "Number Slider", 490, 660);
        var groupPanel = Place(doc, "Panel", 490, 710);
        width.NickName = "Width";
        height.NickName = "Height";
        groupSlider.NickName = "Depth";
        ((GH_Panel)goal).UserText = "Width 8 Height 2";
        ((GH_Panel)groupName).UserText = "Massing";
        ((GH_Panel)groupPanel).UserText = "Depth in metres";
        foreach (var slider in new[] { width, height, groupSlider }.Cast<GH_NumberSlider>())
        {
            slider.Slider.Minimum = 0;
            slider.Slider.Maximum = 10;
            slider.SetSliderValue(5);
        }
        var group = new GH_Group { NickName = "Massing" };
        group.ObjectIDs.Add(groupSlider.InstanceGuid);
        group.ObjectIDs.Add(groupPanel.InstanceGuid);
        doc.AddObject(group, false);

        // Toggles flip on a double-click; the sliders are bound to the Solver by a drag from its Parameters pill.
        Wire(account, 0, select, 0);
        Wire(select, 0, run, 0);
        Wire(prompt, 0, run, 1);
        Wire(runToggle, 0, run, 4);
        Wire(run, 0, display, 0);
        Wire(run, 1, status, 0);
        Wire(select, 0, solver, 0);
        Wire(goal, 0, solver, 1);
        Wire(solverToggle, 0, solver, 4);
        Wire(groupName, 0, graph, 0);
        Wire(graphToggle, 0, graph, 1);

        Instances.ActiveCanvas.Document = doc;
        Instances.ActiveCanvas.Viewport.Zoom = 0.75f;
        doc.NewSolution(false);

        var console = new Thread(() => ReadCommandLine(editor)) { IsBackground = true };
        console.Start();
        Application.Run(editor);
    }

    private static IGH_DocumentObject Place(GH_Document doc, string name, float x, float y)
    {
        var obj = Instances.ComponentServer.ObjectProxies.First(p => p.Desc.Name == name).CreateInstance();
        obj.CreateAttributes();
        obj.Attributes.Pivot = new PointF(x, y);
        doc.AddObject(obj, false);
        return obj;
    }

    private static void Wire(IGH_DocumentObject from, int output, IGH_DocumentObject to, int input)
    {
        var source = from is IGH_Component c ? c.Params.Output[output] : (IGH_Param)from;
        var target = to is IGH_Component t ? t.Params.Input[input] : (IGH_Param)to;
        target.AddSource(source);
    }

    private static void ReadCommandLine(Form ui)
    {
        string? line;
        while ((line = Console.ReadLine()) != null)
        {
            var text = line.Trim();
            if (text.Length == 0) continue;
            ui.BeginInvoke(new Action(() =>
            {
                if (!text.StartsWith("{"))
                {
                    if (!RhinoApp.RunScript(text, true)) RhinoApp.WriteLine("Unknown command: " + text);
                    return;
                }
                var panel = Panels.GetPanel(typeof(CynezaPanel).GUID);
                var page = panel == null ? null : CoreWebView2.ForWindow(panel.Handle);
                if (page == null) RhinoApp.WriteLine("The Cyneza panel is not open.");
                else page.PostMessageFromPage(text);
            }));
        }
    }
}
