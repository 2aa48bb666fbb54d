// Stand-in for Grasshopper's data types (Grasshopper is the visual editor of the CAD system Rhino, which can't be had
// here). It is not Grasshopper: goo wraps one value, converts to and from text, numbers and booleans, and a data
// structure is a flat list of goo (item and list access; no tree paths).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
    }

    /// <summary>What the solver needs of any goo: its plain value, and filling it from another value.</summary>
    internal interface IGH_GooValue
    {
        object RawValue { get; }
        bool CastFrom(object source);
    }

    public abstract class GH_Goo<T> : IGH_Goo, IGH_GooValue
    {
        protected GH_Goo() { }
        protected GH_Goo(T value) { Value = value; }

        public virtual T Value { get; set; }

        object IGH_GooValue.RawValue => Value;

        bool IGH_GooValue.CastFrom(object source)
        {
            if (!GH_Convert.TryConvert(source, typeof(T), out var value)) return false;
            Value = (T)value;
            return true;
        }

        public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "";
    }

    public class GH_String : GH_Goo<string> { }
    public class GH_Number : GH_Goo<double> { }
    public class GH_Integer : GH_Goo<int> { }
    public class GH_Boolean : GH_Goo<bool> { }
    public class GH_Point : GH_Goo<Point3d> { }
    public class GH_Vector : GH_Goo<Vector3d> { }
    public class GH_Colour : GH_Goo<Color> { }
    public class GH_Interval : GH_Goo<Interval> { }

    /// <summary>Conversions between goo and plain values, as data flows into a parameter of another type.</summary>
    internal static class GH_Convert
    {
        public static bool TryConvert(object source, Type target, out object result)
        {
            result = null;
            if (source == null) return false;
            if (target.IsInstanceOfType(source)) { result = source; return true; }
            if (typeof(IGH_Goo).IsAssignableFrom(target))
            {
                // A goo of the target type is made and filled from the source's value.
                if (target.IsAbstract || target.GetConstructor(Type.EmptyTypes) == null) return false;
                var goo = (IGH_GooValue)Activator.CreateInstance(target);
                if (!goo.CastFrom(source)) return false;
                result = goo;
                return true;
            }
            if (source is IGH_GooValue value)
            {
                // Goo gives text by its ToString, anything else by its plain value.
                source = target == typeof(string) ? source.ToString() : value.RawValue;
                if (source == null) return false;
                if (target.IsInstanceOfType(source)) { result = source; return true; }
            }
            if (target == typeof(string))
            {
                result = Convert.ToString(source, CultureInfo.InvariantCulture);
                return true;
            }
            try
            {
                if (source is string text)
                {
                    text = text.Trim();
                    if (target == typeof(bool) && bool.TryParse(text, out var b)) { result = b; return true; }
                    if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return false;
                    source = d;
                }
                if (!(source is IConvertible) || !(target.IsPrimitive || target == typeof(decimal))) return false;
                result = Convert.ChangeType(source, target, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is OverflowException)
            {
                return false;
            }
        }
    }
}

namespace Grasshopper.Kernel.Data
{
    public interface IGH_Structure
    {
        bool IsEmpty { get; }
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
    }

    /// <summary>The data a parameter holds: one flat list.</summary>
    internal sealed class GH_Structure : IGH_Structure
    {
        internal readonly List<IGH_Goo> Items = new List<IGH_Goo>();

        public bool IsEmpty => Items.Count == 0;

        public IEnumerable<IGH_Goo> AllData(bool skipNulls)
        {
            foreach (var item in Items)
                if (item != null || !skipNulls) yield return item;
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    internal sealed class Param_String : GH_PersistentParam<GH_String>
    {
        public Param_String() : base("Text", "Txt", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("6c1e3a52-2f0b-4d2e-9a41-7b0d6f4e1a01");
    }

    internal sealed class Param_Number : GH_PersistentParam<GH_Number>
    {
        public Param_Number() : base("Number", "Num", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("6c1e3a52-2f0b-4d2e-9a41-7b0d6f4e1a02");
    }

    internal sealed class Param_Boolean : GH_PersistentParam<GH_Boolean>
    {
        public Param_Boolean() : base("Boolean", "Bool", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("6c1e3a52-2f0b-4d2e-9a41-7b0d6f4e1a03");
    }

    /// <summary>Text that names files.</summary>
    public class Param_FilePath : GH_PersistentParam<GH_String>
    {
        public Param_FilePath() : base("File Path", "File", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("6c1e3a52-2f0b-4d2e-9a41-7b0d6f4e1a04");
    }
}
