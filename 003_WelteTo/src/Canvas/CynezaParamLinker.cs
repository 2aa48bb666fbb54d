/*
 * Implements a temporary Grasshopper canvas interaction that draws a wire from a grip on a solver
 * component to the pointer. On release over a number slider, it edits the component's set of bound
 * slider GUIDs. The constructor hooks the canvas post-paint event and sets the cursor; each mouse
 * move records the canvas point, hit-tests for a slider and refreshes so the wire redraws. Mouse
 * up applies replace, add or remove based on the modifier keys held at that moment, records an
 * undo event and queues a solution expiry. Destroy unhooks the paint handler and resets the cursor
 * once.
 */
namespace WelteTo.Canvas;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Canvas.Interaction;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using WelteTo.Components;

/// <summary>
/// Canvas interaction: connect any NumberSlider to the component.
/// Drag from component to a slider → Connect; hold Shift → Add; hold Ctrl → Remove.
/// </summary>
public class CynezaParamLinker : GH_AbstractInteraction
{
    /// <summary>
    /// NaN marks that no mouse move has happened yet; the post-paint handler draws nothing until
    /// the first move sets a real point.
    /// </summary>
    private PointF _point = new PointF(float.NaN, float.NaN);
    private readonly CynezaSolverComponent _source;
    private readonly PointF _grip;
    /// <summary>
    /// Cleared on every move and set only when the object under the pointer is a GH_NumberSlider,
    /// so it is null over empty canvas or any other object.
    /// </summary>
    private IGH_DocumentObject _target;  // NumberSlider being hovered
    private enum LinkMode { Replace, Add, Remove }
    /// <summary>
    /// Tracks which cursor is attached so that FixCursor only calls the cursor server when the mode
    /// changes. The mouse-up action reads the modifier keys again rather than using this field.
    /// </summary>
    private LinkMode _mode = LinkMode.Replace;
    private bool _destroyed;

    private static readonly Pen _dragWirePen;

    static CynezaParamLinker()
    {
        // Pink drag wire with an arrow end cap.
        _dragWirePen = new Pen(Color.FromArgb(255, 200, 0, 90), 3f)
        {
            StartCap = LineCap.Round,
        };
        // The end cap path is a small three-point chevron around the line end, hung on an
        // ArrowAnchor base.
        var gp = new GraphicsPath();
        gp.AddLines(new[] { new PointF(-2f, -2f), new PointF(0f, 0f), new PointF(2f, -2f) });
        _dragWirePen.CustomEndCap = new CustomLineCap(null, gp, LineCap.ArrowAnchor);
    }

    public CynezaParamLinker(GH_Canvas canvas, GH_CanvasMouseEvent e, CynezaSolverComponent source, PointF grip)
        : base(canvas, e, true)
    {
        _source = source;
        _grip = grip;

        // The default cursor is attached first. Because _mode starts as Replace, FixCursor then
        // switches the cursor only if Shift or Control is already held.
        try { Instances.CursorServer.AttachCursor(canvas, "GH_Genome"); } catch { }
        FixCursor();

        canvas.CanvasPostPaintObjects += Canvas_PostPaintObjects;
    }

    public override void Destroy()
    {
        // The flag makes teardown run once, so the paint handler is unsubscribed and the cursor
        // reset a single time even if Destroy is called again.
        if (_destroyed) return;
        _destroyed = true;
        try
        {
            if (m_canvas != null)
                m_canvas.CanvasPostPaintObjects -= Canvas_PostPaintObjects;
            Instances.CursorServer.ResetCursor(m_canvas);
        }
        catch { }
        base.Destroy();
    }

    private void FixCursor()
    {
        try
        {
            // ModifierKeys is a flag set, so only Shift alone or Control alone matches a case;
            // Shift+Control or no modifier falls to Replace.
            switch (Control.ModifierKeys)
            {
                case Keys.Shift:
                    if (_mode != LinkMode.Add)
                    {
                        Instances.CursorServer.AttachCursor(Canvas, "GH_AddGenome");
                        _mode = LinkMode.Add;
                    }
                    break;
                case Keys.Control:
                    if (_mode != LinkMode.Remove)
                    {
                        Instances.CursorServer.AttachCursor(Canvas, "GH_RemoveGenome");
                        _mode = LinkMode.Remove;
                    }
                    break;
                default:
                    if (_mode != LinkMode.Replace)
                    {
                        Instances.CursorServer.AttachCursor(Canvas, "GH_Genome");
                        _mode = LinkMode.Replace;
                    }
                    break;
            }
        }
        catch { }
    }

