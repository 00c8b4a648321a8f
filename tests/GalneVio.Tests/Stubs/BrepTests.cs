// Rules of the RhinoCommon stand-in's Brep (issue 5): topology, joins, containment and sections the jobs rest on.
using System;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Xunit;

namespace GalneVio.Tests.Stubs
{
    public class BrepTests
    {
        static Curve Rectangle(double x0, double y0, double x1, double y1) =>
            new PolylineCurve(new[] { new Point3d(x0, y0, 0), new Point3d(x1, y0, 0), new Point3d(x1, y1, 0), new Point3d(x0, y1, 0), new Point3d(x0, y0, 0) });

        // As Polyline To Sheet builds it: the polyline's corner filleted, the path offset by the thickness into a
        // closed profile of lines and arcs, extruded to the depth, capped and joined.
        static Brep LPlate(double radius, double thickness, double depth)
        {
            var legs = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(40, 0, 0), new Point3d(40, 30, 0) }).DuplicateSegments();
            Arc fillet = Curve.CreateFillet(legs[0], legs[1], radius, legs[0].Domain.Max, legs[1].Domain.Min);
            var path = new PolyCurve();
            path.Append(legs[0].Trim(CurveEnd.End, radius));
            path.Append(fillet);
            path.Append(legs[1].Trim(CurveEnd.Start, radius));
            Curve offset = path.Offset(Plane.WorldXY, thickness, 1e-6, CurveOffsetCornerStyle.None)[0];
            Curve profile = Curve.JoinCurves(new[] { path, offset, new LineCurve(path.PointAtStart, offset.PointAtStart), new LineCurve(path.PointAtEnd, offset.PointAtEnd) }, 1e-6)[0];
            return Extrusion.Create(profile, depth, true).ToBrep();
        }

        [Fact]
        public void LPlate_IsOneClosedSolidOfPlanesAndCylinders_WithExactAreaAndVolume()
        {
            double r = 2, t = 1, depth = 20;
            Brep b = LPlate(r, t, depth);

            Assert.True(b.IsSolid && b.IsValid);
            Assert.Equal(BrepSolidOrientation.Outward, b.SolidOrientation);
            Assert.Equal(10, b.Faces.Count);
            Assert.Equal(8, b.Faces.Count(f => f.IsPlanar(1e-6)));
            var radii = b.Faces.Where(f => f.TryGetFiniteCylinder(out _, 1e-6)).Select(f => { f.TryGetFiniteCylinder(out Cylinder c, 1e-6); return c.Radius; }).OrderBy(x => x);
            Assert.Equal(new[] { r, r + t }, radii.Select(x => Math.Round(x, 9)));
            Assert.All(b.Edges, e => Assert.Equal(EdgeAdjacency.Interior, e.Valence));
            Assert.All(b.Edges, e => Assert.Equal(2, e.AdjacentFaces().Distinct().Count()));

            double legs = (40 - r) + (30 - r), profileArea = legs * t + Math.PI * ((r + t) * (r + t) - r * r) / 4;
            double perimeter = 2 * legs + Math.PI * (2 * r + t) / 2 + 2 * t;
            Assert.Equal(profileArea * depth, b.GetVolume(), 9);
            Assert.Equal(profileArea * depth, VolumeMassProperties.Compute(b).Volume, 9);
            Assert.Equal(perimeter * depth + 2 * profileArea, AreaMassProperties.Compute(b).Area, 9);
        }

    }
}
