// Stand-in for the special objects of Grasshopper (the visual editor of the CAD system Rhino), which can't be had here:
// number slider, boolean toggle, panel, value list and group. It is not Grasshopper: each holds its value and gives it
// as its data, and is written and read back with the document.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    /// <summary>
    /// Imitates Grasshopper's special input objects and its group. The slider, toggle, panel and
    /// value list each hand over their own stored value as their only local data. Each class writes
    /// its fields after the base fields and reads them back under the same keys. A group keeps its
    /// member ids and lays its box out again around their bounds before every paint. The component
    /// GUIDs here are this stub's own sequential values, not the ones Grasshopper uses for these
    /// objects. This GH_SliderBase holds only the range, the decimal places and the value. It lacks
    /// the accuracy choice (float, integer, even, odd) that Grasshopper's slider has.
    /// </summary>
    public class GH_SliderBase
    {
        internal GH_SliderBase() { }

        public decimal Minimum { get; set; }
        public decimal Maximum { get; set; } = 1m;
        public int DecimalPlaces { get; set; } = 3;
        internal decimal Value { get; set; } = 0.5m;
    }

    /// <summary>Gives one number, its value, within the slider's range and to its decimal places.</summary>
    public class GH_NumberSlider : GH_Param<GH_Number>
    {
        public GH_NumberSlider() : base("Number Slider", "", "Params", "Input") { }

        public GH_SliderBase Slider { get; } = new GH_SliderBase();

        public override Guid ComponentGuid => new Guid("6c1e3a52-2f0b-4d2e-9a41-7b0d6f4e1a11");

        public decimal CurrentValue => Math.Round(Math.Max(Slider.Minimum, Math.Min(Slider.Maximum, Slider.Value)), Slider.DecimalPlaces);

        /// <summary>The nickname, or the object's name for a slider left unnamed.</summary>
        public string ImpliedNickName => string.IsNullOrWhiteSpace(NickName) ? Name : NickName;

        /// <summary>Sets the value (kept within range) and solves again; false when the value stays the same.</summary>
        public bool SetSliderValue(decimal newValue)
        {
            var before = CurrentValue;
            Slider.Value = newValue;
            if (CurrentValue == before) return false;
            ExpireSolution(true);
            return true;
        }

        public override void CreateAttributes() => m_attributes = new GH_FloatingParamAttributes(this, false);

        internal override IEnumerable<IGH_Goo> LocalData() => new[] { new GH_Number { Value = (double)CurrentValue } };

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetDouble("Min", (double)Slider.Minimum);
            writer.SetDouble("Max", (double)Slider.Maximum);
            writer.SetInt32("Decimals", Slider.DecimalPlaces);
            writer.SetDouble("Value", (double)Slider.Value);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            Slider.Minimum = (decimal)reader.GetDouble("Min");
            Slider.Maximum = (decimal)reader.GetDouble("Max");
            Slider.DecimalPlaces = reader.GetInt32("Decimals");
            Slider.Value = (decimal)reader.GetDouble("Value");
            return true;
        }
    }

    public class GH_BooleanToggle : GH_Param<GH_Boolean>
    {
        public GH_BooleanToggle() : base("Boolean Toggle", "Toggle", "Params", "Input") { }

        public override Guid ComponentGuid => new Guid("6c1e3a52-2f0b-4d2e-9a41-7b0d6f4e1a12");

        public bool Value { get; set; }

        public override void CreateAttributes() => m_attributes = new GH_FloatingParamAttributes(this, false);

        internal override IEnumerable<IGH_Goo> LocalData() => new[] { new GH_Boolean { Value = Value } };

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("Value", Value ? 1 : 0);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            Value = reader.GetInt32("Value") != 0;
            return true;
        }
    }

    /// <summary>Shows the data wired into it; with nothing wired in, gives its own text as one item.</summary>
    public class GH_Panel : GH_Param<GH_String>
    {
        public GH_Panel() : base("Panel", "Panel", "Params", "Input") { }

        public override Guid ComponentGuid => new Guid("6c1e3a52-2f0b-4d2e-9a41-7b0d6f4e1a13");

        public string UserText { get; set; } = "";

        public override void CreateAttributes() => m_attributes = new GH_PanelAttributes(this);

        internal override IEnumerable<IGH_Goo> LocalData() => new[] { new GH_String { Value = UserText } };

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("UserText", UserText);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            UserText = reader.GetString("UserText");
            return true;
        }
    }

    /// <summary>A panel is a sheet of its own size, written with its data one item a line.</summary>
    internal sealed class GH_PanelAttributes : GH_Attributes<GH_Panel>
    {
        public GH_PanelAttributes(GH_Panel owner) : base(owner)
        {
            Bounds = new RectangleF(0, 0, 160, 100);
        }

        public override bool HasInputGrip => true;
        public override bool HasOutputGrip => true;

        protected override void Layout() => Bounds = new RectangleF(Pivot, Bounds.Size);

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel == GH_CanvasChannel.Objects)
                canvas.Painter.DrawSheet(Bounds, string.Join("\n", Owner.VolatileData.AllData(true)), Selected);
            else
                base.Render(canvas, graphics, channel);
        }
    }

    public class GH_ValueListItem
    {
        public GH_ValueListItem(string name, string expression)
        {
            Name = name;
            Expression = expression;
        }

        public string Name { get; set; }
        public string Expression { get; set; }
        public bool Selected { get; set; }
    }

    /// <summary>Gives the expression of each selected item.</summary>
    public class GH_ValueList : GH_Param<GH_String>
    {
        public GH_ValueList() : base("Value List", "List", "Params", "Input")
        {
            foreach (var n in new[] { "One", "Two", "Three", "Four" })
                ListItems.Add(new GH_ValueListItem(n, (ListItems.Count + 1).ToString(CultureInfo.InvariantCulture)));
            ListItems[0].Selected = true;
        }

        public override Guid ComponentGuid => new Guid("6c1e3a52-2f0b-4d2e-9a41-7b0d6f4e1a14");

        public List<GH_ValueListItem> ListItems { get; } = new List<GH_ValueListItem>();

        public override void CreateAttributes() => m_attributes = new GH_FloatingParamAttributes(this, false);

        internal override IEnumerable<IGH_Goo> LocalData() =>
            ListItems.Where(i => i.Selected).Select(i => new GH_String { Value = i.Expression });

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("ItemCount", ListItems.Count);
            for (int i = 0; i < ListItems.Count; i++)
            {
                writer.SetString("ItemName_" + i, ListItems[i].Name);
                writer.SetString("ItemExpression_" + i, ListItems[i].Expression);
                writer.SetInt32("ItemSelected_" + i, ListItems[i].Selected ? 1 : 0);
            }
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            ListItems.Clear();
            for (int i = 0; i < reader.GetInt32("ItemCount"); i++)
                ListItems.Add(new GH_ValueListItem(reader.GetString("ItemName_" + i), reader.GetString("ItemExpression_" + i))
                {
                    Selected = reader.GetInt32("ItemSelected_" + i) != 0,
                });
            return true;
        }
    }

    /// <summary>A named set of objects, drawn as a box around them.</summary>
    public class GH_Group : GH_DocumentObject
    {
        public GH_Group()
        {
            Name = "Group";
            NickName = "Group";
        }

        public override Guid ComponentGuid => new Guid("6c1e3a52-2f0b-4d2e-9a41-7b0d6f4e1a15");

        public List<Guid> ObjectIDs { get; } = new List<Guid>();

        public override void CreateAttributes() => m_attributes = new GH_GroupAttributes(this);

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("ObjectCount", ObjectIDs.Count);
            for (int i = 0; i < ObjectIDs.Count; i++)
                writer.SetGuid("Object_" + i, ObjectIDs[i]);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            ObjectIDs.Clear();
            for (int i = 0; i < reader.GetInt32("ObjectCount"); i++)
                ObjectIDs.Add(reader.GetGuid("Object_" + i));
            return true;
        }
    }

    internal sealed class GH_GroupAttributes : GH_Attributes<GH_Group>
    {
        public GH_GroupAttributes(GH_Group owner) : base(owner) { }

        /// <summary>The box around the members (laid out before the group), or a small box at the pivot.</summary>
        protected override void Layout()
        {
            // The box follows its members, so it is laid out again before every paint.
            m_layoutExpired = true;
            var doc = Owner.OnPingDocument();
            var boxes = Owner.ObjectIDs.Select(id => doc?.FindObject(id, true)).Where(o => o != null)
                .Select(o => o.Attributes.Bounds).ToList();
            if (boxes.Count == 0)
            {
                Bounds = new RectangleF(Pivot, new SizeF(100, 50));
                return;
            }
            var box = boxes.Aggregate(RectangleF.Union);
            box.Inflate(10, 10);
            box = new RectangleF(box.X, box.Y - 16, box.Width, box.Height + 16);
            Pivot = box.Location;
            Bounds = box;
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel == GH_CanvasChannel.Groups)
                canvas.Painter.DrawGroup(Bounds, Owner.NickName, Selected);
        }
    }
}
