/*
 * Drives the Solver, its solver bar, Cyneza Graph, panel reskinning and canvas branding through
 * the shared editor's canvas on the UI thread. Helpers force a layout, read private hit rectangles
 * from CynezaComponentAttributes, project canvas points to control pixels and raise protected
 * mouse and key handlers, so the plug-in's own event code runs. SolverDocument builds Account →
 * Select Workflow → Solver with two sliders and a Run toggle; the tests check slider values,
 * output JSON and document edits after accept, reject, stop or undo.
 */
using System.Drawing;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using WelteTo.Canvas;
using WelteTo.Components;
using WelteTo.SolverBar;
using static Cyneza.Tests.GrasshopperHost;

namespace Cyneza.Tests;

/// <summary>Solver, solver bar, Cyneza Graph, panel skin and branding, driven through the editor's canvas.</summary>
public class GrasshopperSolverGraphTests
{
    private static PointF Mid(RectangleF r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);

    /// <summary>The middle of a hit area a Cyneza card laid out (menu button, pill, drawer field, "?", Accept).</summary>
    private static PointF Mid(IGH_DocumentObject obj, string area) => OnUi(() =>
    {
        // Layout runs first, so the rectangles match the card's current state, such as an opened
        // drawer, and not the last paint.
        obj.Attributes.PerformLayout();
        // The field is looked up on CynezaComponentAttributes, so this works for any card whose
        // attributes derive from it.
        return Mid((RectangleF)typeof(CynezaComponentAttributes).GetField(area, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(obj.Attributes)!);
    });

    private static void Raise(Control c, string method, EventArgs e) =>
        typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, new object[] { e });

    /// <summary>Mouse events at a canvas point, as the canvas gets them.</summary>
    private static void Mouse(PointF p, params string[] events) => OnUi(() =>
    {
        // Projecting a zero-size rectangle maps the canvas point to control pixels under the
        // current zoom and pan.
        var at = Canvas.Viewport.ProjectRectangle(new RectangleF(p, SizeF.Empty));
        foreach (var e in events)
            Raise(Canvas, e, new MouseEventArgs(MouseButtons.Left, e == "OnMouseDoubleClick" ? 2 : 1, (int)Math.Round(at.X), (int)Math.Round(at.Y), 0));
    });

    private static void Click(PointF p) => Mouse(p, "OnMouseDown", "OnMouseUp");

    private static void Press(Control c, params Keys[] keys) => OnUi(() => { foreach (var k in keys) Raise(c, "OnKeyDown", new KeyEventArgs(k)); });

    private static string Out(IGH_Component c, int i) => OnUi(() => string.Join(",", c.Params.Output[i].VolatileData.AllData(true)));

