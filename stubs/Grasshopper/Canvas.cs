// Stand-in for the canvas and editor window of Grasshopper (the visual editor of the CAD system Rhino), which can't be
// had here. It is not Grasshopper: the canvas is a WinForms control that lays out and paints a document through each
// object's current attributes, channel by channel (groups, wires, objects, then overlay), and hands the mouse to them
// and to the interaction under way.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Canvas.Interaction;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Grasshopper
{
    public static class Instances
    {
        public static GH_DocumentEditor DocumentEditor { get; internal set; }
        public static GH_Canvas ActiveCanvas { get; internal set; }
        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();
        public static GH_CursorServer CursorServer { get; } = new GH_CursorServer();

        public static void InvalidateCanvas() => ActiveCanvas?.Invalidate();
    }
}

namespace Grasshopper.GUI
{
    /// <summary>The editor window: holds the canvas, and is the active editor from when it is made.</summary>
    public class GH_DocumentEditor : Form
    {
        public GH_DocumentEditor()
        {
            Text = "Grasshopper";
            Size = new Size(1200, 800);
            var canvas = new GH_Canvas { Dock = DockStyle.Fill };
            Controls.Add(canvas);
            Instances.DocumentEditor = this;
            Instances.ActiveCanvas = canvas;
        }
    }

    public class GH_TooltipDisplayEventArgs : EventArgs
    {
    }
}

namespace Grasshopper.GUI.Canvas
{
    public enum GH_CanvasChannel { Groups, Wires, Objects, Overlay }

    public enum GH_ObjectResponse { Ignore, Capture, Release, Handled }

    public enum GH_PickBox { Window, Crossing }

    public class GH_PaletteStyle
    {
        public GH_PaletteStyle(Color fill, Color edge, Color text)
        {
            Fill = fill;
            Edge = edge;
            Text = text;
        }

        internal Color Fill { get; }
        internal Color Edge { get; }
        internal Color Text { get; }
    }

    /// <summary>The colours plain objects are drawn in.</summary>
    public static class GH_Skin
    {
        public static GH_PaletteStyle palette_normal_standard = new GH_PaletteStyle(Color.FromArgb(200, 200, 200), Color.FromArgb(50, 50, 50), Color.Black);
        public static GH_PaletteStyle palette_normal_selected = new GH_PaletteStyle(Color.FromArgb(200, 230, 150), Color.FromArgb(30, 80, 0), Color.Black);
    }

    public static class GH_GraphicsUtil
    {
        public static PointF BoxClosestPoint(PointF pt, RectangleF box) =>
            new PointF(Math.Max(box.Left, Math.Min(box.Right, pt.X)), Math.Max(box.Top, Math.Min(box.Bottom, pt.Y)));

        public static float Distance(PointF a, PointF b) =>
            (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    }

    /// <summary>How canvas coordinates map to the control: a zoom, then an offset in pixels.</summary>
    public class GH_Viewport
    {
        private readonly GH_Canvas _canvas;
        private float _zoom = 1f;

        internal GH_Viewport(GH_Canvas canvas)
        {
            _canvas = canvas;
        }

        /// <summary>Where the canvas origin lies on the control.</summary>
        internal PointF Offset { get; set; }

        public float Zoom
        {
            get => _zoom;
            set
            {
                _zoom = value;
                _canvas.OnViewportChanged();
            }
        }

        public void ApplyProjection(Graphics g)
        {
            g.ResetTransform();
            g.TranslateTransform(Offset.X, Offset.Y);
            g.ScaleTransform(_zoom, _zoom);
        }

        public RectangleF ProjectRectangle(RectangleF rec) =>
            new RectangleF(rec.X * _zoom + Offset.X, rec.Y * _zoom + Offset.Y, rec.Width * _zoom, rec.Height * _zoom);

        public PointF UnprojectPoint(PointF pt) => new PointF((pt.X - Offset.X) / _zoom, (pt.Y - Offset.Y) / _zoom);
    }

    /// <summary>Draws the plain parts of a canvas (wires, boxes, text) with the graphics of the paint under way.</summary>
    public class GH_Painter
    {
        private readonly GH_Canvas _canvas;

