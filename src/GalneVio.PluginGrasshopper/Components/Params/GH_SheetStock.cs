/*
 * A Grasshopper goo wraps a NestPart that describes one stock sheet. CastFrom accepts a NestPart,
 * another goo, a rectangle (size only) or a closed curve. A closed curve gives its bounding-box
 * size plus a polyline outline when it is a polyline. CastTo gives a world-XY rectangle, the area
 * as a number, or the ToString summary.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Nesting;
using Rhino.Geometry;
using System.Collections.Generic;

namespace GalneVio.PluginGrasshopper.Components.Params
{
    /// <summary>
    /// One stock sheet the nester may draw from, as a Grasshopper goo.
    /// </summary>
    public class GH_SheetStock : GH_Goo<NestPart>
    {
        public GH_SheetStock()
        {
            Value = null;
        }
        public GH_SheetStock(NestPart stock)
        {
            Value = stock;
        }
        public GH_SheetStock(GH_SheetStock other)
        {
            // A null source leaves Value null. Duplicate goes through this constructor and hands
            // over the same Value.
            Value = other != null ? other.Value : null;
        }

        /// <summary>
        /// Valid only when a part exists and both its width and height are positive.
        /// </summary>
        public override bool IsValid => Value != null && Value.Width() > 0 && Value.Height() > 0;
        public override string TypeName => "Sheet Stock";
        public override string TypeDescription =>
            "One stock sheet the nester may use: its size, thickness, how many are available, and whether it is an offcut.";

        public override IGH_Goo Duplicate() => new GH_SheetStock(this);

        public override string ToString()
        {
            if (Value == null) return "Null Sheet Stock";
            // For example, width 1250, height 2500, thickness 2, material Steel and quantity 10
            // give "1250×2500, t 2, Steel, ×10". A null quantity prints "unlimited".
            var parts = new List<string> { $"{Value.Width():0.##}×{Value.Height():0.##}" };
            if (Value.Thickness() > 0) parts.Add($"t {Value.Thickness():0.##}");
            if (!string.IsNullOrWhiteSpace(Value.Material())) parts.Add(Value.Material());
            parts.Add(Value.Quantity().HasValue ? $"×{Value.Quantity()}" : "unlimited");
            if (Value.IsRemnant()) parts.Add("remnant");
            if (Value.HasDetailedOutline()) parts.Add("shaped");
            return string.Join(", ", parts);
        }

        public override object ScriptVariable() => Value;

        public override bool CastFrom(object source)
        {
            // A null source or an unlisted type returns false and leaves Value unchanged.
            if (source == null) return false;
            switch (source)
            {
                case NestPart m:
                    Value = m;
                    return true;
                case GH_SheetStock cw:
                    Value = cw.Value;
                    return true;
                // Only the size is kept, so the rectangle's plane, position and orientation are
                // dropped.
                case Rectangle3d r:
                    Value = new NestPart(r.Width, r.Height);
                    return true;
                case GH_Rectangle gr:
                    Value = new NestPart(gr.Value.Width, gr.Value.Height);
                    return true;
                case Curve c:
                    return TryFromCurve(c);
                case GH_Curve gc:
                    return TryFromCurve(gc.Value);
            }
            return false;
        }

        private bool TryFromCurve(Curve curve)
        {
            if (curve == null || !curve.IsClosed) return false;
            // Only the world X and Y extents are used. A closed curve in a vertical plane has zero
            // extent in one of them and returns false.
            var bb = curve.GetBoundingBox(true);
            Value = new NestPart(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y);
            // Only curves that convert to a polyline get a detailed outline. A circle, for
            // example, keeps just its bounding size.
            if (curve.TryGetPolyline(out var pl)) Value.Outline(pl);
            return Value.Width() > 0 && Value.Height() > 0;
        }

        public override bool CastTo<T>(ref T target)
        {
            if (Value == null) return false;
            if (typeof(T) == typeof(GH_Rectangle))
            {
                // The rectangle always sits on the world XY plane at the origin, whatever outline
                // the part has.
                target = (T)(object)new GH_Rectangle(new Rectangle3d(Plane.WorldXY, Value.Width(), Value.Height()));
                return true;
            }
            if (typeof(T) == typeof(GH_Number))
            {
                // The number is whatever Area the NestPart reports.
                target = (T)(object)new GH_Number(Value.Area());
                return true;
            }
            if (typeof(T) == typeof(GH_String))
            {
                target = (T)(object)new GH_String(ToString());
                return true;
            }
            return false;
        }
    }
}
