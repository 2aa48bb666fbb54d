using System.Drawing;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Cyneza.Tests;

/// <summary>
/// Plays Grasshopper for the canvas tests: one STA thread runs the WinForms message loop, and on it the editor
/// window (GH_DocumentEditor, which makes itself Instances.DocumentEditor and its canvas Instances.ActiveCanvas) is
/// made and shown. Objects are placed as a user places them from the component server, and wired by index.
/// </summary>
public static class GrasshopperHost
{
    public static GH_DocumentEditor Editor { get; }
    public static GH_Canvas Canvas { get; }

    static GrasshopperHost()
    {
        _ = ServiceStandIn.BaseUrl;
        // The component server makes the objects of loaded plug-in assemblies, as Grasshopper those in its folder.
        _ = typeof(WelteTo.WelteToInfo).Assembly;

        GH_DocumentEditor? editor = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // Only locals here: the UI thread must not wait for this class's initializer (see RhinoPanelHost).
            editor = new GH_DocumentEditor();
            editor.Show();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        Editor = editor!;
        Canvas = Instances.ActiveCanvas;
    }

    public static T OnUi<T>(Func<T> f) => (T)Editor.Invoke(f);
    public static void OnUi(Action a) => Editor.Invoke(a);

    public static GH_Document NewDocument() => OnUi(() =>
    {
        var doc = new GH_Document();
        Instances.ActiveCanvas.Document = doc;
        return doc;
    });

    public static T Place<T>(GH_Document doc, string name, float x = 0, float y = 0) where T : class, IGH_DocumentObject => OnUi(() =>
    {
        var obj = Instances.ComponentServer.ObjectProxies.First(p => p.Desc.Name == name).CreateInstance();
        obj.CreateAttributes();
        obj.Attributes.Pivot = new PointF(x, y);
        doc.AddObject(obj, false);
        return (T)obj;
    });

    public static void Wire(IGH_DocumentObject from, int output, IGH_DocumentObject to, int input) => OnUi(() =>
    {
        var source = from is IGH_Component c ? c.Params.Output[output] : (IGH_Param)from;
        var target = to is IGH_Component t ? t.Params.Input[input] : (IGH_Param)to;
        target.AddSource(source);
    });

    public static void Until(Func<bool> condition, string what, int seconds = 30)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(20))
            if (OnUi(condition)) return;
        throw new TimeoutException("waited for " + what);
    }
}