    private static void ClickMenu(GH_DocumentObject obj, string text) => OnUi(() =>
    {
        // Built fresh on each call, so the items match the component's state at that moment; the
        // prefix match lets a label carry more text after the given words.
        var menu = new ToolStripDropDownMenu();
        obj.AppendAdditionalMenuItems(menu);
        menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(text)).PerformClick();
    });

    /// <summary>Waits for a modal window titled so, then closes it through the action.</summary>
    private static void OnModal<T>(string title, Action<T> close) where T : Form
    {
        // Polls from the test thread, then closes the form in a separate UI call; an empty title
        // matches the first open form of type T.
        Until(() => Application.OpenForms.OfType<T>().Any(f => f.Text.Contains(title)), title);
        OnUi(() => close(Application.OpenForms.OfType<T>().First(f => f.Text.Contains(title))));
    }

    /// <summary>Account (with the solver workflow) → Select Workflow → Solver, sliders Width and Height 0..10 at 5, a Run toggle.</summary>
    private static (GH_Document, CynezaSolverComponent, GH_NumberSlider, GH_NumberSlider, GH_BooleanToggle) SolverDocument()
    {
        var doc = NewDocument();
        var account = Place<CynezaAccountComponent>(doc, "Cyneza Account", 40, 40);
        var select = Place<CynezaSelectWorkflowComponent>(doc, "Cyneza Select Workflow", 540, 40);
        var solver = Place<CynezaSolverComponent>(doc, "Cyneza Solver", 100, 300);
        var width = Place<GH_NumberSlider>(doc, "Number Slider", 100, 500);
        var height = Place<GH_NumberSlider>(doc, "Number Slider", 400, 500);
        var run = Place<GH_BooleanToggle>(doc, "Boolean Toggle", 100, 200);
        OnUi(() =>
        {
            // The workflow id and its key are set directly, so the solver can call the service
            // without a sign-in.
            account.WorkflowIds.Add(ServiceStandIn.SolverWorkflowId);
            account.WorkflowApiKeys[ServiceStandIn.SolverWorkflowId] = ServiceStandIn.SolverWorkflowKey;
            (width.NickName, height.NickName) = ("Width", "Height");
            // Maximum 10 is the bound that later brings a requested Width of 14 back to 10.
            foreach (var s in new[] { width, height }) { s.Slider.Maximum = 10; s.SetSliderValue(5); }
        });
        Wire(account, 0, select, 0);
        Wire(select, 0, solver, 0);
        Wire(run, 0, solver, 4);
        // The refresh paints once, so the cards lay out their hit areas before any click.
        OnUi(() => { doc.NewSolution(false); Canvas.Refresh(); });
        return (doc, solver, width, height, run);
    }

    /// <summary>A drag from the Parameters pill to the slider, let go there or given up with Esc.</summary>
    private static void Drag(CynezaSolverComponent solver, GH_NumberSlider slider, bool escape = false)
    {
        var to = OnUi(() => Mid(slider.Attributes.Bounds));
        // A press on the Parameters pill must start a CynezaParamLinker interaction, and the
        // release must end it whether or not Esc came first.
        Mouse(Mid(solver, "_paramsBarBounds"), "OnMouseDown");
        Assert.IsType<CynezaParamLinker>(OnUi(() => Canvas.ActiveInteraction));
        Mouse(to, "OnMouseMove");
        // Esc before the release cancels the drag and leaves the bindings as they were.
        if (escape) Press(Canvas, Keys.Escape);
        Mouse(to, "OnMouseUp");
        Assert.Null(OnUi(() => Canvas.ActiveInteraction));
    }

    /// <summary>
    /// Idle means the solver is not executing and status output 2 starts with OK; a failed run
    /// never meets this and times out after the default 30 seconds.
    /// </summary>
    private static void WaitIdle(CynezaSolverComponent solver) =>
        Until(() => !solver.IsExecuting && solver.Params.Output[2].VolatileData.AllData(true).FirstOrDefault()?.ToString()?.StartsWith("OK") == true, "the solver run");

    [Fact]
    public void Solver_BindsByDrag_StepsFromAPromptInputSend_ClampsToTheSlider_AndUndoes()
    {
        var (doc, solver, width, height, _) = SolverDocument();
        var input = Place<CynezaInputComponent>(doc, "Cyneza Prompt Input", 600, 150);
        Wire(input, 0, solver, 1);

        // A plain drag replaces the binding; Esc leaves it as it was.
        Drag(solver, height);
        Drag(solver, width);
        Drag(solver, height, escape: true);
        // Three drags leave only Width: the second replaced Height, and the cancelled third
        // changed nothing.
        Assert.Equal(new[] { width.InstanceGuid }, OnUi(() => solver.BoundSliderGuids.ToList()));

        // Drawer: ••• opens it; the Steps field takes Backspace, "2", Enter.
        Click(Mid(solver, "_menuButtonBounds"));
        Click(Mid(solver, "_solverFieldSteps"));
        // The drawer's key sink is the one-pixel-wide text box on the canvas; keys go to it, not
        // to a visible editor.
        var sink = OnUi(() => Canvas.Controls.OfType<TextBox>().Single(t => t.Width == 1));
        // Backspace removes the field's default digit, so Enter commits 2.
        Press(sink, Keys.Back);
        OnUi(() => Raise(sink, "OnKeyPress", new KeyPressEventArgs('2')));
        Press(sink, Keys.Enter);
        Assert.Equal(2, OnUi(() => solver.IterSteps));

        // "?" shows the input schema.
        var info = Mid(solver, "_solverInfoButtonBounds");
        // BeginInvoke queues the click, so the UI thread is free to show the modal schema window
        // that OnModal then closes.
        Editor.BeginInvoke(() => Click(info));
        OnModal<Form>("Workflow Input Schema", f => f.Close());

        // Width 14 is beyond the slider's 10: two steps, each leaving Width at 10.
        OnUi(() => { input.CurrentMessage = "Width 14"; input.Send(); });
        WaitIdle(solver);
        // Height was never bound, so it stays at 5.
        Assert.Equal((10m, 5m), (width.CurrentValue, height.CurrentValue));
        Assert.Equal("10", Out(solver, 0));
        Assert.Contains("\"parameters\"", Out(solver, 1));
        Assert.Equal("OK (200)", Out(solver, 2));
        // Output 3 holds one JSON entry per step: 2 here, matching IterSteps.
        Assert.Equal(2, JsonNode.Parse(Out(solver, 3))!.AsArray().Count);

        // Undo puts Width back to the 5 it held before the run.
        ClickMenu(solver, "Undo last run");
        Assert.Equal(5m, width.CurrentValue);
    }

    [Fact]
    public void Solver_RunRisingEdge_EndsAfterTheStepUnderwayWhenStopped_SkipsDeletedSliders_AndEndsOnAFailedStep()
    {
        var (doc, solver, width, height, run) = SolverDocument();
        OnUi(() => { solver.AddBoundSlider(width.InstanceGuid); solver.AddBoundSlider(height.InstanceGuid); });
        // A Run press; a Stop in the same UI call, before the step's answer can come back, ends the run after that step.
        void PressRun(bool stop) => OnUi(() =>
        {
            // False and then True gives the rising edge that starts a run.
            run.Value = false; run.ExpireSolution(true); run.Value = true; run.ExpireSolution(true);
            if (stop) ClickMenu(solver, "Stop iteration");
        });
        PressRun(stop: true);
        WaitIdle(solver);
        // The stop comes before the first answer, so exactly one step is recorded.
        Assert.Single(JsonNode.Parse(Out(solver, 3))!.AsArray());

        // With the first bound slider deleted, the values go to the sliders still there.
        OnUi(() => { doc.RemoveObject(width, false); ((GH_PersistentParam<GH_String>)solver.Params.Input[1]).SetPersistentData("Height 8"); });
        PressRun(stop: true);
        WaitIdle(solver);
        // Height still gets 8: the deleted slider is skipped instead of failing the step.
        Assert.Equal(8m, height.CurrentValue);

        // A step that fails before the call (a NaN metric can't be written as JSON) ends the run with its error.
        OnUi(() => ((GH_PersistentParam<GH_Number>)solver.Params.Input[3]).SetPersistentData(double.NaN));
        PressRun(stop: false);
        Until(() => !solver.IsExecuting && Out(solver, 2).StartsWith("Error (0)"), "the failed step");
        // Clearing the persistent data removes the NaN, and one last stopped run must reach OK
        // again.
        OnUi(() => ((GH_PersistentParam<GH_Number>)solver.Params.Input[3]).SetPersistentData());
        PressRun(stop: true);
        WaitIdle(solver);
    }

    [Fact]
    public void SolverBar_AttachedHidden_ItsSubmitIsTakenByTheSolversNextSolve()
    {
        var (_, solver, width, _, _) = SolverDocument();
        OnUi(() => solver.AddBoundSlider(width.InstanceGuid));
        // Exactly one solver bar is attached to the canvas, and it stays hidden while still taking
        // input.
        var bar = OnUi(() => Canvas.Controls.OfType<CynezaSolverBar>().Single());
        Assert.True(CynezaSolverBar.IsAttached);
        Assert.False(OnUi(() => bar.Visible));
        var text = OnUi(() => bar.Controls.OfType<TextBox>().Single());
        // GotFocus is raised by hand because a hidden control cannot take real focus.
        OnUi(() => { Raise(text, "OnGotFocus", EventArgs.Empty); text.Text = "Width 2"; });
        Press(text, Keys.Enter);
        // Five steps (the default), the service saying done at the last.
        WaitIdle(solver);
        Assert.Equal(2m, width.CurrentValue);
        // Width 2 is within the slider's range, so it is written unchanged; five entries in output
        // 3 show that the bar's submit ran the solver's step count.
        Assert.Equal(5, JsonNode.Parse(Out(solver, 3))!.AsArray().Count);
    }

    [Fact]
    public void Graph_ExportsTheGroup_ReviewsChanges_AcceptAppliesThem_RejectDropsThem()
    {
        var doc = NewDocument();
        var graph = Place<CynezaGroupReaderComponent>(doc, "Cyneza Graph", 40, 40);
        var name = Place<GH_Panel>(doc, "Panel", 40, 300);
        var run = Place<GH_BooleanToggle>(doc, "Boolean Toggle", 40, 420);
        var changes = Place<GH_Panel>(doc, "Panel", 40, 460);
        var depth = Place<GH_NumberSlider>(doc, "Number Slider", 600, 300);
        var note = Place<GH_Panel>(doc, "Panel", 600, 360);
        // The group holds Depth and the note panel; the Name panel's text, Massing, names the
        // group the Graph reads.
        var group = OnUi(() =>
        {
            (name.UserText, note.UserText, depth.NickName, depth.Slider.Maximum) = ("Massing", "old", "Depth", 10);
            depth.SetSliderValue(5);
            var g = new GH_Group { NickName = "Massing" };
            g.ObjectIDs.AddRange(new[] { depth.InstanceGuid, note.InstanceGuid });
            doc.AddObject(g, false);
            return g;
        });
        Wire(name, 0, graph, 0);
        Wire(run, 0, graph, 1);
        Wire(changes, 0, graph, 2);
        // Turning Run on exports the group as JSON on output 0, with its name and its two members.
        OnUi(() => { run.Value = true; run.ExpireSolution(true); });
        var json = JsonNode.Parse(Out(graph, 0))!;
        Assert.Equal("Massing", (string?)json["groupName"]);
        Assert.Equal(2, json["components"]!.AsArray().Count);

        // Depth 5 → 7, the note removed, a Number parameter added and wired from Depth.
        var components = json["components"]!.AsArray();
        // Four edits: a value change, a removal, an added Number parameter and a connection, which
        // is why TotalChanges is 4.
        components.First(c => (string?)c!["nickName"] == "Depth")!["value"] = 7;
        components.Remove(components.First(c => (string?)c!["kind"] == "panel"));
        components.Add(JsonNode.Parse("""{"tempId":"n1","name":"Number","position":{"x":800,"y":300}}"""));
        // The ID placeholder becomes Depth's guid, so the connection names an existing object.
        json["connections"]!.AsArray().Add(JsonNode.Parse("""{"from":{"componentId":"ID","param":"Depth"},"to":{"componentId":"n1","param":"Number"}}""".Replace("ID", depth.InstanceGuid.ToString())));
        // Feeding the edited JSON into the changes panel puts the Graph into review mode instead
        // of applying anything.
        OnUi(() => { changes.UserText = json.ToJsonString(); changes.ExpireSolution(true); Canvas.Refresh(); });
        Assert.True(OnUi(() => graph.IsInReviewMode));
        Assert.Equal(4, OnUi(() => graph.PendingDiff!.TotalChanges));

        // Accept applies all four edits: Depth reads 7, the note is gone, and the new Number takes
        // Depth as its source and joins the group.
        Click(Mid(graph, "_vgraphAcceptBounds"));
        Assert.False(OnUi(() => graph.IsInReviewMode));
        Assert.Equal(7m, depth.CurrentValue);
        Assert.DoesNotContain(note, OnUi(() => doc.Objects.ToList()));
        var number = OnUi(() => doc.Objects.OfType<IGH_Param>().Single(p => p.Name == "Number"));
        Assert.Equal(new IGH_Param[] { depth }, OnUi(() => number.Sources.ToList()));
        Assert.Equal(new[] { depth.InstanceGuid, number.InstanceGuid }, OnUi(() => group.ObjectIDs.ToList()));
        // Output 1 reads True after an accept and False while a later proposal waits for review.
        Assert.Equal("True", Out(graph, 1));

        // A second proposal (Depth 2) is rejected: the document stays as it is.
        var again = JsonNode.Parse(Out(graph, 0))!;
        again["components"]!.AsArray().First(c => (string?)c!["nickName"] == "Depth")!["value"] = 2;
        OnUi(() => { changes.UserText = again.ToJsonString(); changes.ExpireSolution(true); });
        Assert.True(OnUi(() => graph.IsInReviewMode));
        Assert.Equal("False", Out(graph, 1));
        // Reject leaves Depth at 7 instead of the proposed 2.
        Click(Mid(graph, "_vgraphRejectBounds"));
        Assert.False(OnUi(() => graph.IsInReviewMode));
        Assert.Equal(7m, depth.CurrentValue);
    }

    [Fact]
    public void PanelsWiredToACynezaComponent_AreReskinned_AndTheirEditorSetsTheText()
    {
        var doc = NewDocument();
        var solver = Place<CynezaSolverComponent>(doc, "Cyneza Solver", 300, 40);
        var status = Place<GH_Panel>(doc, "Panel", 800, 40);
        var prompt = Place<GH_Panel>(doc, "Panel", 40, 40);
        var loose = Place<GH_Panel>(doc, "Panel", 40, 300);
        Wire(solver, 2, status, 0);
        Wire(prompt, 0, solver, 1);
        // The card looks for wired panels on its next layout.
        OnUi(() => { doc.NewSolution(false); solver.Attributes.ExpireLayout(); Canvas.Refresh(); });
        // Polls because the attribute swap can happen after the refresh returns; the unwired panel
        // must keep its stock attributes.
        Until(() => prompt.Attributes is CynezaPanelReplaceAttributes && status.Attributes is CynezaPanelReplaceAttributes, "the panel skin");
        Assert.IsNotType<CynezaPanelReplaceAttributes>(loose.Attributes);

        var at = OnUi(() => Mid(prompt.Attributes.Bounds));
        // Queued with BeginInvoke because the double-click opens a modal editor, whose single
        // button applies the new text.
        Editor.BeginInvoke(() => Mouse(at, "OnMouseDoubleClick"));
        OnModal<CynezaPanelEditorForm>("", f =>
        {
            f.Controls.OfType<TextBox>().Single().Text = "Width 3";
            f.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Button>()).Single().PerformClick();
        });
        Until(() => prompt.UserText == "Width 3", "the panel text");
        // The panel's new text reaches Solver input 1.
        Assert.Equal("Width 3", OnUi(() => solver.Params.Input[1].VolatileData.AllData(true).Single().ToString()));
    }

    [Fact]
    public void Branding_LoadsTheEmbeddedBadge_AndSwapsThePaletteForOnePaint()
    {
        var doc = NewDocument();
        Place<CynezaSolverComponent>(doc, "Cyneza Solver", 300, 300);
        // A paint still pending from an earlier test may have swapped the palette; the saved one is then the original.
        var original = OnUi(() => (GH_PaletteStyle?)typeof(CynezaSkinOverride).GetField("_savedStandard", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null) ?? GH_Skin.palette_normal_standard);
        GH_PaletteStyle? during = null;
        // Samples the palette while the paint is under way, after the objects are drawn.
        GH_Canvas.CanvasPostPaintObjectsEventHandler look = _ => during = GH_Skin.palette_normal_standard;
        OnUi(() =>
        {
            Canvas.CanvasPostPaintObjects += look;
            using var bitmap = new Bitmap(Canvas.Width, Canvas.Height);
            Canvas.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
            Canvas.CanvasPostPaintObjects -= look;
        });
        Assert.NotNull(typeof(CynezaCanvasBranding).GetField("WorkspaceBadge", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null));
        // A different palette object during the paint shows the swap happened; Until then waits
        // for the original to come back.
        Assert.NotSame(original, during);
        Until(() => GH_Skin.palette_normal_standard == original, "the palette restored");
    }
}
