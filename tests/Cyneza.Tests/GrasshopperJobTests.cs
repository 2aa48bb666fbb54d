using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using WelteTo.Components;
using WelteTo.Types;
using static Cyneza.Tests.GrasshopperHost;

namespace Cyneza.Tests;

/// <summary>Account, Select Workflow, Run, Prompt Input and Display wired in the editor, driven by mouse and keys.</summary>
public class GrasshopperJobTests
{
    private static void Raise(Control c, string method, EventArgs e) =>
        typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, new object[] { e });

    /// <summary>A left click (twice: a double-click) at a canvas point, through the canvas.</summary>
    private static void Click(PointF p, bool twice = false) => OnUi(() =>
    {
        var at = Canvas.Viewport.ProjectRectangle(new RectangleF(p, SizeF.Empty));
        var e = new MouseEventArgs(MouseButtons.Left, twice ? 2 : 1, (int)Math.Round(at.X), (int)Math.Round(at.Y), 0);
        foreach (var m in twice ? new[] { "OnMouseDown", "OnMouseUp", "OnMouseDoubleClick" } : new[] { "OnMouseDown", "OnMouseUp" }) Raise(Canvas, m, e);
    });

    /// <summary>A click in the middle of a hit area (field, button) the attributes laid out.</summary>
    private static void Click(IGH_DocumentObject obj, string area)
    {
        var r = OnUi(() => (RectangleF)obj.Attributes.GetType().GetField(area, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(obj.Attributes)!);
        Click(new PointF(r.X + r.Width / 2, r.Y + r.Height / 2));
    }

    /// <summary>Paints the canvas once: every object is laid out and drawn.</summary>
    private static void Paint() => OnUi(() =>
    {
        using var bitmap = new Bitmap(Canvas.Width, Canvas.Height);
        Canvas.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
    });

    /// <summary>Characters through KeyPress, then keys through KeyDown, as a focused text box gets them.</summary>
    private static void Type(Control box, string text, params Keys[] keys) => OnUi(() =>
    {
        foreach (var c in text) Raise(box, "OnKeyPress", new KeyPressEventArgs(c));
        foreach (var k in keys) Raise(box, "OnKeyDown", new KeyEventArgs(k));
    });

    private static IEnumerable<Control> All(Control c) => c.Controls.OfType<Control>().SelectMany(x => All(x).Prepend(x));

    /// <summary>The text box a field opened: the drawer's key sink, or the prompt editor in its panel.</summary>
    private static TextBox Box() => OnUi(() => All(Canvas).OfType<TextBox>().Single(t => t.Parent == Canvas || t.Parent.GetType() == typeof(Panel)));

    /// <summary>An explorer.exe on PATH that writes its arguments to the file returned.</summary>
    private static string Explorer()
    {
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cyneza-explorer")).FullName, log = Path.Combine(dir, "args");
        File.WriteAllText(Path.Combine(dir, "explorer.exe"), $"#!/bin/sh\necho \"$@\" > {log}.part && mv {log}.part {log}\n");
        System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(dir, "explorer.exe")).WaitForExit();
        Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
        File.Delete(log);
        return log;
    }

    /// <summary>Answers Mono's Save As dialog once open: the file name, then Save.</summary>
    private static bool SaveAs(string proposed, string target)
    {
        var dialog = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Text == "Save As");
        if (dialog == null) return false;
        All(dialog).OfType<ComboBox>().Single(c => c.Text == proposed).Text = target;
        All(dialog).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
        return true;
    }

    private static string Out(IGH_Component c, int i) => OnUi(() => string.Join("|", c.Params.Output[i].VolatileData.AllData(true)));

    /// <summary>Sets an input's own text and solves.</summary>
    private static void Set(IGH_Component c, int input, string text) => OnUi(() =>
    {
        ((GH_PersistentParam<GH_String>)c.Params.Input[input]).SetPersistentData(text);
        c.OnPingDocument().NewSolution(false);
    });

    /// <summary>Clicks an item of the object's context menu or of a submenu.</summary>
    private static void Pick(GH_DocumentObject obj, string text) => OnUi(() =>
    {
        var menu = new ContextMenuStrip();
        obj.AppendAdditionalMenuItems(menu);
        menu.Items.OfType<ToolStripMenuItem>().SelectMany(i => i.DropDownItems.OfType<ToolStripMenuItem>().Prepend(i)).First(i => i.Text == text).PerformClick();
    });

    /// <summary>Results of this name the service stand-in made: one per execution.</summary>
    private static int Executions(string file) => CynezaServer.Program.Files.Keys.ToList().Count(k => k.EndsWith("/" + file));

    private static (GH_Document, CynezaAccountComponent, CynezaSelectWorkflowComponent, CynezaRunComponent) AccountSelectRun()
    {
        var doc = NewDocument();
        var account = Place<CynezaAccountComponent>(doc, "Cyneza Account", 40, 40);
        var select = Place<CynezaSelectWorkflowComponent>(doc, "Cyneza Select Workflow", 520, 40);
        var run = Place<CynezaRunComponent>(doc, "Cyneza Run", 40, 320);
        Wire(account, 0, select, 0);
        Wire(select, 0, run, 0);
        OnUi(() => doc.NewSolution(false));
        Paint();
        return (doc, account, select, run);
    }

    [Fact]
    public void Account_SignsInThroughItsDrawer_SelectPicksAWorkflow_AndARisingRunEdgeExecutesIt()
    {
        var (doc, account, select, run) = AccountSelectRun();
        var toggle = Place<GH_BooleanToggle>(doc, "Boolean Toggle", 520, 200);
        Wire(toggle, 0, run, 4);
        string note = Path.GetTempFileName();
        Set(run, 1, "2 3 4");
        Set(run, 2, note);
        Set(run, 3, "Perspective");

        // ••• opens the drawer; Email, a click on Password, a wrong one, Enter: the error row opens below the fields.
        Click(account, "_menuButtonBounds");
        float closed = OnUi(() => account.Attributes.Bounds.Height);
        Click(account, "_fieldEmail");
        Type(Box(), ServiceStandIn.Email);
        Click(account, "_fieldPassword");
        Type(Box(), "wrong", Keys.Enter);
        Until(() => account.AuthError != null && account.Attributes.Bounds.Height > closed, "the wrong password's error row");
        Assert.Equal("", Out(account, 0));

        Click(account, "_fieldPassword");
        Type(Box(), ServiceStandIn.Password);
        Click(account, "_loginButtonBounds");
        Until(() => Out(account, 0).Split('|').Length == 4, "the deployed workflows");
        Assert.Equal("wk_image wk_model wk_solver wk_video", OnUi(() => string.Join(" ", account.Params.Output[0].VolatileData.AllData(true).Select(g => ((GH_CynezaWorkflow)g).Value.ApiKey))));

        Click(account, "_reloadListBounds");
        Until(() => !account.IsBusy, "the reload");
        Pick(select, "Box model");

        int before = Executions("box.obj");
        OnUi(() => { toggle.Value = true; toggle.ExpireSolution(true); });
        Assert.Equal("Running…", Out(run, 1));
        Until(() => Out(run, 1) != "Running…", "the run's result");
        Assert.Equal("OK (200)", Out(run, 1));
        Assert.Contains("got \"2 3 4\" with 1 file(s) and a viewport image. The model is a box of 2 x 3 x 4.", Out(run, 2));
        Assert.Equal(before + 1, Executions("box.obj"));

        // A double-click on the model card below the run opens the model viewer.
        Paint();
        var card = OnUi(() => run.Attributes.Bounds);
        Click(new PointF(card.X + card.Width / 2, card.Bottom - 20), twice: true);
        Until(() => Application.OpenForms.OfType<Form>().Any(f => f.Text == "Model Preview" && f.Controls[0].Text.Contains("8 vertices, 6 faces")), "the model viewer");
        // The model was saved in the media folder, which the menu opens (Mono opens no folder by name; it must not fail).
        Assert.True(File.Exists(run.SavedModelPaths.Single()));
        Pick(run, "Open Media Folder");

        Click(account, "_logoutBounds");
        Assert.Equal("", Out(account, 0));
    }

    [Fact]
    public void PromptInput_SendsOnEnterToTheWiredRunOnce_KeepsItsHistory_AndDisplayShowsTheResultImage()
    {
        var (doc, account, _, run) = AccountSelectRun();
        var prompt = Place<CynezaInputComponent>(doc, "Cyneza Prompt Input", 520, 200);
        var display = Place<CynezaDisplayComponent>(doc, "Cyneza Display", 520, 420);
        var held = Place<GH_BooleanToggle>(doc, "Boolean Toggle", 1000, 200);
        Wire(prompt, 0, run, 1);
        Wire(run, 0, display, 0);
        Wire(held, 0, run, 4);
        Assert.Null(account.SignInAsync(ServiceStandIn.Email, ServiceStandIn.Password).Result);
        OnUi(() => account.ExpireSolution(true));
        // Run held True after an earlier run: a send from the prompt still runs once more.
        OnUi(() => { held.Value = true; held.ExpireSolution(true); });
        Until(() => run.HasLastResult && !run.IsExecuting, "the run Run started");
        Paint();

        // Esc puts back the text the edit started from.
        Click(prompt, "_inputBounds");
        var box = Box();
        OnUi(() => box.Text = "one\ntwo\nthree");
        Type(box, "", Keys.Escape);
        Assert.Equal("", prompt.CurrentMessage);
        Paint();

        int before = Executions("result.png");
        Click(prompt, "_inputBounds");
        box = Box();
        OnUi(() => box.Text = "a red cube");
        Type(box, "", Keys.Shift | Keys.Enter);
        Assert.Empty(prompt.History);
        Type(box, "", Keys.Enter);
        Until(() => !run.IsExecuting && run.LastResult.Contains("a red cube"), "the run the prompt started");
        Thread.Sleep(300);
        Assert.Equal(before + 1, Executions("result.png"));
        Assert.Equal("OK (200)", Out(run, 1));
        Assert.Contains("got \\\"a red cube\\\"", Out(run, 0));
        Assert.Equal(new[] { "a red cube" }, prompt.History);

        // Up recalls the sent prompt, Down leaves the history; the Recent prompts menu picks it again.
        Click(prompt, "_inputBounds");
        box = Box();
        OnUi(() => box.Text = "draft");
        Type(box, "", Keys.Up);
        Assert.Equal("a red cube", OnUi(() => box.Text));
        Type(box, "", Keys.Down);
        Assert.Equal("", OnUi(() => box.Text));
        Type(box, "", Keys.Escape);
        Pick(prompt, "a red cube");
        Assert.Equal("a red cube", prompt.CurrentMessage);

        // Display: the result's image saved to a file and drawn, the text; Path narrows the search to the text.
        string image = Out(display, 0);
        Assert.True(File.Exists(image), image);
        Assert.NotNull(display.DisplayImage);
        Assert.StartsWith("Image from viewport got \"a red cube\"", Out(display, 3));

        // Show in Folder selects the image in explorer.exe; Download copies it (and the prompt) as Save As says.
        string log = Explorer(), copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        Paint();
        Click(display, "_displayShowInFolderBounds");
        Until(() => File.Exists(log), "explorer.exe");
        Assert.Equal("/select," + image, File.ReadAllText(log).Trim());
        // Save As opens in the document's folder, an empty one: Mono making thumbnails of the images
        // in the image's own folder races the Save press and can deadlock the dialog.
        doc.FilePath = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName, "test.gh");
        var saveAs = Task.Run(() => Until(() => SaveAs(Path.GetFileName(image), copy), "Save As"));
        Click(display, "_displayDownloadBounds");
        saveAs.Wait();
        Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(copy));
        Assert.True(File.Exists(Path.ChangeExtension(copy, ".txt")));

        Set(display, 1, "text");
        Assert.Equal("", Out(display, 0));
        Assert.StartsWith("Image from viewport got", Out(display, 3));
    }

    [Fact]
    public void Run_WithAWorkflowThatHasNoKey_ReportsItInsteadOfCallingTheService()
    {
        // As after reopening a document: the account lists its workflows but is signed out, so they carry no key.
        var (doc, account, _, run) = AccountSelectRun();
        OnUi(() => { account.WorkflowIds.Add(ServiceStandIn.ImageWorkflowId); account.ExpireSolution(true); });
        int before = Executions("result.png");
        OnUi(() => { ((GH_PersistentParam<GH_Boolean>)run.Params.Input[4]).SetPersistentData(true); doc.NewSolution(false); });
        Assert.StartsWith("Error (0): Workflow not valid: API key is empty.", Out(run, 1));
        Assert.Equal(before, Executions("result.png"));
    }
}