    public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        base.RespondToMouseMove(sender, e);
        FixCursor();

        // After base handling, an inactive interaction ignores the event without updating the
        // point or the target.
        if (!m_active) return GH_ObjectResponse.Ignore;

        var doc = sender.Document;
        if (doc == null) return GH_ObjectResponse.Ignore;

        _point = e.CanvasLocation;
        _target = null;

        // The hit test uses a 3-unit canvas radius around the pointer.
        var obj = doc.FindObject(_point, 3f);
        if (obj is GH_NumberSlider)
            _target = obj;

        // Refresh repaints the canvas, which runs Canvas_PostPaintObjects to redraw the wire to
        // the new point.
        sender.Refresh();
        return GH_ObjectResponse.Capture;
    }

    public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        try { Instances.CursorServer.ResetCursor(sender); } catch { }

        // Releasing with no slider under the pointer ends the interaction without changing any
        // bindings.
        if (!m_active || _target == null)
            return GH_ObjectResponse.Release;

        var guid = _target.InstanceGuid;

        switch (Control.ModifierKeys)
        {
            case Keys.Shift:
                if (!_source.BoundSliderGuids.Contains(guid))
                {
                    _source.RecordUndoEvent("Connect parameter");
                    _source.AddBoundSlider(guid);
                }
                break;

            case Keys.Control:
                if (_source.BoundSliderGuids.Contains(guid))
                {
                    _source.RecordUndoEvent("Disconnect parameter");
                    _source.RemoveBoundSlider(guid);
                }
                break;

            default:
                // Replace skips everything, including the undo record and the expiry, when this
                // slider is already the only bound one. Otherwise it clears all bindings and binds
                // just this slider.
                if (_source.BoundSliderGuids.Count == 1 && _source.BoundSliderGuids.Contains(guid))
                    return GH_ObjectResponse.Release;
                _source.RecordUndoEvent("Connect parameter");
                _source.ClearBoundSliders();
                _source.AddBoundSlider(guid);
                break;
        }

        // BeginInvoke queues the recompute on the canvas's UI thread, so it runs after this
        // mouse-up has returned. Shift or Control with nothing to change still reaches this line.
        sender.BeginInvoke((Action)(() => _source.ExpireSolution(true)));

        return GH_ObjectResponse.Release;
    }

    public override GH_ObjectResponse RespondToKeyDown(GH_Canvas sender, KeyEventArgs e)
    {
        // Escape releases the interaction. Any other key only re-evaluates the cursor, so pressing
        // or releasing a modifier updates it mid-drag.
        if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Cancel)
        {
            try { Instances.CursorServer.ResetCursor(sender); } catch { }
            return GH_ObjectResponse.Release;
        }
        FixCursor();
        return GH_ObjectResponse.Ignore;
    }

    public override GH_ObjectResponse RespondToKeyUp(GH_Canvas sender, KeyEventArgs e)
    {
        FixCursor();
        return GH_ObjectResponse.Ignore;
    }

    private void Canvas_PostPaintObjects(GH_Canvas sender)
    {
        try
        {
            if (_destroyed) return;
            if (float.IsNaN(_point.X) || float.IsNaN(_point.Y)) return;
            sender.Graphics.SmoothingMode = SmoothingMode.HighQuality;

            // With no slider hovered, the wire ends at a 2x2 box at the pointer; over a slider, it
            // ends at the nearest point of the slider's bounds.
            var to = new RectangleF(_point, new SizeF(2f, 2f));
            if (_target?.Attributes != null)
                to = _target.Attributes.Bounds;

            // Bezier from grip to target slider box.
            var targetBox = GH_GraphicsUtil.BoxClosestPoint(_grip, to);
            float dist = GH_GraphicsUtil.Distance(_grip, targetBox);
            using (var path = new GraphicsPath())
            {
                // The control points sit half the straight-line distance below the grip and above
                // the target. For example, grip (0,0) and end (0,100) give controls (0,50) and
                // (0,50), so the wire leaves downward and arrives from above.
                path.AddBezier(_grip,
                    new PointF(_grip.X, _grip.Y + 0.5f * dist),
                    new PointF(targetBox.X, targetBox.Y - 0.5f * dist),
                    targetBox);
                sender.Graphics.DrawPath(_dragWirePen, path);
            }
        }
        catch { }
    }
}
