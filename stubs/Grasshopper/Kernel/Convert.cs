// Stand-in for Grasshopper (the host program): GH_Convert, the conversions data goes through between parameters. Not the real SDK.
using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.Text;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Grasshopper.Kernel
{
    public static partial class GH_Convert
    {
        public static Rectangle ToRectangle(RectangleF rec) => Rectangle.Round(rec);

        /// <summary>The object in the stand-in's plain text format (CommonObject.ToJSON), as UTF-8 bytes.</summary>
        public static byte[] CommonObjectToByteArray(CommonObject data) =>
            data == null ? null : Encoding.UTF8.GetBytes(data.ToJSON());

        /// <summary>
        /// Reads back only the UTF-8 JSON text that CommonObjectToByteArray writes in this stub.
        /// Grasshopper stores CommonObject data in Rhino's binary serialized form, so byte arrays
        /// made by one cannot be read by the other.
        /// </summary>
        public static T ByteArrayToCommonObject<T>(byte[] data) where T : CommonObject =>
            data == null ? null : CommonObject.FromJSON(Encoding.UTF8.GetString(data)) as T;

        /// <summary>Wraps a value in the goo Grasshopper gives that kind of value; anything else in GH_ObjectWrapper.</summary>
        public static IGH_Goo ToGoo(object data)
        {
            switch (data)
            {
                case null: return null;
                case IGH_Goo g: return g;
                case double d: return new GH_Number(d);
                case float f: return new GH_Number(f);
                case int i: return new GH_Integer(i);
                case bool b: return new GH_Boolean(b);
                case string s: return new GH_String(s);
                case Point3d p: return new GH_Point(p);
                case Vector3d v: return new GH_Vector(v);
                case Plane pl: return new GH_Plane(pl);
                case Line l: return new GH_Line(l);
                case Rectangle3d r: return new GH_Rectangle(r);
                case Transform x: return new GH_Transform(x);
                case Brep br: return new GH_Brep(br);
                case Curve c: return new GH_Curve(c);
                case Mesh m: return new GH_Mesh(m);
                // Circles, arcs, boxes, intervals, surfaces, colours and any other value without a
                // case above are put in GH_ObjectWrapper in this stub. Grasshopper's ToGoo gives
                // them their own goo types (GH_Circle, GH_Arc, GH_Box, GH_Interval, GH_Surface,
                // GH_Colour).
                default: return new GH_ObjectWrapper(data);
            }
        }

        internal static string ToText(object v) =>
            v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v?.ToString();

        /// <summary>
        /// The conversions the built-in goo make: number, integer, boolean and text into each other (text parsed
        /// invariantly, numbers rounded to integers), lines, polylines and rectangles into curves, surfaces and
        /// faces into breps, point objects into points, polyline curves into polylines, any value into a goo type
        /// that accepts it. Goo is unwrapped first.
        /// </summary>
        public static bool TryConvert(object source, Type target, out object result)
        {
            result = null;
            if (source is IGH_Goo g0 && target.IsInstanceOfType(g0)) { result = g0; return true; }
            var goo = source as IGH_Goo;
            var v = goo != null ? goo.ScriptVariable() : source;
            if (v == null) return false;
            if (target.IsInstanceOfType(v)) { result = v; return true; }

            if (target == typeof(string)) { result = goo != null && !(goo is GH_ObjectWrapper) ? goo.ToString() : ToText(v); return true; }
            if (target == typeof(double))
            {
                if (v is int i) result = (double)i;
                else if (v is float f) result = (double)f;
                else if (v is bool b) result = b ? 1.0 : 0.0;
                else if (v is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) result = d;
                return result != null;
            }
            if (target == typeof(int))
            {
                if (v is double d && !double.IsNaN(d) && Math.Abs(d) < int.MaxValue) result = (int)Math.Round(d);
                else if (v is bool b) result = b ? 1 : 0;
                else if (v is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var sd) && Math.Abs(sd) < int.MaxValue) result = (int)Math.Round(sd);
                return result != null;
            }
            if (target == typeof(bool))
            {
                if (v is int i) result = i != 0;
                else if (v is double d) result = d != 0.0;
                else if (v is string s)
                {
                    var t = s.Trim().ToLowerInvariant();
                    if (t == "true" || t == "yes" || t == "1") result = true;
                    else if (t == "false" || t == "no" || t == "0") result = false;
                }
                return result != null;
            }
            if (typeof(Curve).IsAssignableFrom(target) || target == typeof(GeometryBase))
            {
                if (v is Line l) result = new LineCurve(l.From, l.To);
                else if (v is Polyline pl) result = new PolylineCurve(pl);
                else if (v is Rectangle3d r) result = new PolylineCurve(r.ToPolyline());
                if (result != null && !target.IsInstanceOfType(result)) result = null;
                return result != null;
            }
            if (target == typeof(Brep))
            {
                if (v is BrepFace face) result = face.DuplicateFace(false);
                else if (v is Surface srf) result = Brep.CreateFromSurface(srf);
                return result != null;
            }
            if (target == typeof(Point3d) && v is Rhino.Geometry.Point pt) { result = pt.Location; return true; }
            if (target == typeof(Polyline) && v is Curve crv && crv.TryGetPolyline(out var poly)) { result = poly; return true; }
            if (typeof(IGH_Goo).IsAssignableFrom(target) && !target.IsAbstract && target.GetConstructor(Type.EmptyTypes) != null)
            {
                var inst = (IGH_Goo)Activator.CreateInstance(target);
                if (inst.CastFrom(v)) { result = inst; return true; }
            }
            return false;
        }

        /// <summary>The goo as a T: the goo itself, a new T goo cast from it (a wrapper keeps the goo), its own CastTo, or its plain value.</summary>
        internal static bool TryCast<T>(IGH_Goo goo, out T value)
        {
            value = default(T);
            if (goo == null) return false;
            if (goo is T t) { value = t; return true; }
            if (typeof(IGH_Goo).IsAssignableFrom(typeof(T)) && !typeof(T).IsAbstract && typeof(T).GetConstructor(Type.EmptyTypes) != null)
            {
                var inst = (IGH_Goo)Activator.CreateInstance(typeof(T));
                if (inst.CastFrom(goo)) { value = (T)inst; return true; }
                inst = (IGH_Goo)Activator.CreateInstance(typeof(T));
                if (goo.ScriptVariable() != null && inst.CastFrom(goo.ScriptVariable())) { value = (T)inst; return true; }
            }
            if (goo.CastTo(out T c)) { value = c; return true; }
            if (goo.ScriptVariable() is T s) { value = s; return true; }
            if (TryConvert(goo, typeof(T), out var r)) { value = (T)r; return true; }
            return false;
        }
    }
}
