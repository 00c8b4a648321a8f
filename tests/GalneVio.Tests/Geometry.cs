using Grasshopper.Kernel;
using Rhino.Geometry;

namespace GalneVio.Tests
{
    /// <summary>Shared test geometry: bent polylines, the sheets and solids built from them, and a surface model.</summary>
    public static class Geometry
    {
        /// <summary>
        /// Component GUIDs the tests emit by; they must match the plug-in's ComponentGuid values.
        /// </summary>
        public const string PolylineToSheet = "7DB3C47C-2A74-480D-B334-C26C3E790428";
        public const string SheetInfo = "DE194124-5030-498A-BF9D-41AFE13C2788";

        /// <summary>An L profile: flange legs of 100 and 60 with one 90-degree corner, in world XY.</summary>
        public static PolylineCurve LPolyline() =>
            new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(100, 0, 0), new Point3d(100, 60, 0) });

        /// <summary>A U profile: three legs, two 90-degree corners.</summary>
        public static PolylineCurve UPolyline() =>
            new PolylineCurve(new[] { new Point3d(0, 60, 0), new Point3d(0, 0, 0), new Point3d(100, 0, 0), new Point3d(100, 60, 0) });

        /// <summary>A plain plate, 100 x 50 and 2 thick, as a closed solid.</summary>
        public static Brep Plate() => Extrusion.Create(new PolylineCurve(new[] {
            new Point3d(0, 0, 0), new Point3d(100, 0, 0), new Point3d(100, 50, 0), new Point3d(0, 50, 0), new Point3d(0, 0, 0) }), 2, true).ToBrep();

        /// <summary>The sheet that Polyline To Sheet makes from the profile (thickness 2, bend radius 2, depth 50).</summary>
        public static Nesting.Sheet SheetOf(Curve profile)
        {
            // Solving the new document builds the sheet, which is read from output 0.
            var pts = SheetFrom(profile);
            Host.Solve(pts);
            return Host.Out1<Nesting.Sheet>(pts, 0);
        }

        /// <summary>Polyline To Sheet on a profile (thickness 2, bend radius 2, depth 50), in a new document.</summary>
        public static IGH_Component SheetFrom(Curve profile, double thickness = 2, double radius = 2, double depth = 50)
        {
            var pts = Host.Emit(PolylineToSheet);
            Host.Set(pts, 0, profile);
            Host.Set(pts, 1, thickness);
            Host.Set(pts, 2, radius);
            // Input 3 is not set and keeps the component's default.
            Host.Set(pts, 4, depth);
            return pts;
        }

        /// <summary>A component wired to the sheet output of <paramref name="source"/> in the same document.</summary>
        public static IGH_Component Downstream(IGH_Component source, string guid, int input = 0)
        {
            // Placed in the source's document, so the wire connects within one document and one
            // Solve covers both.
            var c = Host.Emit(guid, source.OnPingDocument());
            Host.Wire(source, 0, c, input);
            return c;
        }
    }
}
