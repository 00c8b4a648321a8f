// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>Area and area centroid, exact for planar and cylindrical faces bounded by lines and arcs.</summary>
    public partial class AreaMassProperties
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }

        AreaMassProperties(double area, Vector3d moment) { Area = area; Centroid = area != 0 ? Point3d.Origin + moment / area : Point3d.Unset; }

        public static AreaMassProperties Compute(Brep brep) =>
            brep == null ? null : new AreaMassProperties(brep.F.Sum(f => f.Chart.Area()), brep.F.Aggregate(Vector3d.Zero, (m, f) => m + f.Chart.Moment()));

        public static AreaMassProperties Compute(Brep brep, bool area, bool firstMoments, bool secondMoments, bool productMoments) => Compute(brep);

        /// <summary>A face (trimmed), or any other surface whole.</summary>
        public static AreaMassProperties Compute(Surface surface) =>
            surface is BrepFace f ? new AreaMassProperties(f.Chart.Area(), f.Chart.Moment()) : Compute(Brep.CreateFromSurface(surface));

        public static AreaMassProperties Compute(Surface surface, bool area, bool firstMoments, bool secondMoments, bool productMoments) => Compute(surface);

        /// <summary>The region inside a closed planar curve; null for an open or non-planar curve.</summary>
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed || !closedPlanarCurve.TryGetPlane(out Plane plane, Brep.Tol)) return null;
            var faces = Brep.CreatePlanarBreps(new[] { closedPlanarCurve }, Brep.Tol);
            return faces == null || faces.Length == 0 ? null : Compute(faces[0]);
        }
    }
}
