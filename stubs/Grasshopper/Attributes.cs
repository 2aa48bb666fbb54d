// Stand-in for the attributes of Grasshopper (the visual editor of the CAD system Rhino), which can't be had here: the
// part of each object that lays it out on the canvas, draws it channel by channel and answers the mouse. It is not
// Grasshopper: objects are drawn as plain boxes, wires as curves from a source's output grip to an input grip, and
// the mouse is left to the canvas (every response is Ignore unless a subclass says otherwise).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.Kernel
{
    public interface IGH_TooltipAwareObject
    {
        bool IsTooltipRegion(PointF canvasPoint);
        void SetupTooltip(PointF canvasPoint, GH_TooltipDisplayEventArgs e);
    }

    public interface IGH_Attributes : IGH_TooltipAwareObject
    {
        IGH_DocumentObject DocObject { get; }
        IGH_Attributes Parent { get; set; }
        IGH_Attributes GetTopLevel { get; }
        PointF Pivot { get; set; }
        RectangleF Bounds { get; set; }
        bool Selected { get; set; }
        bool AllowMessageBalloon { get; }
        bool HasInputGrip { get; }
        bool HasOutputGrip { get; }
        PointF InputGrip { get; }
        PointF OutputGrip { get; }
        void ExpireLayout();
        void PerformLayout();
        /// <summary>Draws one channel of the object on the canvas that is painting.</summary>
        void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel);
        bool IsMenuRegion(PointF point);
        bool IsPickRegion(PointF point);
        bool IsPickRegion(RectangleF box, GH_PickBox method);
        GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToKeyDown(GH_Canvas sender, KeyEventArgs e);
        GH_ObjectResponse RespondToKeyUp(GH_Canvas sender, KeyEventArgs e);
    }

    public abstract class GH_Attributes<T> : IGH_Attributes where T : IGH_DocumentObject
    {
        protected GH_Attributes(T owner)
        {
            Owner = owner;
        }

        public T Owner { get; }
        public IGH_DocumentObject DocObject => Owner;
        public IGH_Attributes Parent { get; set; }
        public IGH_Attributes GetTopLevel => Parent == null ? this : Parent.GetTopLevel;

        private PointF _pivot;
        /// <summary>True from creation, a move or ExpireLayout until the next layout.</summary>
        private protected bool m_layoutExpired = true;

        public virtual PointF Pivot
        {
            get => _pivot;
            set
            {
                if (value != _pivot) m_layoutExpired = true;
                _pivot = value;
            }
        }
        public virtual RectangleF Bounds { get; set; }
        public virtual bool Selected { get; set; }
        public virtual bool AllowMessageBalloon => true;
        public virtual bool HasInputGrip => false;
        public virtual bool HasOutputGrip => false;
        public virtual PointF InputGrip => new PointF(Bounds.Left, Bounds.Top + Bounds.Height / 2);
        public virtual PointF OutputGrip => new PointF(Bounds.Right, Bounds.Top + Bounds.Height / 2);

        /// <summary>The layout is redone before the next paint.</summary>
        public void ExpireLayout()
        {
            m_layoutExpired = true;
            Instances.InvalidateCanvas();
        }

        /// <summary>
        /// The canvas calls this for every object before it paints; only an expired layout is done again, since a
        /// layout resets what the user is doing on a card (the Cyneza cards close an open field editor on layout).
        /// </summary>
        public void PerformLayout()
        {
            if (!m_layoutExpired) return;
            m_layoutExpired = false;
            Layout();
        }

        /// <summary>A plain object is a box of fixed size at its pivot.</summary>
        protected virtual void Layout() => Bounds = new RectangleF(Pivot, new SizeF(140, 20));

        public void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel) => Render(canvas, canvas.Graphics, channel);

        /// <summary>Wires: the wires into a parameter. Objects: a box with the name and the first value.</summary>
        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            var param = Owner as IGH_Param;
            if (channel == GH_CanvasChannel.Wires && param != null)
                RenderIncomingWires(canvas.Painter, param.Sources, param.WireDisplay);
            else if (channel == GH_CanvasChannel.Objects)
            {
                var value = param?.VolatileData.AllData(true).FirstOrDefault();
                canvas.Painter.DrawBox(Bounds, value == null ? Owner.NickName : Owner.NickName + ": " + value, Selected);
            }
        }

        protected void RenderIncomingWires(GH_Painter painter, IEnumerable<IGH_Param> sources, GH_ParamWireDisplay style)
        {
            foreach (var source in sources)
                painter.DrawWire(source.Attributes.OutputGrip, InputGrip, style);
        }

        public virtual bool IsPickRegion(PointF point) => Bounds.Contains(point);

        /// <summary>Window: the box holds the object whole. Crossing: the box touches it.</summary>
        public virtual bool IsPickRegion(RectangleF box, GH_PickBox method) =>
            method == GH_PickBox.Window ? box.Contains(Bounds) : box.IntersectsWith(Bounds);

        public virtual bool IsMenuRegion(PointF point) => Bounds.Contains(point);
        public virtual bool IsTooltipRegion(PointF canvasPoint) => Bounds.Contains(canvasPoint);

        /// <summary>A plain object adds nothing to the tooltip.</summary>
        public virtual void SetupTooltip(PointF canvasPoint, GH_TooltipDisplayEventArgs e) { }

        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToKeyDown(GH_Canvas sender, KeyEventArgs e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToKeyUp(GH_Canvas sender, KeyEventArgs e) => GH_ObjectResponse.Ignore;
    }
}

