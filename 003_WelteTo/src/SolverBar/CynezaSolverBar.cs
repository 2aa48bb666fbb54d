/*
 * Floats a prompt bar near the bottom of the Grasshopper document editor, drawn as a rounded card
 * with a shadow, a multiline text box, a triangle send button and a bottom row of labels.
 * EnsureAttachedToDocumentEditor creates the bar, parents it and keeps RepositionBar in step with
 * the container's size. The constructor and Resize call DoLayout, which computes the card
 * rectangle and the hit rectangles that OnPaint and the mouse handlers read. Clicking the triangle
 * or pressing Enter runs Submit, which stores the text and file list in CynezaSolverBarState,
 * resets the input, starts a three-second pulsing state and expires the active document's
 * solution.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using WelteTo.Canvas;
using Timer = System.Windows.Forms.Timer;

namespace WelteTo.SolverBar;

/// <summary>
/// Prompt bar floated over the canvas editor; holds the request text and attached files until
/// Submit hands them to CynezaSolverBarState and expires the active document.
/// </summary>
public class CynezaSolverBar : UserControl
{
    public static bool IsAttached => _barAttached;
    /// <summary>
    /// Set only after a successful attach, so later calls return early; a failed attempt leaves it
    /// false and the next call tries again.
    /// </summary>
    private static bool _barAttached;

    public static void EnsureAttachedToDocumentEditor()
    {
        if (_barAttached) return;
        var editor = Instances.DocumentEditor;
        if (editor == null || editor.IsDisposed) return;
        try
        {
            var bar = new CynezaSolverBar();
            Control? containerControl = null;
            // Parents the bar to the editor's first child control when there is one, otherwise to
            // the editor itself.
            if (editor.Controls.Count > 0 && editor.Controls[0] is { } firstChild)
                containerControl = firstChild;
            containerControl ??= editor;
            containerControl.Controls.Add(bar);
            bar.Dock = DockStyle.None;
            bar.BringToFront();
            bar.Visible = false;
            RepositionBar(bar);
            // Both size events recompute the bounds, so the bar stays centred and bottom-anchored
            // as the container changes size.
            containerControl.Resize += (_, _) => RepositionBar(bar);
            containerControl.SizeChanged += (_, _) => RepositionBar(bar);
            _barAttached = true;
        }
        catch { /* ignore */ }
    }

    private static void RepositionBar(CynezaSolverBar bar)
    {
        var parent = bar.Parent;
        if (parent == null || parent.IsDisposed) return;

        int cw = parent.ClientSize.Width;
        int ch = parent.ClientSize.Height;

        int shadowOffset = 5;
        int bottomGap = 24;

        // Width is 84.7% of the container, capped at 2117 and floored at 353: a 1000 px container
        // gives 847, plus 5 shadow pixels makes 852 wide at x = (1000 - 852) / 2 = 74.
        int requestedW = (int)Math.Min(cw * 0.847f, 2117f);
        if (requestedW < 353) requestedW = 353;
        int requestedH = ContainerMinH;

        int totalW = requestedW + shadowOffset;   // extra space for shadow right
        int totalH = requestedH + shadowOffset;   // extra space for shadow bottom
        int barX = (cw - totalW) / 2;
        // Sits 24 px above the bottom edge: a 600 px tall container gives y = 600 - 161 - 24 =
        // 415; clamped to 0 when the container is too short.
        int barY = ch - totalH - bottomGap;
        if (barY < 0) barY = 0;

        bar.SetBounds(barX, barY, totalW, totalH);
    }

    // ─── Colors ─────────────────────────────────────────────────────────
    private static readonly Color ContainerBg = CynezaDrawing.CardBg;
    private static readonly Color ContainerBdr = CynezaDrawing.CardBorder.Color;
    private static readonly Color PlaceholderC = Color.FromArgb(0xFF, 0x9C, 0xA3, 0xAF);
    private static readonly Color TextC = Color.FromArgb(0xFF, 0xBE, 0xBE, 0xBE);
    private static readonly Color MutedC = Color.FromArgb(0xFF, 0x9C, 0xA3, 0xAF);
    private static readonly Color ActiveModeC = Color.FromArgb(0xFF, 0xC8, 0xC8, 0xCD);
    private static readonly Color TriNormalC = Color.FromArgb(0xFF, 0xBE, 0xBE, 0xBE);
    private static readonly Color TriHoverC = CynezaDrawing.BrandPrimary;

    // ─── Dimensions ─────────────────────────────────────────────────────
    private const int ContainerMinH = 156;
    private const int ContainerPad = 10;
    private const int BottomRowH = 57;
    private const int TriColW = 120;
    private const int TriIconSize = 80;
    private const string Placeholder = "Input prompt...";

    private readonly TextBox _textBox;
    /// <summary>
    /// Blocks Submit and switches the triangle to its pulsing look until the run timer clears it.
    /// </summary>
    private bool _running;
    private Timer? _runTimer;
    private Timer? _breatheTimer;
    private bool _triHover;
    private bool _ctxHover;
    private float _breathePhase;
    /// <summary>
    /// Hit rectangles in control coordinates, recomputed by DoLayout and shared by painting and the
    /// mouse handlers.
    /// </summary>
    private RectangleF _triHit;
    private RectangleF _ctxHit;
    /// <summary>
    /// Card area: the control's bounds minus the 5 px strip on the right and bottom kept for the
    /// shadow.
    /// </summary>
    private RectangleF _cRect;
    private readonly List<string> _attachedPaths = new();
    /// <summary>
    /// Tracks whether the box shows the placeholder, so Submit and the focus handlers don't mistake
    /// it for typed text.
    /// </summary>
    private bool _isPlaceholder = true;

    public CynezaSolverBar()
    {
        BackColor = ContainerBg;
        DoubleBuffered = true;
        SetStyle(
            ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw
            | ControlStyles.UserPaint
            | ControlStyles.SupportsTransparentBackColor,
            true);

        // ── TextBox ────────────────────────────────────────────────────
        _textBox = new TextBox
        {
            Multiline = true,
            WordWrap = true,
            ScrollBars = ScrollBars.None,
            Font = new Font("Segoe UI", 9.5f),
            BorderStyle = BorderStyle.None,
            BackColor = ContainerBg,
            ForeColor = PlaceholderC,
            AcceptsReturn = true,
            AcceptsTab = false,
            Text = Placeholder,
        };
        _textBox.GotFocus += (_, _) =>
        {
            // Clears the placeholder on focus so typing starts in an empty box with the normal
            // text colour.
            if (_isPlaceholder) { _textBox!.Clear(); _textBox.ForeColor = TextC; _isPlaceholder = false; }
        };
        _textBox.LostFocus += (_, _) =>
        {
            // Restores the placeholder only when the box is left empty or whitespace-only.
            if (string.IsNullOrWhiteSpace(_textBox?.Text)) { _textBox!.Text = Placeholder; _textBox.ForeColor = PlaceholderC; _isPlaceholder = true; }
        };
        _textBox.KeyDown += (_, e) =>
        {
            // SuppressKeyPress keeps the newline out of the box; Shift+Enter still inserts a line
            // break because AcceptsReturn is set.
            if (e.KeyCode == Keys.Enter && !e.Shift) { e.SuppressKeyPress = true; Submit(); }
        };
        Controls.Add(_textBox);

        Resize += (_, _) => DoLayout();
        MouseMove += OnMMove;
        MouseLeave += (_, _) => { _triHover = false; _ctxHover = false; Cursor = Cursors.Default; Invalidate(); };
        MouseClick += OnMClick;
        DoLayout();
    }

    // ────────────────────────────────────────────────────────────────────
    //  Layout
    // ────────────────────────────────────────────────────────────────────

    private void DoLayout()
    {
        int shadowOffset = 5;
        float cw = Width - shadowOffset;
        float ch = Height - shadowOffset;
        if (cw < 1) cw = 1;
        if (ch < 1) ch = 1;
        _cRect = new RectangleF(0, 0, cw, ch);

        float pad = 14f;
        float top = 12f;
        // Text box takes the card height minus padding and the bottom row, at least 48: a 156 px
        // card gives 156 - 20 - 57 = 79.
        float textH = ch - ContainerPad * 2 - BottomRowH;
        if (textH < 48) textH = 48;
        // Width leaves room for the triangle column: an 847 px card gives 847 - 20 - 120 - 4 =
        // 703, floored at 60.
        float textW = cw - ContainerPad * 2 - TriColW - 4f;
        if (textW < 60) textW = 60;

        _textBox.SetBounds((int)pad, (int)top, (int)textW, (int)textH);

        // The triangle's 80 px square starts 110 px left of the card's right edge and is centred
        // on the text box vertically: 12 + (79 - 80) / 2 = 11.5.
        float triX = cw - ContainerPad - TriColW + 20;
        float triY = top + (textH - TriIconSize) * 0.5f;
        _triHit = new RectangleF(triX, triY, TriIconSize, TriIconSize);
        // Context hit area spans 180 px of the bottom row, wider than the 140 px label drawn
        // there.
        _ctxHit = new RectangleF(pad, ch - BottomRowH, 180, BottomRowH);
    }

    // ────────────────────────────────────────────────────────────────────
    //  Paint: shadow + rounded container + border
    // ────────────────────────────────────────────────────────────────────

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        float r = 16f;
        float shadowOffset = 5f;

        // Shadow
        using (var shadowPath = CynezaDrawing.CreateRoundedPath(
            _cRect.X + shadowOffset, _cRect.Y + shadowOffset,
            _cRect.Width, _cRect.Height, r))
        using (var shadowBrush = new SolidBrush(CynezaDrawing.ShadowColor))
            g.FillPath(shadowBrush, shadowPath);

        // Container
        using var path = CynezaDrawing.CreateRoundedPath(_cRect.X, _cRect.Y, _cRect.Width, _cRect.Height, r);
        using (var bg = new SolidBrush(ContainerBg)) g.FillPath(bg, path);
        using (var pen = new Pen(ContainerBdr, 1f)) g.DrawPath(pen, path);

        // Rebuilt on every paint from the rounded outline, so pixels and mouse input outside the
        // card's corners go to whatever lies underneath.
        using var regionPath = (GraphicsPath)path.Clone();
        Region = new Region(regionPath);

        PaintTriangle(g);
        PaintBottomRow(g);
    }

    // ────────────────────────────────────────────────────────────────────
    //  Triangle — rounded outline; pulses while running, highlights on hover
    // ────────────────────────────────────────────────────────────────────

    private void PaintTriangle(Graphics g)
    {
        float cx = _triHit.X + _triHit.Width * 0.5f;
        float cy = _triHit.Y + _triHit.Height * 0.5f;
        float size = TriIconSize;

        if (_running)
        {
            // Scale oscillates between 0.85 and 1.0 of the 80 px icon as SetRunning's timer
            // advances _breathePhase.
            float mul = (float)(0.85 + 0.15 * Math.Sin(_breathePhase));
            DrawTri(g, cx, cy, size * mul, TriHoverC, 1.2f);
        }
        else
        {
            Color col = _triHover ? TriHoverC : TriNormalC;
            DrawTri(g, cx, cy, size, col, 1f);
        }
    }

    /// <summary>
    /// Draws a triangle (24x24 coordinate space) with a thin stroke
    /// and rounded corners (r=2). Pure monochrome, no fill.
    /// </summary>
    private static void DrawTri(Graphics g, float cx, float cy, float size, Color col, float pw)
    {
        // Coordinates are in a 24-unit box centred at 12; at 80 px, sf is about 3.33.
        float sf = size / 24f;
        float boxBaseY = 7.3813334f;
        float boxApexY = 21.237333f;

        float ax = cx + -8.0f * sf;
        // Base corners sit at x = ±8 units and about 4.62 units above centre (about 15.4 px at 80
        // px), the apex about 9.24 units below (about 30.8 px), so with y growing downward the
        // triangle points down.
        float ay = cy + (boxBaseY - 12) * sf;
        float bx = cx + 8.0f * sf;
        float by = cy + (boxBaseY - 12) * sf;
        float apexX = cx + 0.0f * sf;
        float apexY = cy + (boxApexY - 12) * sf;

        float cornerR = 2f * sf;
        float strokeW = 1f * sf;
        // Stroke scales with size, about 3.33 px at 80 px, but never drops below 1.2 px.
        if (strokeW < 1.2f) strokeW = 1.2f;

        using var path = BuildLucideTriPath(
            new PointF(ax, ay), new PointF(bx, by), new PointF(apexX, apexY), cornerR);

        using var pen = new Pen(col, strokeW) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawPath(pen, path);
    }

    /// <summary>Builds a triangle path with rounded corners via Bezier curves.</summary>
    private static GraphicsPath BuildLucideTriPath(PointF a, PointF b, PointF c, float r)
    {
        var path = new GraphicsPath();
        var pts = new[] { a, b, c };

        // For each corner, determine where the round should end/start on adjacent edges.
        var entry = new PointF[3];
        var exit = new PointF[3];
        for (int i = 0; i < 3; i++)
        {
            // Indices wrap with modulo 3, so vertex 0's previous is vertex 2 and vertex 2's next
            // is vertex 0.
            PointF prev = pts[(i + 2) % 3];
            PointF curr = pts[i];
            PointF next = pts[(i + 1) % 3];
            entry[i] = Along(curr, prev, r); // move r distance toward prev
            exit[i] = Along(curr, next, r);  // move r distance toward next
        }

        path.StartFigure();
        // Round each corner from its entry to its exit, then a straight line to the next corner's entry.
        RoundCorner(path, entry[0], pts[0], exit[0]);
        path.AddLine(exit[0], entry[1]);
        RoundCorner(path, entry[1], pts[1], exit[1]);
        path.AddLine(exit[1], entry[2]);
        RoundCorner(path, entry[2], pts[2], exit[2]);
        path.AddLine(exit[2], entry[0]);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Cubic control points two thirds of the way from each end toward the vertex reproduce exactly
    /// the quadratic curve whose control point is the vertex, so the arc stays tangent to both
    /// edges.
    /// </summary>
    private static void RoundCorner(GraphicsPath path, PointF enter, PointF vertex, PointF exit)
    {
        // Quadratic Bezier control = vertex slightly "pushed" toward the path
        var p1 = new PointF(enter.X + 0.6666667f * (vertex.X - enter.X), enter.Y + 0.6666667f * (vertex.Y - enter.Y));
        var p2 = new PointF(exit.X + 0.6666667f * (vertex.X - exit.X), exit.Y + 0.6666667f * (vertex.Y - exit.Y));
        path.AddBezier(enter, p1, p2, exit);
    }

    private static PointF Along(PointF from, PointF toward, float dist)
    {
        float dx = toward.X - from.X, dy = toward.Y - from.Y;
        float len = (float)Math.Sqrt(dx * dx + dy * dy);
        // Coincident points give no direction, so the start point is returned instead of dividing
        // by zero.
        if (len < 1e-6f) return from;
        return new PointF(from.X + dx * (dist / len), from.Y + dy * (dist / len));
    }

    // ────────────────────────────────────────────────────────────────────
    //  Bottom row — + CONTEXT (left), ... AGENTIC CHAT PROMPT (right)
    // ────────────────────────────────────────────────────────────────────

    private void PaintBottomRow(Graphics g)
    {
        float top = _cRect.Bottom - BottomRowH;
        float lx = _cRect.X + ContainerPad + 4f;
        float right = _cRect.Right - ContainerPad - 4f;

        using var font = new Font("Segoe UI", 10f);

        // + CONTEXT left
        Color ctxCol = _ctxHover ? ActiveModeC : MutedC;
        // Label reflects the attached count: none shows the add prompt, one shows "1 file", three
        // show "3 files".
        string ctxText = _attachedPaths.Count == 0 ? "+ CONTEXT"
            : _attachedPaths.Count == 1 ? "1 file"
            : $"{_attachedPaths.Count} files";
        using (var sb = new SolidBrush(ctxCol))
        using (var sf = new StringFormat(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center })
            g.DrawString(ctxText, font, sb, new RectangleF(lx, top, 140, BottomRowH), sf);

        // Right group
        const int EllW = 24;
        const int AgW = 68;
        const int ChW = 48;
        const int PrW = 72;
        const int gap = 6;
        // Labels are laid out right to left from the card's inner right edge, each shifted left by
        // its width plus a 6 px gap.
        float x = right;

        using var sfr = new StringFormat(StringFormatFlags.NoWrap) { LineAlignment = StringAlignment.Center };

        x -= EllW;
        using (var brush = new SolidBrush(MutedC)) { sfr.Alignment = StringAlignment.Far; g.DrawString("...", font, brush, new RectangleF(x, top, EllW, BottomRowH), sfr); }

        x -= gap + AgW;
        using (var brush = new SolidBrush(MutedC)) { sfr.Alignment = StringAlignment.Far; g.DrawString("AGENTIC", font, brush, new RectangleF(x, top, AgW, BottomRowH), sfr); }

        x -= gap + ChW;
        using (var brush = new SolidBrush(MutedC)) { sfr.Alignment = StringAlignment.Far; g.DrawString("CHAT", font, brush, new RectangleF(x, top, ChW, BottomRowH), sfr); }

        x -= gap + PrW;
        // PROMPT is the only label drawn in the brighter colour; none of these labels has a hit
        // area.
        using (var brush = new SolidBrush(ActiveModeC)) { sfr.Alignment = StringAlignment.Far; g.DrawString("PROMPT", font, brush, new RectangleF(x, top, PrW, BottomRowH), sfr); }
    }

    // ────────────────────────────────────────────────────────────────────
    //  Interaction
    // ────────────────────────────────────────────────────────────────────

    private void OnMMove(object? sender, MouseEventArgs e)
    {
        bool wasTriHover = _triHover, wasCtxHover = _ctxHover;
        _triHover = _triHit.Contains(e.Location);
        _ctxHover = _ctxHit.Contains(e.Location);
        Cursor = _triHover || _ctxHover ? Cursors.Hand : Cursors.Default;
        // Repaints only when either hover state flips, not on every mouse move.
        if (_triHover != wasTriHover || _ctxHover != wasCtxHover) Invalidate();
    }

    private void OnMClick(object? sender, MouseEventArgs e)
    {
        // The triangle is tested first and returns, so a point inside both areas only submits.
        if (_triHit.Contains(e.Location)) { Submit(); return; }
        if (_ctxHit.Contains(e.Location)) AttachFiles();
    }

    private void AttachFiles()
    {
        using var dialog = new OpenFileDialog { Multiselect = true, Title = "Attach files for Cyneza" };
        // Cancelling keeps the current list; a confirmed selection replaces it rather than adding
        // to it.
        if (dialog.ShowDialog() != DialogResult.OK) return;
        _attachedPaths.Clear();
        _attachedPaths.AddRange(dialog.FileNames);
        Invalidate();
    }

    private void Submit()
    {
        if (_running) return;
        // Placeholder state yields an empty string; typed text is trimmed, and text equal to the
        // placeholder wording is also rejected.
        string text = !_isPlaceholder ? _textBox?.Text?.Trim() ?? "" : "";
        if (string.IsNullOrEmpty(text) || text == Placeholder) return;

        CynezaSolverBarState.SetPendingRequest(text);
        // Passes a copy, so clearing _attachedPaths below does not empty what the state holds.
        CynezaSolverBarState.SetPendingFilePaths(new List<string>(_attachedPaths));

        if (_textBox != null) { _textBox.Text = Placeholder; _textBox.ForeColor = PlaceholderC; }
        _isPlaceholder = true;
        _attachedPaths.Clear();
        // Running starts before the document is touched, so another Enter or click within the next
        // three seconds returns at the guard.
        SetRunning(true);

        var doc = Instances.ActiveCanvas?.Document;
        if (doc != null)
        {
            // Expiring the active document's solution makes Grasshopper recompute it; with no
            // active canvas the request is stored but nothing is expired.
            doc.ExpireSolution();
            (Instances.DocumentEditor)?.Refresh();
        }
    }

    private void SetRunning(bool on)
    {
        _running = on;
        if (on)
        {
            _breathePhase = 0f;
            _breatheTimer?.Stop();
            // Phase advances 0.12 radians every 40 ms, so one full pulse takes about 2π / 0.12 ≈
            // 52 ticks, roughly 2.1 s.
            _breatheTimer = new Timer { Interval = 40 };
            _breatheTimer.Tick += (_, _) => { _breathePhase += 0.12f; Invalidate(); };
            _breatheTimer.Start();

            // Any earlier timer is stopped before replacement, so only the newest one can end the
            // running state.
            _runTimer?.Stop();
            _runTimer = new Timer { Interval = 3000 };
            // The running state ends after a fixed 3000 ms; nothing else in this class ends it
            // sooner.
            _runTimer.Tick += (_, _) => { _runTimer?.Stop(); _runTimer = null; SetRunning(false); };
            _runTimer.Start();
        }
        else { _breatheTimer?.Stop(); _breatheTimer = null; }
        Invalidate();
    }
}