        internal GH_Painter(GH_Canvas canvas)
        {
            _canvas = canvas;
        }

        private Graphics G => _canvas.Graphics;

        /// <summary>A curve leaving the source to the right and entering the target from the left.</summary>
        internal void DrawWire(PointF from, PointF to, GH_ParamWireDisplay style)
        {
            if (style == GH_ParamWireDisplay.hidden) return;
            float reach = Math.Max(20f, Math.Abs(to.X - from.X) / 2);
            using (var pen = style == GH_ParamWireDisplay.faint ? new Pen(Color.FromArgb(60, 0, 0, 0), 1f) : new Pen(Color.FromArgb(160, 20, 20, 20), 2.5f))
                G.DrawBezier(pen, from, new PointF(from.X + reach, from.Y), new PointF(to.X - reach, to.Y), to);
        }

        internal void DrawBox(RectangleF box, string text, bool selected)
        {
            var palette = selected ? GH_Skin.palette_normal_selected : GH_Skin.palette_normal_standard;
            using (var fill = new SolidBrush(palette.Fill)) G.FillRectangle(fill, box);
            using (var edge = new Pen(palette.Edge)) G.DrawRectangle(edge, box.X, box.Y, box.Width, box.Height);
            DrawText(box, text, StringAlignment.Center);
        }

        internal void DrawText(RectangleF box, string text, StringAlignment alignment)
        {
            using (var brush = new SolidBrush(GH_Skin.palette_normal_standard.Text))
            using (var format = new StringFormat { Alignment = alignment, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                G.DrawString(text ?? "", SystemFonts.DefaultFont, brush, box, format);
        }

        /// <summary>A panel: a pale sheet with its text from the top left.</summary>
        internal void DrawSheet(RectangleF box, string text, bool selected)
        {
            G.FillRectangle(Brushes.LightYellow, box);
            G.DrawRectangle(selected ? Pens.DarkGreen : Pens.DimGray, box.X, box.Y, box.Width, box.Height);
            G.DrawString(text ?? "", SystemFonts.DefaultFont, Brushes.Black, RectangleF.Inflate(box, -3, -3));
        }

        internal void DrawGroup(RectangleF box, string name, bool selected)
        {
            using (var fill = new SolidBrush(Color.FromArgb(selected ? 90 : 60, 150, 150, 170))) G.FillRectangle(fill, box);
            G.DrawString(name ?? "", SystemFonts.DefaultFont, Brushes.Black, box.X + 4, box.Y + 2);
        }
    }

    /// <summary>A mouse event on the canvas, with its place both on the control and on the canvas.</summary>
    public class GH_CanvasMouseEvent
    {
        public GH_CanvasMouseEvent(GH_Viewport viewport, MouseEventArgs e)
        {
            Button = e.Button;
            ControlLocation = e.Location;
            CanvasLocation = viewport.UnprojectPoint(e.Location);
        }

        public MouseButtons Button { get; }
        public Point ControlLocation { get; }
        public PointF CanvasLocation { get; }
        public float CanvasY => CanvasLocation.Y;
    }

    public class GH_Canvas : Control
    {
        private GH_Document _document;
        private IGH_MouseInteraction _interaction;
        private IGH_Attributes _captured;
        private Point? _panFrom;

        public delegate void CanvasPostPaintObjectsEventHandler(GH_Canvas sender);

        /// <summary>Raised during a paint once the objects are drawn, before the overlay.</summary>
        public event CanvasPostPaintObjectsEventHandler CanvasPostPaintObjects;

        public event EventHandler ViewportChanged;

        public GH_Canvas()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Color.FromArgb(212, 208, 200);
            Viewport = new GH_Viewport(this);
            Painter = new GH_Painter(this);
        }

        public GH_Document Document
        {
            get => _document;
            set
            {
                _document = value;
                Invalidate();
            }
        }

        /// <summary>The graphics of the paint under way, in canvas coordinates; null between paints.</summary>
        public Graphics Graphics { get; private set; }

        public GH_Painter Painter { get; }
        public GH_Viewport Viewport { get; }

        /// <summary>The interaction that takes the mouse until it ends; setting another ends the one before.</summary>
        public IGH_MouseInteraction ActiveInteraction
        {
            get => _interaction;
            set
            {
                var old = _interaction;
                _interaction = value;
                if (old != null && old != value) old.Destroy();
            }
        }

        internal void OnViewportChanged()
        {
            ViewportChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_document == null) return;
            // A paint can start inside another (a Refresh from a card); the outer one keeps its graphics.
            var outer = Graphics;
            Graphics = e.Graphics;
            try
            {
                Viewport.ApplyProjection(Graphics);
                // Groups are laid out last, since they enclose their members.
                var objects = _document.Objects.OrderBy(o => o is GH_Group).ToList();
                foreach (var obj in objects) obj.Attributes.PerformLayout();
                PaintChannel(objects, GH_CanvasChannel.Groups);
                PaintChannel(objects, GH_CanvasChannel.Wires);
                PaintChannel(objects, GH_CanvasChannel.Objects);
                CanvasPostPaintObjects?.Invoke(this);
                PaintChannel(objects, GH_CanvasChannel.Overlay);
            }
            finally
            {
                Graphics = outer;
            }
        }

