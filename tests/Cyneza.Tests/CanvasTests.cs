/*
 * Places the seven Cyneza components on a fresh document, solves it, and paints the whole canvas
 * to a bitmap on the UI thread, then checks that each one got non-empty bounds. It then maps the
 * Account card's private menu-button rectangle from canvas space to control pixels, raises the
 * canvas's protected OnMouseDown there by reflection, and expects the card's private drawer flag
 * to turn from false to true.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper.Kernel;

namespace Cyneza.Tests;

/// <summary>The Grasshopper stand-in's canvas painting and handing the mouse to the plug-in's own attributes.</summary>
public class CanvasTests
{
    private static readonly string[] Components =
        { "Cyneza Account", "Cyneza Select Workflow", "Cyneza Run", "Cyneza Prompt Input", "Cyneza Solver", "Cyneza Display", "Cyneza Graph" };

    /// <summary>
    /// Reads a private instance field by name; a renamed or null field throws here, so the test
    /// fails loudly instead of reading a default.
    /// </summary>
    private static T Field<T>(object attributes, string name) =>
        (T)attributes.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(attributes)!;

    [Fact]
    public void Canvas_PaintsEveryComponent_AndAPressOnTheAccountMenuButtonOpensItsDrawer()
    {
        var doc = GrasshopperHost.NewDocument();
        // Two columns 500 apart and rows 260 apart: index 3 gives x = 40 + 1 * 500 = 540 and y =
        // 40 + 1 * 260 = 300.
        var placed = Components.Select((name, i) => GrasshopperHost.Place<IGH_DocumentObject>(doc, name, 40 + i % 2 * 500, 40 + i / 2 * 260)).ToList();
        GrasshopperHost.OnUi(() => doc.NewSolution(false));
        var canvas = GrasshopperHost.Canvas;
        // DrawToBitmap paints through OnPaint on this thread, so an exception in any attributes' Render reaches the test.
        GrasshopperHost.OnUi(() => { using var bitmap = new Bitmap(canvas.Width, canvas.Height); canvas.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size)); });
        Assert.All(placed, o => Assert.False(o.Attributes.Bounds.IsEmpty, o.Name));

        var account = placed[0].Attributes;
        Assert.False(Field<bool>(account, "_drawerOpen"));
        var button = canvas.Viewport.ProjectRectangle(Field<RectangleF>(account, "_menuButtonBounds"));
        var press = new MouseEventArgs(MouseButtons.Left, 1, (int)(button.X + button.Width / 2), (int)(button.Y + button.Height / 2), 0);
        GrasshopperHost.OnUi(() => typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(canvas, new object[] { press }));
        Assert.True(Field<bool>(account, "_drawerOpen"));
    }
}
