/*
 * Draws a fixed-size Grasshopper component card with a title row and one dropdown that picks a
 * workflow from the owner component, and turns clicks on that dropdown into a popup menu. Layout
 * computes the card and dropdown rectangles and moves every input and output parameter's grip
 * beside the dropdown row. Render and the mouse handlers read those cached rectangles, so Layout
 * must run before either of them. The hover flag set on mouse move only changes the dropdown's
 * colours. Picking an item in the popup writes SelectedIndex back to the owner, expires its
 * solution and forces a new layout.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using WelteTo.Components;

namespace WelteTo.Canvas;

/// <summary>
/// Comp casts Owner directly, so the owner must be a CynezaSelectWorkflowComponent or the cast
/// throws InvalidCastException on first use.
/// </summary>
public sealed class CynezaSelectWorkflowAttributes : GH_ComponentAttributes
{
    /// <summary>
    /// Sizes are in canvas units. Padding is both the card's inner margin and its corner radius,
    /// and the Handle* values size the grip capsules drawn outside the card edges.
    /// </summary>
    private const float Padding = 8f;
    private const float HeaderH = 20f;
    private const float DropdownH = 18f;
    private const float DropdownGap = 4f;
    private const float HandleW = 13f;
    private const float HandleH = 8f;
    private const float HandleGap = 6f;
    private const float HandleR = 4f;
    /// <summary>
    /// Moves the wire end point 1 unit above the capsule's vertical centre.
    /// </summary>
    private const float GripWireCenterOffsetY = -1f;

    /// <summary>
    /// Cached by Layout in canvas coordinates and shared by hit testing and drawing.
    /// </summary>
    private RectangleF _dropdownBounds;
    /// <summary>
    /// True while the cursor is over the dropdown, and drives its hover colours.
    /// </summary>
    private bool _dropdownHover;

    private CynezaSelectWorkflowComponent Comp => (CynezaSelectWorkflowComponent)Owner;

    public CynezaSelectWorkflowAttributes(CynezaSelectWorkflowComponent owner) : base(owner) { }

    public override bool AllowMessageBalloon => false;

    protected override void Layout()
    {
        // The card is 420 wide by 50 tall.
        float height = 50f;
        float width = 420f;

        Bounds = new RectangleF(Pivot, new SizeF(width, height));

        // The dropdown spans the card width minus Padding on each side and sits DropdownGap below
        // the 20-unit header, so for a pivot at (0,0) it is (8, 24, 404, 18).
        _dropdownBounds = new RectangleF(
            Pivot.X + Padding,
            Pivot.Y + HeaderH + DropdownGap,
            width - Padding * 2,
            DropdownH);

        // Position grip capsule wires at the tips of the grips, centered on the dropdown row.
        float inputGripX = Bounds.Left - 6f - HandleW;
        // Input pivots sit at the outer tip of the left capsule (Left - 6 - 13) and output pivots
        // at the outer tip of the right capsule (Right + 6 + 13), so wires meet the capsule ends
        // rather than the card edge.
        float outputGripX = Bounds.Right + 6f + HandleW;
        // With the dropdown at y 24 to 42 from the pivot, the handle centre is 33 and wires meet
        // at 32.
        float handleCy = _dropdownBounds.Y + _dropdownBounds.Height * 0.5f;
        float wireCy = handleCy + GripWireCenterOffsetY;
        // Every parameter on one side gets the same pivot and bounds, so several inputs or outputs
        // share one point.
        foreach (var p in Owner.Params)
        {
            if (p.Attributes.HasInputGrip)
            {
                p.Attributes.Pivot = new PointF(inputGripX, wireCy);
                // The hit box is the capsule grown by HandleGap, 19 by 14 and centred on the
                // handle row. The input box starts at the capsule's left tip, and the output box
                // starts at the card's right edge.
                p.Attributes.Bounds = new RectangleF(inputGripX, handleCy - (HandleH + HandleGap) * 0.5f, HandleW + HandleGap, HandleH + HandleGap);
            }
            else if (p.Attributes.HasOutputGrip)
            {
                p.Attributes.Pivot = new PointF(outputGripX, wireCy);
                p.Attributes.Bounds = new RectangleF(Bounds.Right, handleCy - (HandleH + HandleGap) * 0.5f, HandleW + HandleGap, HandleH + HandleGap);
            }
        }
    }

    public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        // Only a left click inside the dropdown opens the menu. Other clicks reach the base
        // handler, which keeps normal selection and dragging of the card.
        if (e.Button == System.Windows.Forms.MouseButtons.Left && _dropdownBounds.Contains(e.CanvasLocation))
        {
            ShowMenu(sender, e.ControlLocation);
            return GH_ObjectResponse.Handled;
        }

        return base.RespondToMouseDown(sender, e);
    }

    public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        // A double click over the dropdown opens the menu for any button and is marked handled, so
        // the base double-click behaviour does not run there.
        if (_dropdownBounds.Contains(e.CanvasLocation))
        {
            ShowMenu(sender, e.ControlLocation);
            return GH_ObjectResponse.Handled;
        }

        return base.RespondToMouseDoubleClick(sender, e);
    }

    public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        // Repaints only when the hover state flips, not on every mouse move.
        var old = _dropdownHover;
        _dropdownHover = _dropdownBounds.Contains(e.CanvasLocation);
        if (old != _dropdownHover)
            sender.Refresh();
        return base.RespondToMouseMove(sender, e);
    }

    private void ShowMenu(GH_Canvas canvas, System.Drawing.Point controlLocation)
    {
        var names = Comp.WorkflowNamesForDropdown;
        // With no workflows no popup opens, and the dropdown keeps showing its placeholder.
        if (names.Count == 0) return;

        // Component bounds are in canvas/world coordinates; menus live in
        // control/screen coordinates. Convert the dropdown rect first, then add the
        // popup's own gap below that outer rect.
        var anchorScreen = canvas.PointToScreen(controlLocation);
        // Fallback anchor: the mouse position plus the dropdown width in canvas units, clamped to
        // at least 48.
        int anchorWidth = (int)System.Math.Max(48, System.Math.Round(_dropdownBounds.Width));
        try
        {
            var viewport = canvas.Viewport;
            if (viewport != null)
            {
                // A 1-unit strip 2 units below the dropdown's bottom edge is projected to control
                // coordinates, so the popup lines up with the dropdown's left edge at the current
                // zoom.
                var anchorCanvas = new RectangleF(_dropdownBounds.X, _dropdownBounds.Bottom + 2f, _dropdownBounds.Width, 1f);
                var screenRect = viewport.ProjectRectangle(anchorCanvas);
                anchorScreen = canvas.PointToScreen(new System.Drawing.Point(
                    (int)System.Math.Round(screenRect.X),
                    (int)System.Math.Round(screenRect.Y)));
                // The width follows the zoomed dropdown. For example, 404 units at 0.5 zoom gives
                // 202 pixels, and it is never under 48.
                anchorWidth = System.Math.Max(48, (int)System.Math.Round(screenRect.Width));
            }
        }
        catch { /* controlLocation fallback is sufficient if the viewport projection is unavailable */ }

        // The callback stores the pick, expires the solution, and forces a relayout and a canvas
        // repaint so the new name shows. The width and 9f are passed to ShowAt with it.
        CynezaWorkflowPickerPopup.ShowAt(canvas, anchorScreen, names, Comp.SelectedIndex, index =>
        {
            Comp.SelectedIndex = index;
            Comp.ExpireSolution(true);
            ExpireLayout();
            Instances.InvalidateCanvas();
        }, anchorWidth, 9f);
    }

    protected override void Render(GH_Canvas canvas, Graphics g, GH_CanvasChannel channel)
    {
        // Called on every channel, before any drawing in this method.
        CynezaCanvasBranding.PaintDuringGhRender(canvas);

        // The Objects channel draws the whole card. The Wires channel goes to the base renderer,
        // and Overlay draws only a selection outline.
        if (channel == GH_CanvasChannel.Objects)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            float x = Pivot.X, y = Pivot.Y;
            float width = Bounds.Width, height = Bounds.Height;
            // The corner radius reuses Padding, which is 8.
            float r = Padding;

            // Shadow
            using (var sp = CynezaDrawing.CreateRoundedPath(x + CynezaDrawing.ShadowOffset, y + CynezaDrawing.ShadowOffset, width, height, r))
            using (var ss = new SolidBrush(CynezaDrawing.ShadowColor))
                g.FillPath(ss, sp);

            // Card body
            using (var path = CynezaDrawing.CreateRoundedPath(x, y, width, height, r))
            {
                using (var bg = new SolidBrush(CynezaDrawing.CardBg))
                    g.FillPath(bg, path);
                // A faint white overlay, alpha 18 fading to 6 along the diagonal, lightens the
                // top-left of the body.
                using (var lg = new LinearGradientBrush(new PointF(x, y), new PointF(x + width, y + height),
                    Color.FromArgb(18, 255, 255, 255), Color.FromArgb(6, 255, 255, 255)))
                    g.FillPath(lg, path);
            }

            // Header icon chip
            {
                float iconX = x + Padding, iconY = y + Padding;
                // The chip is 22 by 12 with a radius of half its height, which makes it a pill.
                float iw = 22f, ih = HeaderH - 8;
                using (var iconPath = CynezaDrawing.CreateRoundedPath(iconX, iconY, iw, ih, ih * 0.5f))
                using (var ib = new SolidBrush(CynezaDrawing.HandleBg))
                    g.FillPath(ib, iconPath);
                using (var lg = new LinearGradientBrush(new PointF(iconX, iconY), new PointF(iconX + iw, iconY + ih),
                    Color.FromArgb(25, 255, 255, 255), Color.FromArgb(13, 255, 255, 255)))
                using (var ip = CynezaDrawing.CreateRoundedPath(iconX, iconY, iw, ih, ih * 0.5f))
                    g.FillPath(lg, ip);
                using (var pen = new Pen(Color.FromArgb(40, 255, 255, 255), 0.5f))
                using (var ip = CynezaDrawing.CreateRoundedPath(iconX, iconY, iw, ih, ih * 0.5f))
                    g.DrawPath(pen, ip);

                // Small chevron inside icon chip
                float cx = iconX + iw * 0.5f, cy = iconY + ih * 0.5f;
                // A filled triangle pointing down.
                var chevPts = new[]
                {
                    new PointF(cx - 3, cy - 2.5f),
                    new PointF(cx + 3, cy - 2.5f),
                    new PointF(cx, cy + 2.5f),
                };
                using (var cb = new SolidBrush(Color.FromArgb(200, 156, 163, 175)))
                    g.FillPolygon(cb, chevPts);
            }

            // Title — all-caps nickname
            var label = (Owner.NickName ?? Owner.Name ?? "Cyneza").ToUpperInvariant();
            // The title starts after the 22-unit chip and a 5-unit gap, 35 units in, and runs to
            // the right padding. The label falls back from NickName to Name to a literal, and
            // EllipsisCharacter trims long names.
            float titleX = x + Padding + 22f + 5;
            var titleRect = new RectangleF(titleX, y + Padding, x + width - Padding - titleX, HeaderH - 8);
            using (var fmt = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                g.DrawString(label, CynezaDrawing.TitleFont, CynezaDrawing.TitleBrush, titleRect, fmt);

            // Dropdown row
            RenderDropdown(g);

            // Grip capsules
            float gripCy = _dropdownBounds.Y + _dropdownBounds.Height * 0.5f;
            // Each capsule sits 6 units off the card edge at the positions Layout used. Both are
            // drawn whether or not the owner has a parameter on that side.
            DrawHandle(g, x - 6f - HandleW, gripCy - HandleH * 0.5f);   // input (left)
            DrawHandle(g, x + width + 6f, gripCy - HandleH * 0.5f);      // output (right)

            // A locked component gets a translucent dark wash over the whole card.
            if (Owner.Locked)
            {
                using var lockBrush = new SolidBrush(Color.FromArgb(80, 40, 40, 40));
                using var lockPath = CynezaDrawing.CreateRoundedPath(x, y, width, height, r);
                g.FillPath(lockBrush, lockPath);
            }
        }
        else if (channel == GH_CanvasChannel.Wires)
        {
            base.Render(canvas, g, channel);
        }
        else if (channel == GH_CanvasChannel.Overlay && Selected)
        {
            // The outline sits 3 units outside the card with a radius 2 larger than the card's, so
            // the corners stay concentric.
            var sel = RectangleF.Inflate(Bounds, 3, 3);
            using (var selPath = CynezaDrawing.CreateRoundedPath(sel.X, sel.Y, sel.Width, sel.Height, Padding + 2))
            using (var selPen = new Pen(CynezaDrawing.BrandPrimary, 2f))
                g.DrawPath(selPen, selPath);
        }
    }

    private void RenderDropdown(Graphics g)
    {
        var rect = _dropdownBounds;
        // Hover swaps the fill for a fixed lighter grey and doubles the border alpha from 30 to
        // 60.
        var bg = _dropdownHover ? Color.FromArgb(255, 45, 47, 52) : CynezaDrawing.DrawerFieldBg;

        using (var path = CynezaDrawing.CreateRoundedPath(rect.X, rect.Y, rect.Width, rect.Height, CynezaDrawing.DrawerFieldRadius))
        {
            using (var b = new SolidBrush(bg)) g.FillPath(b, path);
            using (var pen = new Pen(Color.FromArgb(_dropdownHover ? 60 : 30, 255, 255, 255), 0.5f))
                g.DrawPath(pen, path);
        }

        var names = Comp.WorkflowNamesForDropdown;
        int idx = Comp.SelectedIndex;
        // The placeholder text shows both for an empty list and for an out-of-range SelectedIndex,
        // such as -1, or 5 with a 3-item list.
        string display = names.Count == 0 ? "Select workflow…" :
                         idx >= 0 && idx < names.Count ? names[idx] : "Select workflow…";
        // Repeats the same test so that placeholder text gets the label brush instead of the value
        // brush.
        bool placeholder = names.Count == 0 || idx < 0 || idx >= names.Count;

        float textLeft = rect.X + 8f, chevW = 14f;
        // The text leaves 8 units on the left and 14 on the right for the chevron.
        var textRect = new RectangleF(textLeft, rect.Y, rect.Width - 8f - chevW, rect.Height);
        using (var fmt = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
        {
            var brush = placeholder ? CynezaDrawing.DrawerLabelBrush : CynezaDrawing.DrawerValueBrush;
            g.DrawString(display, CynezaDrawing.DrawerValueFont, brush, textRect, fmt);
        }

        // Chevron
        float cx = rect.Right - chevW * 0.5f - 2f, cy = rect.Y + rect.Height * 0.5f;
        // The chevron centre is 9 units from the dropdown's right edge. It is a stroked V of two
        // lines, unlike the filled triangle in the header chip.
        var chevColor = _dropdownHover
            ? Color.FromArgb(220, 200, 200, 210)
            : Color.FromArgb(160, 156, 163, 175);
        var pts = new[]
        {
            new PointF(cx - 3, cy - 2),
            new PointF(cx,     cy + 2),
            new PointF(cx + 3, cy - 2),
        };
        using (var cp = new Pen(chevColor, 1.2f) { LineJoin = LineJoin.Round })
        {
            g.DrawLine(cp, pts[0], pts[1]);
            g.DrawLine(cp, pts[1], pts[2]);
        }
    }

    /// <summary>
    /// Draws one 13 by 8 capsule with radius 4 at the given top-left point: a solid fill, a faint
    /// diagonal highlight and a thin border.
    /// </summary>
    private static void DrawHandle(Graphics g, float x, float y)
    {
        using var path = CynezaDrawing.CreateRoundedPath(x, y, HandleW, HandleH, HandleR);
        using (var b = new SolidBrush(CynezaDrawing.HandleBg)) g.FillPath(b, path);
        using (var lg = new LinearGradientBrush(new PointF(x, y), new PointF(x + HandleW, y + HandleH),
            Color.FromArgb(20, 255, 255, 255), Color.FromArgb(8, 255, 255, 255)))
            g.FillPath(lg, path);
        using (var pen = new Pen(Color.FromArgb(30, 255, 255, 255), 0.5f)) g.DrawPath(pen, path);
    }
}