        private void PaintChannel(List<IGH_DocumentObject> objects, GH_CanvasChannel channel)
        {
            // Through each object's current attributes, which a plug-in may have swapped for its own.
            foreach (var obj in objects)
                obj.Attributes.RenderToCanvas(this, channel);
        }

        /// <summary>
        /// A press goes to the attributes under the cursor, the most recently added first (groups last), until one
        /// answers; one that captures gets the moves and the release that follow. A right press nobody took opens
        /// the object's context menu, a left one selects the object. The middle button pans.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            _panFrom = e.Button == MouseButtons.Middle ? e.Location : (Point?)null;
            var ce = new GH_CanvasMouseEvent(Viewport, e);
            var hit = ObjectsAt(ce.CanvasLocation).ToList();
            foreach (var obj in hit)
            {
                var attributes = obj.Attributes;
                var response = attributes.RespondToMouseDown(this, ce);
                if (response == GH_ObjectResponse.Ignore) continue;
                if (response == GH_ObjectResponse.Capture) _captured = attributes;
                return;
            }
            if (e.Button == MouseButtons.Right)
            {
                var owner = hit.FirstOrDefault(o => o.Attributes.IsMenuRegion(ce.CanvasLocation));
                if (owner == null) return;
                var menu = new ContextMenuStrip();
                ((GH_DocumentObject)owner).AppendAdditionalMenuItems(menu);
                if (menu.Items.Count > 0) menu.Show(this, e.Location);
            }
            else if (e.Button == MouseButtons.Left && _document != null)
            {
                // Shift adds to the selection; a press on empty canvas clears it.
                foreach (var obj in _document.Objects)
                    obj.Attributes.Selected = obj == hit.FirstOrDefault() || (ModifierKeys == Keys.Shift && obj.Attributes.Selected);
                Invalidate();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_panFrom is Point from)
            {
                Viewport.Offset = new PointF(Viewport.Offset.X + e.X - from.X, Viewport.Offset.Y + e.Y - from.Y);
                _panFrom = e.Location;
                OnViewportChanged();
                return;
            }
            var ce = new GH_CanvasMouseEvent(Viewport, e);
            if (ToInteraction(i => i.RespondToMouseMove(this, ce))) return;
            if (_captured != null)
            {
                if (_captured.RespondToMouseMove(this, ce) == GH_ObjectResponse.Release) _captured = null;
                return;
            }
            // Every object hears the move (hover states are cleared when the cursor leaves), until one answers.
            Cursor = Cursors.Default;
            foreach (var obj in ObjectsAt(null))
                if (obj.Attributes.RespondToMouseMove(this, ce) != GH_ObjectResponse.Ignore) return;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _panFrom = null;
            var ce = new GH_CanvasMouseEvent(Viewport, e);
            if (ToInteraction(i => i.RespondToMouseUp(this, ce))) return;
            if (_captured != null)
            {
                var captured = _captured;
                _captured = null;
                captured.RespondToMouseUp(this, ce);
                return;
            }
            foreach (var obj in ObjectsAt(ce.CanvasLocation))
                if (obj.Attributes.RespondToMouseUp(this, ce) != GH_ObjectResponse.Ignore) return;
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            var ce = new GH_CanvasMouseEvent(Viewport, e);
            foreach (var obj in ObjectsAt(ce.CanvasLocation))
                if (obj.Attributes.RespondToMouseDoubleClick(this, ce) != GH_ObjectResponse.Ignore) return;
        }