namespace Grasshopper.Kernel.Attributes
{
    /// <summary>A component: a box with its inputs down the left half and its outputs down the right.</summary>
    public class GH_ComponentAttributes : GH_Attributes<IGH_Component>
    {
        private const float Width = 160f;
        private const float RowHeight = 20f;

        public GH_ComponentAttributes(IGH_Component owner) : base(owner) { }

        protected override void Layout()
        {
            int rows = Math.Max(1, Math.Max(Owner.Params.Input.Count, Owner.Params.Output.Count));
            Bounds = new RectangleF(Pivot, new SizeF(Width, rows * RowHeight));
            LayoutParams(Owner.Params.Input, Bounds.Left);
            LayoutParams(Owner.Params.Output, Bounds.Left + Width / 2);
        }

        private void LayoutParams(List<IGH_Param> parameters, float left)
        {
            float height = Bounds.Height / Math.Max(1, parameters.Count);
            for (int i = 0; i < parameters.Count; i++)
            {
                var attributes = parameters[i].Attributes;
                attributes.Bounds = new RectangleF(left, Bounds.Top + i * height, Width / 2, height);
                attributes.Pivot = new PointF(left, Bounds.Top + (i + 0.5f) * height);
            }
        }

        /// <summary>Wires: the wires into every input. Objects: the box, the name, the parameter names.</summary>
        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel == GH_CanvasChannel.Wires)
            {
                foreach (var input in Owner.Params.Input)
                    foreach (var source in input.Sources)
                        canvas.Painter.DrawWire(source.Attributes.OutputGrip, input.Attributes.InputGrip, input.WireDisplay);
            }
            else if (channel == GH_CanvasChannel.Objects)
            {
                canvas.Painter.DrawBox(Bounds, Owner.NickName, Selected);
                foreach (var input in Owner.Params.Input)
                    canvas.Painter.DrawText(input.Attributes.Bounds, input.NickName, StringAlignment.Near);
                foreach (var output in Owner.Params.Output)
                    canvas.Painter.DrawText(output.Attributes.Bounds, output.NickName, StringAlignment.Far);
            }
        }
    }

    /// <summary>A parameter of a component; the component lays it out, its grips sit at its pivot's height.</summary>
    internal sealed class GH_LinkedParamAttributes : GH_Attributes<IGH_Param>
    {
        private readonly IGH_Component _component;

        public GH_LinkedParamAttributes(IGH_Param owner, IGH_Component component) : base(owner)
        {
            _component = component;
            Parent = component.Attributes;
        }

        public override bool HasInputGrip => _component.Params.Input.Contains(Owner);
        public override bool HasOutputGrip => _component.Params.Output.Contains(Owner);
        public override PointF InputGrip => new PointF(Bounds.Left, Pivot.Y);
        public override PointF OutputGrip => new PointF(Bounds.Right, Pivot.Y);
    }

    /// <summary>A parameter standing alone on the canvas; sliders and toggles have no input grip.</summary>
    internal sealed class GH_FloatingParamAttributes : GH_Attributes<IGH_Param>
    {
        private readonly bool _hasInputGrip;

        public GH_FloatingParamAttributes(IGH_Param owner, bool hasInputGrip) : base(owner)
        {
            _hasInputGrip = hasInputGrip;
        }

        public override bool HasInputGrip => _hasInputGrip;
        public override bool HasOutputGrip => true;

        /// <summary>A double-click flips a toggle, which then solves anew.</summary>
        public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (!(Owner is Special.GH_BooleanToggle toggle)) return GH_ObjectResponse.Ignore;
            toggle.Value = !toggle.Value;
            toggle.ExpireSolution(true);
            return GH_ObjectResponse.Handled;
        }
    }
}
