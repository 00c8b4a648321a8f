// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// Not a true NURBS: the same exact pieces as the other curves (lines, arcs, cubic spans), which is all the
    /// callers make of it (ToNurbsCurve of lines, arcs, circles, polylines and curves; interpolated curves).
    /// Segment breaks are its kinks.
    /// </summary>
    public partial class NurbsCurve : Curve
    {
        internal NurbsCurve(Piece[] pieces) { P = pieces; }

        internal NurbsCurve MarkKinks()
        {
            var p = P.ToArray();
            for (int i = 0; i < p.Length; i++) p[i].Joint = i > 0 && IsKink(p[i - 1].G, p[i].G);
            P = p;
            return this;
        }

        // Factories for the value types' ToNurbsCurve (Line, Polyline, Arc, Circle).
        /// <summary>Domain 0..length.</summary>
        internal static NurbsCurve CreateLine(Point3d from, Point3d to) => new NurbsCurve(new[] { new Piece(new LineSeg(from, to), 0, from.DistanceTo(to), false) });
        /// <summary>Segment i on i..i+1.</summary>
        internal static NurbsCurve CreatePolyline(IEnumerable<Point3d> points) => new NurbsCurve(PolylineCurve.Pieces(points)).MarkKinks();
        /// <summary>Radius about plane.Origin from the plane's X axis counter-clockwise through angle radians; the domain is 0..angle.</summary>
        internal static NurbsCurve CreateArc(Plane plane, double radius, double angle) =>
            new NurbsCurve(new[] { new Piece(new ArcSeg(plane.Origin, plane.XAxis * radius, plane.YAxis * radius, 0, angle), 0, angle, false) });
    }
}