        /// <summary>Ctrl+wheel zooms about the cursor; a plain wheel is left to the MouseWheel handlers.</summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (ModifierKeys != Keys.Control) return;
            var at = Viewport.UnprojectPoint(e.Location);
            float zoom = Math.Max(0.1f, Math.Min(10f, Viewport.Zoom * (e.Delta > 0 ? 1.25f : 0.8f)));
            Viewport.Offset = new PointF(e.X - at.X * zoom, e.Y - at.Y * zoom);
            Viewport.Zoom = zoom;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            ToInteraction(i => i.RespondToKeyDown(this, e));
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            ToInteraction(i => i.RespondToKeyUp(this, e));
        }

        /// <summary>Hands an event to the active interaction, which ends on Release; true when it took the event.</summary>
        private bool ToInteraction(Func<IGH_MouseInteraction, GH_ObjectResponse> respond)
        {
            var interaction = _interaction;
            if (interaction == null) return false;
            var response = respond(interaction);
            if (response == GH_ObjectResponse.Release && _interaction == interaction)
            {
                ActiveInteraction = null;
                Invalidate();
            }
            return response != GH_ObjectResponse.Ignore;
        }

        /// <summary>The objects whose attributes are picked at the point (all of them for null), topmost first.</summary>
        private IEnumerable<IGH_DocumentObject> ObjectsAt(PointF? point) =>
            _document == null ? Enumerable.Empty<IGH_DocumentObject>()
            : _document.Objects.Reverse().OrderBy(o => o is GH_Group)
                .Where(o => point == null || o.Attributes.IsPickRegion(point.Value)).ToList();
    }
}

namespace Grasshopper.GUI.Canvas.Interaction
{
    /// <summary>An interaction takes the canvas's mouse and keys from the press that starts it until it ends.</summary>
    public interface IGH_MouseInteraction
    {
        GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToKeyDown(GH_Canvas sender, KeyEventArgs e);
        GH_ObjectResponse RespondToKeyUp(GH_Canvas sender, KeyEventArgs e);
        void Destroy();
    }

    public abstract class GH_AbstractInteraction : IGH_MouseInteraction
    {
        protected GH_Canvas m_canvas;
        /// <summary>True until the interaction ends.</summary>
        protected bool m_active;

        protected GH_AbstractInteraction(GH_Canvas canvas, GH_CanvasMouseEvent mouseEvent, bool deactivateOnFocusLoss)
        {
            m_canvas = canvas;
            m_active = true;
            if (deactivateOnFocusLoss) canvas.LostFocus += OnLostFocus;
        }

        public GH_Canvas Canvas => m_canvas;

        public virtual GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        /// <summary>A plain interaction ends with the release of the button.</summary>
        public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Release;
        public virtual GH_ObjectResponse RespondToKeyDown(GH_Canvas sender, KeyEventArgs e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToKeyUp(GH_Canvas sender, KeyEventArgs e) => GH_ObjectResponse.Ignore;

        /// <summary>Ends the interaction and gives the mouse back to the canvas.</summary>
        public virtual void Destroy()
        {
            m_active = false;
            m_canvas.LostFocus -= OnLostFocus;
            if (m_canvas.ActiveInteraction == this) m_canvas.ActiveInteraction = null;
        }

        private void OnLostFocus(object sender, EventArgs e) => Destroy();
    }
}
