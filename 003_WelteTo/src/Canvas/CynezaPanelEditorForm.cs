/*
 * Shows a borderless, rounded dark dialog for editing one block of multiline text, with a
 * draggable header that carries a close box and a bottom bar that holds an OK button. Callers read
 * EditorText after the form closes: OK sets DialogResult.OK, while Escape or the close box sets
 * Cancel. The rounded window shape is rebuilt from the current size on Load and on every Resize.
 * The Paint handler outlines the same rounded path, so the border and the clip agree.
 */
namespace WelteTo.Canvas;

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal sealed class CynezaPanelEditorForm : Form
{
    private const float FormCornerRadiusMin = 10f;
    private const float FormCornerRadiusMax = 24f;
    private const float FormCornerRadiusFraction = 0.06f;

    /// <summary>
    /// The radius is 6% of the shorter side, clamped to 10..24. The 320x200 default gives min(24,
    /// 12) = 12, the 200x140 minimum gives 8.4 raised to 10, and a 1000x800 form gives 48 capped at
    /// 24.
    /// </summary>
    private float GetFormCornerRadius()
    {
        return Math.Max(FormCornerRadiusMin, Math.Min(FormCornerRadiusMax, Math.Min(Width, Height) * FormCornerRadiusFraction));
    }
    private readonly TextBox _txt;
    private readonly Panel _headerPanel;
    /// <summary>
    /// Drag state is set on a left press outside the close box and cleared on a left release or
    /// when the pointer leaves the header. The two points are the form location and the screen
    /// pointer position captured at that press.
    /// </summary>
    private bool _headerDrag;
    private Point _dragStartFormLoc;
    private Point _dragStartScreen;

    /// <summary>
    /// Falls back to an empty string if the text box is null; the constructor also replaces a null
    /// initial text with an empty one.
    /// </summary>
    public string EditorText => _txt?.Text ?? "";

    public CynezaPanelEditorForm(string initialText, Rectangle? overlayBounds = null)
    {
        BackColor = CynezaDrawing.CardBg;
        ForeColor = Color.FromArgb(255, 200, 200, 205);
        FormBorderStyle = FormBorderStyle.None;
        // KeyPreview lets the form see Escape before the focused text box gets it, since the text
        // box accepts Return and Tab itself.
        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
            {
                // DialogResult is set before Close so that a ShowDialog caller sees Cancel.
                DialogResult = DialogResult.Cancel;
                Close();
            }
        };
        Padding = new Padding(0);
        DoubleBuffered = true;
        MinimumSize = new Size(200, 140);
        Paint += (s, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float r = GetFormCornerRadius();
            using (var path = CynezaDrawing.CreateRoundedPath(0, 0, Width, Height, r))
            using (var pen = new Pen(Color.FromArgb(180, 80, 84, 92), 1f))
                g.DrawPath(pen, path);
        };

        Load += (s, e) => ApplyRoundedRegion();
        Resize += (s, e) => ApplyRoundedRegion();
        // With overlay bounds the form is placed exactly there, still subject to MinimumSize;
        // otherwise it is centred on its parent at 320x200.
        if (overlayBounds.HasValue)
        {
            StartPosition = FormStartPosition.Manual;
            Bounds = overlayBounds.Value;
        }
        else
        {
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(320, 200);
        }

        _headerPanel = new Panel { Height = 28, Dock = DockStyle.Top, BackColor = Color.FromArgb(255, 38, 40, 42), Padding = Padding.Empty, Cursor = Cursors.SizeAll };
        _headerPanel.Paint += (s, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var t = new SolidBrush(Color.FromArgb(255, 156, 163, 175)))
            using (var f = new Font("Segoe UI", 8f))
                g.DrawString("Panel", f, t, 10f, 6f);
            // This 20x20 close box, inset 28 from the right edge, must match the hit rectangle
            // computed in MouseDown.
            var closeRect = new Rectangle(_headerPanel.Width - 28, 4, 20, 20);
            using (var path = CynezaDrawing.CreateRoundedPath(closeRect.X, closeRect.Y, closeRect.Width, closeRect.Height, 4f))
            using (var bg = new SolidBrush(CynezaDrawing.HandleBg))
                g.FillPath(bg, path);
            using (var pen = new Pen(Color.FromArgb(255, 156, 163, 175), 1.5f))
            {
                g.DrawLine(pen, closeRect.Left + 5, closeRect.Top + 5, closeRect.Right - 5, closeRect.Bottom - 5);
                g.DrawLine(pen, closeRect.Right - 5, closeRect.Top + 5, closeRect.Left + 5, closeRect.Bottom - 5);
            }
        };
        _headerPanel.MouseDown += (s, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            var closeRect = new Rectangle(_headerPanel.Width - 28, 4, 20, 20);
            if (closeRect.Contains(e.Location)) { DialogResult = DialogResult.Cancel; Close(); return; }
            // Screen coordinates are stored because the header moves with the form, so
            // panel-relative points would shift during the drag.
            _headerDrag = true; _dragStartFormLoc = Location; _dragStartScreen = _headerPanel.PointToScreen(e.Location);
        };
        _headerPanel.MouseMove += (s, e) =>
        {
            if (!_headerDrag || e.Button != MouseButtons.Left) return;
            var screen = _headerPanel.PointToScreen(e.Location);
            // The new location is the press-time location plus the pointer's screen delta. For
            // example, pressing at screen (500,300) with the form at (100,100) and moving to
            // (530,290) puts the form at (130,90).
            Location = new Point(_dragStartFormLoc.X + (screen.X - _dragStartScreen.X), _dragStartFormLoc.Y + (screen.Y - _dragStartScreen.Y));
        };
        _headerPanel.MouseUp += (s, e) => { if (e.Button == MouseButtons.Left) _headerDrag = false; };
        _headerPanel.MouseLeave += (s, e) => { _headerDrag = false; };

        var bottomBar = new Panel { Height = 44, Dock = DockStyle.Bottom, BackColor = CynezaDrawing.CardBg };
        var ok = new Button
        {
            Text = "OK",
            Size = new Size(72, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = CynezaDrawing.BrandPrimary,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        ok.FlatAppearance.BorderSize = 0;
        // The bar does not have its docked width yet at this point, so the Resize handler below
        // recomputes the position once layout runs and keeps a 12px left floor.
        ok.Location = new Point(bottomBar.Width - 84, 8);
        ok.Click += (_, __) =>
        {
            DialogResult = DialogResult.OK;
            Close();
        };
        // Keep OK pinned to the right even if parent sizing changes unexpectedly.
        bottomBar.Resize += (_, __) => ok.Left = Math.Max(12, bottomBar.Width - 84);
        bottomBar.Controls.Add(ok);

        _txt = new TextBox
        {
            Text = initialText ?? "",
            BackColor = CynezaDrawing.DrawerFieldBg,
            ForeColor = Color.FromArgb(255, 200, 200, 205),
            BorderStyle = BorderStyle.None,
            Font = new Font("Segoe UI", 9f),
            ScrollBars = ScrollBars.None,
            WordWrap = true,
            AcceptsReturn = true,
            AcceptsTab = true,
            Dock = DockStyle.Fill,
            Multiline = true,
            Margin = Padding.Empty
        };
        // The Fill text box is added first because docking handles later-added controls first. The
        // header and bottom bar therefore claim their edges, and the text box gets the space left
        // in the middle.
        Controls.Add(_txt);
        Controls.Add(bottomBar);
        Controls.Add(_headerPanel);
    }

    private void ApplyRoundedRegion()
    {
        // Skipped at zero size. The old Region is disposed before the new one is assigned, and any
        // exception while building the region is swallowed.
        if (Width <= 0 || Height <= 0) return;
        try
        {
            float r = GetFormCornerRadius();
            using (var path = CynezaDrawing.CreateRoundedPath(0, 0, Width, Height, r))
            {
                Region?.Dispose();
                Region = new Region(path);
            }
        }
        catch { }
    }
}
