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

        [Fact]
        public void JoinBreps_JoinsCoincidentEdges_AndAFaceSplitBackIntoItsSolid()
        {
            Brep floor = Brep.CreatePlanarBreps(new[] { Rectangle(0, 0, 10, 10) }, 1e-6)[0];
            Brep wall = Brep.CreatePlanarBreps(new[] { new PolylineCurve(new[] { new Point3d(10, 0, 0), new Point3d(10, 10, 0), new Point3d(10, 10, 5), new Point3d(10, 0, 5), new Point3d(10, 0, 0) }) }, 1e-6)[0];
            Brep[] joined = Brep.JoinBreps(new[] { floor, wall }, 1e-6);
            Assert.Single(joined);
            var shared = joined[0].Edges.Single(e => e.Valence == EdgeAdjacency.Interior);
            Assert.Equal(new[] { 0, 1 }, shared.AdjacentFaces().OrderBy(i => i));
            Assert.NotEqual(joined[0].Trims[shared.TrimIndices()[0]].IsReversed(), joined[0].Trims[shared.TrimIndices()[1]].IsReversed());

            // a bend split along its axis joins back to the rest, whose edges it now meets only in part
            Brep plate = LPlate(2, 1, 20);
            BrepFace bend = plate.Faces.First(f => !f.IsPlanar(1e-6));
            bend.TryGetFiniteCylinder(out Cylinder cylinder, 1e-6);
            Point3d middle = bend.PointAt(bend.Domain(0).Mid, bend.Domain(1).Mid);
            Brep halves = bend.DuplicateFace(false).Faces[0].Split(new[] { new LineCurve(middle - 50 * cylinder.Axis, middle + 50 * cylinder.Axis) }, 1e-6);
            Brep rest = plate.DuplicateSubBrep(Enumerable.Range(0, plate.Faces.Count).Where(i => i != bend.FaceIndex));
            Brep rejoined = Brep.JoinBreps(new[] { rest, halves }, 1e-6).Single();
            Assert.Equal(11, rejoined.Faces.Count);
            Assert.True(rejoined.IsSolid);
            Assert.Equal(plate.GetVolume(), rejoined.GetVolume(), 9);
        }

        [Fact]
        public void CopiesKeepEdgeDirections_AndAnOffsetFlatSheetIsOneClosedSolid()
        {
            // three coplanar faces joined (130 x 40: 10 edges, 8 naked) as the Unroller flattens them
            var faces = new[] { Rectangle(0, 0, 40, 40), Rectangle(40, 0, 90, 40), Rectangle(90, 0, 130, 40) }.Select(r => Brep.CreatePlanarBreps(new[] { r }, 1e-6)[0]);
            Brep flat = Brep.JoinBreps(faces, 1e-6).Single();
            Assert.Equal(8, flat.Edges.Count(e => e.Valence == EdgeAdjacency.Naked));

            // R1: a face's copy keeps each edge's direction (face nodes hold single-face copies)
            for (int f = 0; f < 3; f++)
            {
                Brep copy = flat.Faces[f].DuplicateFace(false);
                foreach (int e in flat.Faces[f].AdjacentEdges())
                {
                    BrepEdge source = flat.Edges[e];
                    BrepEdge same = copy.Edges.Single(x => x.PointAt(x.Domain.Mid).DistanceTo(source.PointAt(source.Domain.Mid)) < 1e-9);
                    Assert.True(same.PointAtStart.DistanceTo(source.PointAtStart) < 1e-9);
                }
            }

            // R2 (Unroller "Thicken"): walls along the naked edges only, one closed solid
            Brep[] solid = Brep.CreateOffsetBrep(flat, -2, true, true, 1e-6, out _, out _);
            Assert.Single(solid);
            Assert.True(solid[0].IsSolid);
            Assert.Equal(3 + 3 + 8, solid[0].Faces.Count);
            Assert.Equal(130 * 40 * 2, solid[0].GetVolume(), 9);
        }

        [Fact]
        public void IsPointOnFace_TellsInsideOutsideHoleAndBoundary()
        {
            BrepFace face = Brep.CreatePlanarBreps(new[] { Rectangle(0, 0, 10, 10), Rectangle(4, 4, 6, 6) }, 1e-6)[0].Faces[0];
            PointFaceRelation At(double x, double y)
            {
                face.ClosestPoint(new Point3d(x, y, 0), out double u, out double v);
                return face.IsPointOnFace(u, v, 1e-6);
            }
            Assert.Equal(PointFaceRelation.Interior, At(2, 2));
            Assert.Equal(PointFaceRelation.Exterior, At(5, 5));
            Assert.Equal(PointFaceRelation.Boundary, At(4, 5));
            Assert.Equal(PointFaceRelation.Boundary, At(10, 3));
            Assert.Equal(96, face.Brep.GetArea(), 9);
        }

        [Fact]
        public void BrepPlane_CutsABoxIntoOneClosedSection()
        {
            Brep box = Extrusion.Create(Rectangle(0, 0, 10, 6), 4, true).ToBrep();
            double z = box.GetBoundingBox(true).Center.Z;
            Intersection.BrepPlane(box, new Plane(new Point3d(0, 0, z), Vector3d.ZAxis), 1e-6, out Curve[] level, out _);
            Intersection.BrepPlane(box, new Plane(new Point3d(3, 0, 0), Vector3d.XAxis), 1e-6, out Curve[] across, out _);
            Assert.True(level.Length == 1 && level[0].IsClosed);
            Assert.Equal(32, level[0].GetLength(), 9);
            Assert.True(across.Length == 1 && across[0].IsClosed);
            Assert.Equal(20, across[0].GetLength(), 9);
        }

        [Fact]
        public void BrepPlane_CutsBendsObliquelyInExactEllipseArcs()
        {
            // B12 (corner relief, BrepConverter.ValidateSeamSpacing): a tilted plane crossing the whole L plate and its
            // bend faces gives one closed section on the plane whose shadow along the depth is the profile's outline
            double r = 2, t = 1;
            Brep plate = LPlate(r, t, 20);
            var plane = new Plane(new Point3d(0, 0, -10), new Vector3d(0.1, 0.1, 1));
            Intersection.BrepPlane(plate, plane, 1e-6, out Curve[] section, out _);
            Assert.True(section.Length == 1 && section[0].IsClosed);
            for (int k = 0; k <= 200; k++)
            {
                Point3d p = section[0].PointAt(section[0].Domain.ParameterAt(k / 200.0));
                Assert.True(Math.Abs(plane.DistanceTo(p)) < 1e-9 && plate.ClosestPoint(p).DistanceTo(p) < 1e-9, $"{p} off the plane or the plate");
            }
            Curve shadow = section[0].DuplicateCurve();
            shadow.Transform(Transform.PlanarProjection(Plane.WorldXY));
            Assert.Equal(2 * ((40 - r) + (30 - r)) + Math.PI * (2 * r + t) / 2 + 2 * t, shadow.GetLength(), 9);
        }
    }
}
