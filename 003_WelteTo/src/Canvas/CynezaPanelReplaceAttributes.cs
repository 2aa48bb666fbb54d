/*
 * Wraps an existing Grasshopper attributes object so that a parameter draws as a rounded card with
 * a header pill, a body listing its data or UserText, and two side handles. Layout, keys, tooltips
 * and most mouse input still go to the wrapped object. Pivot and Bounds are copied into the
 * wrapped object before each delegated call and copied back afterwards, so both agree on position.
 * The body scroll offset is shared by the canvas wheel handler, the scrollbar mouse handlers and
 * the paint code, and each of them re-measures the text and clamps the offset. A double-click
 * opens a modal editor whose text is written to UserText through reflection, after which the
 * solution is expired.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;

namespace WelteTo.Canvas;

/// <summary>
/// "只换外皮": keeps the original attributes instance (editing, slider, etc.) and only
/// intercepts rendering. Draws the Cyneza card on the objects channel, adds a scrollable body,
/// and forwards interaction to the original attributes.
/// </summary>
public class CynezaPanelReplaceAttributes : GH_Attributes<IGH_DocumentObject>
{
    /// <summary>
    /// The wrapped attributes object. Every delegated call, and the reflection-based Render, goes
    /// through this instance.
    /// </summary>
    private readonly IGH_Attributes _original;

    /// <summary>
    /// Vertical offset of the body text in canvas units, kept between 0 and the current maxScroll
    /// by every path that changes or re-measures it.
    /// </summary>
    private float _scrollY;
    /// <summary>
    /// Height of the body text as last measured by TryGetScrollLayout or RenderCynezaCard. The
    /// wheel handler reads it without measuring again, so it stays 0 until the first paint or mouse
    /// layout.
    /// </summary>
    private float _contentHeight;
    /// <summary>
    /// Canvas whose MouseWheel event this instance is subscribed to, or null when it has none.
    /// </summary>
    private GH_Canvas _wheelCanvas;
    /// <summary>
    /// True between a left press on the scrollbar thumb and the matching left release.
    /// _scrollDragLastCanvasY holds the canvas Y of the previous drag step.
    /// </summary>
    private bool _scrollDragging;
    private float _scrollDragLastCanvasY;

    private const float ScrollBarWidth = 4f;
    private const float ScrollHitPad = 5f;
    private const float ScrollWheelStep = 8f;
    private const float CardPad = 8f;
    private const float BodyPadInner = 6f;
    private const float HandleW = 13f;
    private const float HandleGap = 6f;
    /// <summary>
    /// Height of the header band above the body. The header pill drawn inside it is HeaderH -
    /// CardPad = 12 units tall.
    /// </summary>
    private const float HeaderH = 20f;
    /// <summary>
    /// Added to the grip Y so wires meet the handles slightly lower. The handles drawn in
    /// RenderCynezaCard are centred without this offset.
    /// </summary>
    private const float GripWireCenterOffsetY = 1f;

    /// <summary>
    /// owner is the object whose Attributes is expected to be this instance. The wheel handler
    /// detaches itself once Owner.Attributes points elsewhere.
    /// </summary>
    public CynezaPanelReplaceAttributes(IGH_DocumentObject owner, IGH_Attributes original) : base(owner)
    {
        _original = original;
    }

    /// <summary>
    /// Keeps at most one wheel subscription. Passing the canvas already held does nothing, so
    /// calling this on every Render does not stack handlers. Passing null only detaches.
    /// </summary>
    private void EnsureWheelSubscription(GH_Canvas canvas)
    {
        if (canvas == _wheelCanvas)
            return;

        if (_wheelCanvas != null)
            _wheelCanvas.MouseWheel -= OnCanvasMouseWheel;

        _wheelCanvas = canvas;

        if (_wheelCanvas != null)
            _wheelCanvas.MouseWheel += OnCanvasMouseWheel;
    }

    /// <summary>
    /// The canvas raises MouseWheel for the whole control, so the handler filters to wheel events
    /// over this card and acts only when the body can scroll.
    /// </summary>
    private void OnCanvasMouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
    {
        if (sender is not GH_Canvas canvas)
            return;

        // Attributes that were replaced, or whose panel left the document, let go of the canvas.
        if (Owner.Attributes != this || Owner.OnPingDocument() == null)
        {
            EnsureWheelSubscription(null);
            return;
        }

        // Ctrl+wheel stays with the canvas (zoom).
        if (System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Control)
            return;

        // e.Location is in control pixels. Unprojecting it gives canvas coordinates that can be
        // compared with Bounds at any zoom.
        PointF canvasPoint = canvas.Viewport.UnprojectPoint(e.Location);
        if (!Bounds.Contains(canvasPoint))
            return;

        float bodyH = GetBodyHeight();
        // Uses the height stored by the last paint or layout instead of measuring again. If
        // nothing has been measured yet, maxScroll is 0 and the wheel is left to the canvas.
        float maxScroll = Math.Max(0f, _contentHeight - bodyH);
        if (maxScroll <= 0f)
            return;

        // Wheel up (positive Delta) scrolls toward the top. For example, with _scrollY = 5 the
        // step of -8 gives -3, which clamps to 0.
        float step = e.Delta > 0 ? -ScrollWheelStep : ScrollWheelStep;
        _scrollY = Math.Max(0f, Math.Min(maxScroll, _scrollY + step));
        canvas.Invalidate();
    }

    /// <summary>
    /// Matches the body height used by the layout and paint code. For example, a card 100 tall
    /// gives 100 - 20 - 12 = 68.
    /// </summary>
    private float GetBodyHeight()
    {
        return Bounds.Height - HeaderH - 2 * BodyPadInner;
    }

    /// <summary>
    /// Measures with a throwaway 1x1 bitmap Graphics, because no paint Graphics exists outside
    /// Render. It applies the same font and the same dash for empty content as the paint code, so
    /// the heights agree.
    /// </summary>
    private void MeasureBodyContent(out string content, out float contentH, float measureWidth)
    {
        content = GetPanelContent();
        if (string.IsNullOrEmpty(content)) content = "—";

        // MeasureString needs a positive wrap width, so widths below 1 are raised to 1.
        int width = Math.Max(1, (int)measureWidth);
        using var bmp = new Bitmap(1, 1);
        using var g = Graphics.FromImage(bmp);
        var size = g.MeasureString(content, CynezaDrawing.PanelBodyFont, width);
        contentH = size.Height;
    }

    /// <summary>
    /// Computes, in canvas coordinates, the scrollbar geometry that RenderCynezaCard draws. It
    /// returns false when the card is under 10 units on a side, the body has no area, or the text
    /// fits. As side effects it stores _contentHeight and clamps _scrollY.
    /// </summary>
    private bool TryGetScrollLayout(out float bodyTop, out float bodyH, out float maxScroll,
        out RectangleF trackHitRect, out RectangleF thumbRect)
    {
        bodyTop = bodyH = maxScroll = 0f;
        thumbRect = RectangleF.Empty;
        trackHitRect = RectangleF.Empty;

        float cardLeft = Pivot.X;
        float cardTop = Pivot.Y;
        float w = Bounds.Width;
        float h = Bounds.Height;
        if (w < 10 || h < 10)
            return false;

        // For a 200 x 100 card, the body is 200 - 16 - 12 = 172 wide and 68 tall, and starts 14
        // right of the pivot and 26 below it.
        float bodyX = cardLeft + CardPad + BodyPadInner;
        bodyTop = cardTop + HeaderH + BodyPadInner;
        float bodyW = w - 2 * CardPad - 2 * BodyPadInner;
        bodyH = h - HeaderH - 2 * BodyPadInner;
        if (bodyH <= 0 || bodyW <= 0)
            return false;

        MeasureBodyContent(out _, out float contentH, bodyW);
        // Overflowing text is drawn beside the bar, as in the paint code, so it is measured there.
        if (contentH > bodyH) MeasureBodyContent(out _, out contentH, bodyW - ScrollBarWidth - 2f);
        _contentHeight = contentH;
        maxScroll = Math.Max(0f, contentH - bodyH);
        if (maxScroll <= 0)
            return false;
        if (_scrollY > maxScroll) _scrollY = maxScroll;

        float barX = bodyX + bodyW - ScrollBarWidth;
        float thumbRatio = bodyH / contentH;
        // The thumb height is proportional to the visible fraction of the text, with a minimum of
        // 8. For example, bodyH 68 and contentH 136 give a ratio of 0.5 and thumbH 34. With
        // maxScroll 68 and _scrollY 34, thumbY = bodyTop + 34 * 0.5 = bodyTop + 17.
        float thumbH = Math.Max(8f, bodyH * thumbRatio);
        float thumbY = bodyTop + (bodyH - thumbH) * (_scrollY / maxScroll);
        thumbRect = new RectangleF(barX, thumbY, ScrollBarWidth, thumbH);
        // The hit area widens the 4-unit track by 5 on each side, to 14 units, so the thin bar is
        // easier to grab.
        trackHitRect = new RectangleF(barX - ScrollHitPad, bodyTop, ScrollBarWidth + 2 * ScrollHitPad, bodyH);
        return true;
    }

    /// <summary>Hit area including IN/OUT pads (card <see cref="Bounds"/> excludes handles).</summary>
    private RectangleF PickBoundsIncludingHandles()
    {
        // The pad of 19 is the handle width plus the gap. A card 200 wide becomes a pick area 238
        // wide, with the same top and height.
        const float pad = HandleW + HandleGap;
        return new RectangleF(
            Bounds.Left - pad,
            Bounds.Top,
            Bounds.Width + pad * 2f,
            Bounds.Height);
    }

    /// <summary>
    /// Adopts the wrapped object's position and size after it has laid out or handled input that
    /// may have moved it.
    /// </summary>
    private void SyncBoundsFromOriginal()
    {
        Pivot = _original.Pivot;
        Bounds = _original.Bounds;
    }

    /// <summary>
    /// Pushes this card's Pivot and Bounds into the wrapped object by reflection on its concrete
    /// type. Any exception is swallowed, in which case the wrapped object keeps its own values.
    /// </summary>
    private void SyncOriginalFromBounds()
    {
        try
        {
            var type = _original.GetType();
            type.GetProperty("Pivot")?.SetValue(_original, Pivot);
            type.GetProperty("Bounds")?.SetValue(_original, Bounds);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Render places the card at Pivot while hit tests use Bounds. If their corners differ by more
    /// than 0.01, Bounds is moved to Pivot with its size unchanged and pushed to the wrapped
    /// object.
    /// </summary>
    private void ReconcilePivotWithBounds()
    {
        if (Math.Abs(Bounds.X - Pivot.X) > 0.01f || Math.Abs(Bounds.Y - Pivot.Y) > 0.01f)
        {
            Bounds = new RectangleF(Pivot.X, Pivot.Y, Bounds.Width, Bounds.Height);
            SyncOriginalFromBounds();
        }
    }

    public override bool AllowMessageBalloon => _original.AllowMessageBalloon;

    public override bool HasInputGrip => _original.HasInputGrip;

    public override bool HasOutputGrip => _original.HasOutputGrip;

    /// <summary>
    /// Y is the middle of the area below the header plus 1. For Top 0 and Height 100 that is 20 +
    /// 40 + 1 = 61. X = Left - 19 is the outer edge of the drawn input handle.
    /// </summary>
    public override PointF InputGrip
    {
        get
        {
            float gripY = Bounds.Top + HeaderH + (Bounds.Height - HeaderH) * 0.5f + GripWireCenterOffsetY;
            return new PointF(Bounds.Left - HandleGap - HandleW, gripY);
        }
    }

    public override PointF OutputGrip
    {
        get
        {
            // Mirrors InputGrip. Right + 19 is the outer edge of the output handle, which is drawn
            // from Right + 6 to Right + 19.
            float gripY = Bounds.Top + HeaderH + (Bounds.Height - HeaderH) * 0.5f + GripWireCenterOffsetY;
            return new PointF(Bounds.Right + HandleGap + HandleW, gripY);
        }
    }

    /// <summary>
    /// The card and both handles always count as menu area. Outside them the wrapped object
    /// decides, and an exception from it means no.
    /// </summary>
    public override bool IsMenuRegion(PointF point)
    {
        if (PickBoundsIncludingHandles().Contains(point))
            return true;

        try
        {
            return _original.IsMenuRegion(point);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Image gallery / hit-testing may call this when the cursor is on the card or IN/OUT pads.
    /// </summary>
    public override bool IsPickRegion(PointF point)
    {
        // Hits on the card or handles are accepted before the wrapped object is asked. Exceptions
        // from the wrapped object count as a miss.
        if (PickBoundsIncludingHandles().Contains(point))
            return true;

        try
        {
            return _original.IsPickRegion(point);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Box/rubber-band selection: Grasshopper tests each object's <see cref="Bounds"/>; card rect is only the
    /// middle column, so <paramref name="box"/> often never intersects the component and RMB menu breaks.
    /// Include the same inflated rect as <see cref="IsPickRegion(PointF)"/>.
    /// </summary>
    public override bool IsPickRegion(RectangleF box, GH_PickBox method)
    {
        // An exception from the wrapped object is ignored, and the inflated-rect test below then
        // decides.
        try
        {
            if (_original.IsPickRegion(box, method))
                return true;
        }
        catch
        {
        }

        var hit = PickBoundsIncludingHandles();
        // Window selection needs the box to contain the whole inflated rect. Every other method
        // accepts any overlap.
        if (method == GH_PickBox.Window)
            return box.Left <= hit.Left && box.Top <= hit.Top && box.Right >= hit.Right && box.Bottom >= hit.Bottom;
        return hit.IntersectsWith(box);
    }

    public override bool IsTooltipRegion(PointF canvasPoint)
    {
        if (PickBoundsIncludingHandles().Contains(canvasPoint))
            return true;

        try
        {
            // The cast throws when the wrapped object is not tooltip-aware. The catch turns that
            // into false.
            return ((IGH_TooltipAwareObject)_original).IsTooltipRegion(canvasPoint);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The wrapped object performs the layout from this card's current position, and its resulting
    /// Pivot and Bounds become the card's. The card's size therefore follows the wrapped layout.
    /// </summary>
    protected override void Layout()
    {
        SyncOriginalFromBounds();
        _original.PerformLayout();
        SyncBoundsFromOriginal();
    }

    public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        SyncOriginalFromBounds();

        // Only a left press inside the widened scrollbar track is handled here. All other presses
        // fall through to the wrapped object.
        if (e.Button == System.Windows.Forms.MouseButtons.Left
            && TryGetScrollLayout(out float bodyTop, out float bodyH, out float maxScroll, out var trackHit, out var thumb)
            && trackHit.Contains(e.CanvasLocation))
        {
            // The thumb is inflated by 5 horizontally and 3 vertically. A press on it starts a
            // drag, and returning Capture routes the following moves and the release to this
            // object.
            if (RectangleF.Inflate(thumb, ScrollHitPad, 3f).Contains(e.CanvasLocation))
            {
                _scrollDragging = true;
                _scrollDragLastCanvasY = e.CanvasY;
            }
            else
            {
                // Click on the track jumps so the thumb centres on the cursor.
                float thumbH = thumb.Height;
                float travel = Math.Max(1f, bodyH - thumbH);
                float offset = e.CanvasLocation.Y - bodyTop - thumbH * 0.5f;
                _scrollY = Math.Max(0f, Math.Min(maxScroll, offset / travel * maxScroll));
                sender.Refresh();
                return GH_ObjectResponse.Handled;
            }

            sender.Refresh();
            return GH_ObjectResponse.Capture;
        }

        // The wrapped object may move the object while handling the press, so its position is
        // copied back afterwards.
        var response = _original.RespondToMouseDown(sender, e);
        SyncBoundsFromOriginal();
        return response;
    }

    public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        SyncOriginalFromBounds();

        // While dragging, each canvas unit of thumb movement scrolls maxScroll / travel units of
        // text. With travel 34 and maxScroll 68, moving 1 unit scrolls 2.
        if (_scrollDragging)
        {
            if (TryGetScrollLayout(out _, out float bodyH, out float maxScroll, out _, out var thumb))
            {
                float dy = e.CanvasY - _scrollDragLastCanvasY;
                _scrollDragLastCanvasY = e.CanvasY;
                float travel = Math.Max(1f, bodyH - thumb.Height);
                _scrollY = Math.Max(0f, Math.Min(maxScroll, _scrollY + dy * maxScroll / travel));
            }

            sender.Refresh();
            return GH_ObjectResponse.Ignore;
        }

        // Hovering over the track shows a vertical-resize cursor, and the move is not forwarded to
        // the wrapped object.
        if (TryGetScrollLayout(out _, out _, out _, out var trackHit, out _) && trackHit.Contains(e.CanvasLocation))
        {
            sender.Cursor = System.Windows.Forms.Cursors.SizeNS;
            return GH_ObjectResponse.Ignore;
        }

        var response = _original.RespondToMouseMove(sender, e);
        SyncBoundsFromOriginal();
        return response;
    }

    public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        SyncOriginalFromBounds();

        // Only a left release ends a thumb drag. Release gives up the capture taken on mouse down.
        // Other releases go to the wrapped object.
        if (_scrollDragging && e.Button == System.Windows.Forms.MouseButtons.Left)
        {
            _scrollDragging = false;
            SyncBoundsFromOriginal();
            return GH_ObjectResponse.Release;
        }

        var response = _original.RespondToMouseUp(sender, e);
        SyncBoundsFromOriginal();
        return response;
    }

    public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        // A double-click on the scrollbar is swallowed so that it does not open the editor.
        if (e.Button == System.Windows.Forms.MouseButtons.Left
            && TryGetScrollLayout(out _, out _, out _, out var trackHit, out _)
            && trackHit.Contains(e.CanvasLocation))
        {
            return GH_ObjectResponse.Handled;
        }

        // Double-click on this card's rect → multiline editor.
        if (e.Button == System.Windows.Forms.MouseButtons.Left && Bounds.Contains(e.CanvasLocation))
        {
            ShowCynezaPanelEditor(sender);
            return GH_ObjectResponse.Handled;
        }

        SyncOriginalFromBounds();
        var response = _original.RespondToMouseDoubleClick(sender, e);
        SyncBoundsFromOriginal();
        return response;
    }

    public override GH_ObjectResponse RespondToKeyDown(GH_Canvas sender, System.Windows.Forms.KeyEventArgs e)
    {
        // Key events are delegated without syncing Pivot or Bounds.
        return _original.RespondToKeyDown(sender, e);
    }

    public override GH_ObjectResponse RespondToKeyUp(GH_Canvas sender, System.Windows.Forms.KeyEventArgs e)
    {
        return _original.RespondToKeyUp(sender, e);
    }

    public override void SetupTooltip(PointF canvasPoint, GH_TooltipDisplayEventArgs e)
    {
        _original.SetupTooltip(canvasPoint, e);
    }

    /// <summary>
    /// Invokes the original attributes' protected <c>Render</c> through reflection; failures are ignored.
    /// </summary>
    private static void RenderOriginal(IGH_Attributes original, GH_Canvas canvas, Graphics g, GH_CanvasChannel channel)
    {
        try
        {
            // If the wrapped type declares several matching Render overloads, GetMethod throws and
            // nothing is drawn for that channel. The argument array follows the (canvas, g,
            // channel) order.
            const BindingFlags instanceFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;

            var render = original.GetType().GetMethod("Render", instanceFlags);
            render?.Invoke(original, new object[] { canvas, g, channel });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Per channel: Objects is replaced entirely by the card; Wires draws only the incoming wires
    /// of a parameter; Overlay draws the wrapped overlay plus a selection outline; every other
    /// channel is delegated.
    /// </summary>
    protected override void Render(GH_Canvas canvas, Graphics g, GH_CanvasChannel channel)
    {
        // Runs on every channel so the card position is corrected before any drawing, and so the
        // wheel handler follows whichever canvas is currently painting.
        ReconcilePivotWithBounds();
        EnsureWheelSubscription(canvas);

        if (channel == GH_CanvasChannel.Objects)
        {
            RenderCynezaCard(g);
            return;
        }

        if (channel == GH_CanvasChannel.Wires)
        {
            // The base-class helper draws the wires from the sources. An object with no sources
            // draws nothing on this channel.
            if (Owner is IGH_Param param && param.Sources.Count > 0)
                RenderIncomingWires(canvas.Painter, param.Sources, param.WireDisplay);
            return;
        }

        if (channel == GH_CanvasChannel.Overlay)
        {
            RenderOriginal(_original, canvas, g, channel);

            // Thin outline when selected.
            if (Selected)
            {
                // The outline sits 3 units outside the card on every side, with a corner radius of
                // 10.
                var r = RectangleF.Inflate(Bounds, 3f, 3f);
                using var selPath = CynezaDrawing.CreateRoundedPath(r.X, r.Y, r.Width, r.Height, 10f);
                using var selPen = new Pen(CynezaDrawing.BrandPrimary, 2f);
                g.DrawPath(selPen, selPath);
            }

            return;
        }

        RenderOriginal(_original, canvas, g, channel);
    }

    /// <summary>
    /// Draws the card: rounded border with gradient wash, header pill and title, scrollable body text
    /// and the side handles.
    /// </summary>
    private void RenderCynezaCard(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

        float w = Bounds.Width;
        float h = Bounds.Height;
        if (w < 10 || h < 10)
            return;

        const float borderRadius = CynezaDrawing.CardRadius;

        // Pivot matches Grasshopper hit/layout; use it for fills (avoids a rare offset vs Bounds.X/Y).
        float cardLeft = Pivot.X;
        float cardTop = Pivot.Y;

        // The card fill and the border use the same half-transparent grey.
        var cardBackRaw = Color.FromArgb(128, 50, 50, 50);
        var cardBorderRaw = Color.FromArgb(128, 50, 50, 50);

        using (var shadowPath = CynezaDrawing.CreateRoundedPath(cardLeft + CynezaDrawing.ShadowOffset, cardTop + CynezaDrawing.ShadowOffset, w, h, borderRadius))
        using (var shadowBrush = new SolidBrush(Color.FromArgb(25, 0, 0, 0)))
            g.FillPath(shadowBrush, shadowPath);

        using (var path = CynezaDrawing.CreateRoundedPath(cardLeft, cardTop, w, h, borderRadius))
        {
            using (var bgBrush = new SolidBrush(cardBackRaw))
                g.FillPath(bgBrush, path);

            using (var washBrush = new LinearGradientBrush(
                new PointF(cardLeft, cardTop), new PointF(cardLeft + w, cardTop + h),
                Color.FromArgb(16, 255, 255, 255), Color.FromArgb(8, 255, 255, 255)))
                g.FillPath(washBrush, path);

            using (var borderPen = new Pen(cardBorderRaw, 1f))
                g.DrawPath(borderPen, path);
        }

        float headerLeft = cardLeft + CardPad;
        float headerTop = cardTop + CardPad;
        float headerW = 22f;
        // The pill is 22 x 12 with a corner radius of 6, so its ends are fully round.
        float headerH = HeaderH - CardPad;

        using (var headerPath = CynezaDrawing.CreateRoundedPath(headerLeft, headerTop, headerW, headerH, headerH * 0.5f))
        using (var headerBrush = new SolidBrush(CynezaDrawing.HandleBg))
            g.FillPath(headerBrush, headerPath);

        // 与 web [V] 一致：容器图名（如 Number Slider），非 [V] 右侧的 [Y] 输出参数名（如 Val）。
        string headerText = (Owner.NickName ?? "Panel").ToUpperInvariant();
        // The title is cut to 20 characters. The ellipsis trimming below shortens it further if it
        // is still too wide for its rectangle.
        if (headerText.Length > 20)
            headerText = headerText.Substring(0, 20);

        // The title starts 5 units right of the pill and is 16 + 27 units narrower than the card.
        var headerTextRect = new RectangleF(headerLeft + headerW + 5f, cardTop + CardPad, w - 16f - headerW - 5f, headerH);
        using (var format = new StringFormat
        {
            Alignment = StringAlignment.Near,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter
        })
        {
            g.DrawString(headerText, CynezaDrawing.TitleFont, CynezaDrawing.TitleBrush, headerTextRect, format);
        }

        string content = GetPanelContent();
        // Same dash substitution as MeasureBodyContent, so the measured and drawn text are
        // identical.
        if (string.IsNullOrEmpty(content)) content = "—";

        float bodyX = cardLeft + CardPad + BodyPadInner;
        float bodyY = cardTop + HeaderH + BodyPadInner;
        float bodyW = w - 2 * CardPad - 2 * BodyPadInner;
        float bodyH = h - HeaderH - 2 * BodyPadInner;
        if (bodyH > 0 && bodyW > 0)
        {
            // The cast truncates the wrap width, as in MeasureBodyContent.
            var contentSize = g.MeasureString(content, CynezaDrawing.PanelBodyFont, (int)bodyW);
            _contentHeight = contentSize.Height;
            float maxScroll = Math.Max(0f, _contentHeight - bodyH);

            bool showScrollBar = maxScroll > 0;
            // When the bar is shown the text narrows by the bar width plus 2, so the height used
            // for scrolling is measured again at that width, where long lines can wrap once more.
            float textWidth = showScrollBar ? bodyW - ScrollBarWidth - 2f : bodyW;
            if (showScrollBar)
            {
                _contentHeight = g.MeasureString(content, CynezaDrawing.PanelBodyFont, (int)textWidth).Height;
                maxScroll = Math.Max(0f, _contentHeight - bodyH);
            }
            // Clamped to the range of the text as drawn, so the last lines stay reachable.
            if (_scrollY > maxScroll) _scrollY = maxScroll;
            var clipRect = new RectangleF(bodyX, bodyY, bodyW, bodyH);
            // The previous clip is restored after the body, so the handles drawn outside the body
            // are not clipped away.
            var oldClip = g.Clip;
            g.SetClip(clipRect);
            // The text is shifted up by _scrollY under the clip. The extra 4 units of height keep
            // the layout rectangle from cutting off the last line.
            var textRect = new RectangleF(bodyX, bodyY - _scrollY, textWidth, _contentHeight + 4f);
            using (var format = new StringFormat
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Near,
                Trimming = StringTrimming.None
            })
            {
                g.DrawString(content, CynezaDrawing.PanelBodyFont, CynezaDrawing.PanelBodyBrush, textRect, format);
            }

            if (showScrollBar)
            {
                float barX = bodyX + bodyW - ScrollBarWidth;
                float trackH = bodyH;
                float thumbRatio = bodyH / _contentHeight;
                float thumbH = Math.Max(8f, trackH * thumbRatio);
                // Same thumb formula as TryGetScrollLayout. For example, _scrollY 34 of 68 with
                // trackH 68 and thumbH 34 puts the thumb 17 below the body top.
                float thumbY = bodyY + (trackH - thumbH) * (_scrollY / maxScroll);
                using (var scrollTrackBrush = new SolidBrush(Color.FromArgb(30, 255, 255, 255)))
                    g.FillRectangle(scrollTrackBrush, barX, bodyY, ScrollBarWidth, trackH);
                using (var thumbPath = CynezaDrawing.CreateRoundedPath(barX, thumbY, ScrollBarWidth, thumbH, 2f))
                using (var thumbBrush = new SolidBrush(Color.FromArgb(80, 200, 200, 210)))
                    g.FillPath(thumbBrush, thumbPath);
            }
            g.Clip = oldClip;
        }

        // Both handles are 8 tall and centred on this Y, which is 1 unit above the wire grips.
        float gripCenterY = cardTop + HeaderH + (h - HeaderH) * 0.5f;

        // Input handle — HandleBg token plus gradient wash.
        float x = cardLeft - 6 - HandleW;
        using (var path = CynezaDrawing.CreateRoundedPath(x, gripCenterY - 4, HandleW, 8, 4f))
        {
            using (var bg = new SolidBrush(CynezaDrawing.HandleBg))
                g.FillPath(bg, path);
            using (var lg = new LinearGradientBrush(
                new PointF(x, gripCenterY - 4), new PointF(x + HandleW, gripCenterY + 4),
                Color.FromArgb(25, 255, 255, 255), Color.FromArgb(13, 255, 255, 255)))
                g.FillPath(lg, path);
        }

        // Output handle
        float outX = cardLeft + w + 6;
        using (var path = CynezaDrawing.CreateRoundedPath(outX, gripCenterY - 4, HandleW, 8, 4f))
        {
            using (var bg = new SolidBrush(CynezaDrawing.HandleBg))
                g.FillPath(bg, path);
            using (var lg = new LinearGradientBrush(
                new PointF(outX, gripCenterY - 4), new PointF(outX + HandleW, gripCenterY + 4),
                Color.FromArgb(25, 255, 255, 255), Color.FromArgb(13, 255, 255, 255)))
                g.FillPath(lg, path);
        }
    }

    /// <summary>Collect input/slider value into a single string.</summary>
    private string GetPanelContent()
    {
        var param = Owner as IGH_Param;
        if (param == null) return "";

        try
        {
            var data = param.VolatileData;
            if (data != null && !data.IsEmpty)
            {
                var sb = new System.Text.StringBuilder();
                int count = 0;
                foreach (var item in data.AllData(true))
                {
                    if (item == null) continue;
                    if (count >= 20) { sb.Append("\n…"); break; }
                    if (count > 0) sb.Append("\n");
                    sb.Append(item.ToString());
                    count++;
                }
                if (sb.Length > 0) return sb.ToString();
            }

            return GetUserText(param);
        }
        catch { }

        return "";
    }

    /// <summary>
    /// Reads the public <c>UserText</c> property through reflection; returns an empty string when it is missing.
    /// </summary>
    private static string GetUserText(IGH_Param param)
    {
        try
        {
            var prop = param.GetType().GetProperty("UserText",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (prop?.GetValue(param) is string s)
                return s;
        }
        catch { }

        return "";
    }

    /// <summary>
    /// Writes null as an empty string. A missing property or a failing setter is silently ignored.
    /// </summary>
    private static void SetUserText(IGH_Param param, string value)
    {
        try
        {
            param.GetType().GetProperty("UserText",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                ?.SetValue(param, value ?? "");
        }
        catch { }
    }

    /// <summary>
    /// The editor starts from the displayed content, which is the volatile data when present.
    /// Whatever is confirmed is written to UserText. Owners that are not parameters, or a null
    /// canvas, do nothing.
    /// </summary>
    private void ShowCynezaPanelEditor(GH_Canvas canvas)
    {
        if (Owner is not IGH_Param param || canvas == null)
            return;

        var content = GetPanelContent();
        // A content string that is exactly the dash used elsewhere as the empty-body placeholder
        // opens as empty text.
        if (content == "—")
            content = "";

        Rectangle? screenRect = null;
        try
        {
            GH_Viewport vp = canvas.Viewport;
            if (vp != null)
            {
                // Bounds is projected to control pixels and converted to screen coordinates, with
                // a minimum size of 120 x 80. If the viewport is missing or the conversion throws,
                // null is passed instead.
                RectangleF projected = vp.ProjectRectangle(Bounds);
                Point tl = canvas.PointToScreen(new Point((int)projected.X, (int)projected.Y));
                Size size = new Size(
                    Math.Max(120, (int)projected.Width),
                    Math.Max(80, (int)projected.Height));
                screenRect = new Rectangle(tl, size);
            }
        }
        catch { }

        using var form = new CynezaPanelEditorForm(content, screenRect);
        // The dialog is modal, and only an OK result changes UserText.
        if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            return;

        SetUserText(param, form.EditorText);

        // Editor commit does not reliably ask the doc to re-solve downstream; expire now.
        param.ExpireSolution(true);

        // Force a repaint so the card reflects the new text immediately.
        canvas.Invalidate();
    }

}
