/*
 * Represents a curved bend face and keeps its bend data: a bend id, a signed angle, an Up/Down
 * direction, a local radius and a fitted cylinder. The copy constructor duplicates that state,
 * including the cached radius, when the source node is already a BendableFace. GetBendRadius works
 * out the radius lazily. It uses any stored cylinder first, then TryGetFiniteCylinder at growing
 * tolerances, then a circle through a mid iso curve, and throws if none gives an in-range radius.
 * DetermineDirection measures the signed angle from flange normals or from the face's own normals,
 * checks it against the face's measured sweep, and then applies the group id's sign.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Resources;
using Common;
using Nesting;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes.Enums;

namespace GalneVio.Core.FaceNodes
{
    internal abstract class BendableFace : UnrollableFace
    {
        /// <summary>
        /// Set only after DetermineDirection completes; if CheckWrapAroundAngle throws it stays
        /// false, so the next call repeats the whole measurement.
        /// </summary>
        private bool _determined;

        /// <summary>
        /// Filled on first access by AdjacentFlanges; nothing in this class clears it, so it keeps
        /// the neighbours seen at that first access.
        /// </summary>
        private List<FlangeFace>? adjacentFlanges;
        /// <summary>
        /// Cache for GetFaceBoundaryCurves, cleared by ApplyTransform.
        /// </summary>
        private List<Curve>? faceBoundaryCurves;

        // Cache the representative radius so unroll code does not repeatedly
        // re-inspect the same BRep face.
        private bool radiusSet;
        private double radius;

        private BendDirection direction;
        private double bendAngle;
        private Cylinder radiusCylinder;
        private Guid bendId = Guid.Empty;
        /// <summary>
        /// Stays -1 until SetLocalBendRadius or the copy constructor assigns it.
        /// </summary>
        private double localBendRadius = -1d;

        public BendableFace(FaceNode fn) : base(fn)
        {
            // Only a BendableFace source carries bend data. The radius fields are copied directly,
            // so a radius already fitted or set is not fitted again.
            if (fn is BendableFace bendableFace)
            {
                SetBendDirection(bendableFace.GetBendDirection());
                SetBendAngle(bendableFace.GetBendAngle());
                SetBendId(bendableFace.GetBendId());
                SetLocalBendRadius(bendableFace.GetLocalBendRadius());
                SetBendCylinder(bendableFace.GetBendCylinder());
                radius = bendableFace.radius;
                radiusSet = bendableFace.radiusSet;
            }
        }

        public Guid GetBendId()
        {
            return bendId;
        }

        public void SetBendId(Guid id)
        {
            bendId = id;
        }

        /// <summary>The bend this face belongs to (shared by the faces of one bend).</summary>
        public Guid GetBendGroupId() => GetBendId();

        public BendDirection GetBendDirection()
        {
            return direction;
        }

        protected void SetBendDirection(BendDirection value)
        {
            direction = value;
        }

        public double GetBendAngle()
        {
            return bendAngle;
        }

        protected void SetBendAngle(double value)
        {
            bendAngle = value;
        }

        public double GetLocalBendRadius()
        {
            return localBendRadius;
        }

        public void SetLocalBendRadius(double value)
        {
            localBendRadius = value;
        }

        public Cylinder GetBendCylinder()
        {
            return radiusCylinder;
        }

        protected void SetBendCylinder(Cylinder cylinder)
        {
            radiusCylinder = cylinder;
        }

        /// <summary>
        /// If calculateRadius throws, radiusSet stays false and the next call tries the fit again.
        /// </summary>
        public double GetBendRadius()
        {
            if (!radiusSet)
            {
                calculateRadius();
                radiusSet = true;
            }
            return radius;
        }

        internal void SetBendRadius(double r)
        {
            radius = r;
            radiusSet = true;
        }

        /// <summary>
        /// Built on first access from GetAdjacentFaces, keeping only FlangeFace neighbours in their
        /// original order.
        /// </summary>
        protected List<FlangeFace> AdjacentFlanges
        {
            get
            {
                if (adjacentFlanges is null)
                {
                    adjacentFlanges = new List<FlangeFace>();
                    foreach (var a in GetAdjacentFaces())
                    {
                        if (a is FlangeFace r)
                        {
                            adjacentFlanges.Add(r);
                        }
                    }
                }
                return adjacentFlanges;
            }
        }

        /// <summary>
        /// Only a valid cylinder is moved. Its base plane is transformed and the cylinder rebuilt
        /// with the same radius. Height1 and Height2 are then restored, so an axial extent such as
        /// -5 to 5 survives even when it does not start at 0. The cached radius value is left as it
        /// is.
        /// </summary>
        public override void ApplyTransform(Transform xForm)
        {
            if (radiusCylinder.IsValid)
            {
                var plane = radiusCylinder.BasePlane;
                plane.Transform(xForm);
                var r = radiusCylinder.Radius;
                var h1 = radiusCylinder.Height1;
                var h2 = radiusCylinder.Height2;

                radiusCylinder = new Cylinder(new Circle(plane, r), h2 - h1);
                radiusCylinder.Height1 = h1;
                radiusCylinder.Height2 = h2;
            }
            // Boundary curves are recomputed after a transform.
            faceBoundaryCurves = null;
        }

        /// <summary>
        /// Keeps the curves of edges for which IsBelowLimit holds at the angle step, in edge order;
        /// CheckWrapAroundAngle needs exactly two of them.
        /// </summary>
        public List<Curve> GetFaceBoundaryCurves()
        {
            if (faceBoundaryCurves is null)
            {
                var limit = UnitSettings.AngleStep();
                faceBoundaryCurves = new List<Curve>(GetEdges().Count);
                foreach (var t in GetEdges())
                {
                    if (t.IsBelowLimit(limit))
                    {
                        faceBoundaryCurves.Add(t.GetCurve());
                    }
                }
            }
            return faceBoundaryCurves;
        }

        /// <summary>
        /// Tries the base tolerance times 1, 10, 100, 1000 and 10000 in turn. A fit that succeeds
        /// with a radius outside the degenerate range still overwrites the stored cylinder and
        /// radius, and the loop moves on. Exceptions from a fit are kept, and the last one's
        /// message is appended to the final error.
        /// </summary>
        private void calculateRadius()
        {
            if (this.radiusCylinder.IsValid)
            {
                radius = radiusCylinder.Radius;
                return;
            }

            var baseTolerance = UnitSettings.AbsoluteTolerance();
            var multiplier = new[] { 1d, 10d, 100d, 1000d, 10000d };
            Exception? lastException = null;
            foreach (var m in multiplier)
            {
                var t = baseTolerance * m;
                try
                {
                    if (TryGetCylinder(t) && UnitSettings.IsWithinDegenerateRange(radius))
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    lastException = ex;
                }
            }

            // Last resort: fit a circle through the iso curve along the more curved direction.
            var axis = FaceShape.GetCurvatureDirection(GetBrepFace().UnderlyingSurface());
            if (axis.HasValue)
            {
                // TryGetIsoCylinder throws ArgumentException for an out-of-range radius; it is not
                // caught here and reaches the caller of GetBendRadius.
                FaceShape.TryGetIsoCylinder(GetBrepFace().UnderlyingSurface(), axis.Value, out var cyl);
                if (UnitSettings.IsWithinDegenerateRange(cyl.Radius))
                {
                    radius = cyl.Radius;
                    SetBendCylinder(cyl);
                    return;
                }
            }

            // The message lists every tolerance tried; with a base tolerance of 0.001 that is
            // 0.001, 0.01, 0.1, 1 and 10.
            string message = string.Format(StringTable.GetString920(), GetIndex()) +
                StringTable.GetString921() +
                string.Join(StringTable.GetSeparatorString(), multiplier.Select(m => (baseTolerance * m).ToString(StringTable.GetString929()))) +
                StringTable.GetCachedString520();
            if (lastException != null)
            {
                message = message + StringTable.GetString922() + lastException.Message;
            }
            throw new InvalidDataException(message);
        }

        /// <summary>
        /// On success the fitted cylinder replaces the stored one and sets radius; the caller still
        /// has to check that radius is in range.
        /// </summary>
        private bool TryGetCylinder(double tolerance)
        {
            if (GetBrepFace().TryGetFiniteCylinder(out var c, tolerance))
            {
                SetBendCylinder(c);
                radius = c.Radius;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Steps run in order: measure, validate against the sweep, then sign by group. Group 0
        /// keeps the measured angle and direction. Group 1 negates the angle and swaps Up and Down,
        /// so +1.2 Up becomes -1.2 Down. Any other group gets Unknown, and its angle is left
        /// unchanged.
        /// </summary>
        public void DetermineDirection()
        {
            if (_determined)
            {
                return;
            }

            var (dir, radiRadi) = DetermineBendDirection(this);
            CheckWrapAroundAngle(radiRadi);

            switch (GetGroupId())
            {
                case 0:
                    SetBendDirection(dir);
                    SetBendAngle(radiRadi);
                    break;
                case 1:
                    SetBendAngle(radiRadi * -1d);
                    SetBendDirection(dir == BendDirection.Up ? BendDirection.Down : BendDirection.Up);
                    break;

                default:
                    SetBendDirection(BendDirection.Unknown);
                    break;
            }

            _determined = true;
        }

        /// <summary>
        /// With two FlangeFace neighbours, the angle is measured between their normals at the
        /// midpoint of the edge shared with the first flange. It is taken about that edge's
        /// tangent, oriented against the first flange, and a positive result means Up. Fewer than
        /// two flanges falls back to CalculateConstantAngle. An angle near π or exactly 0 does not
        /// fix a side, so the direction then comes from whether the flanges face apart, and the
        /// angle is forced to π or -π.
        /// </summary>
        private (BendDirection bendDirection, double radi) DetermineBendDirection(BendableFace me)
        {
            var flanges = new List<FlangeFace>(2);

            foreach (var f in me.GetAdjacentFaces())
            {
                if (f is FlangeFace flange)
                {
                    flanges.Add(flange);
                    if (flanges.Count == 2) { break; }
                }
            }

            if (flanges.Count != 2) { return CalculateConstantAngle(me); }

            var (fA, fB) = (flanges[0], flanges[1]);
            var commonEdge = me.GetEdge(fA);
            var domainVal = commonEdge.GetCurve().Domain.Mid;
            var me_tangent = commonEdge.GetCurve().TangentAt(domainVal);
            var me_midP = commonEdge.GetCurve().PointAt(domainVal);

            var flA_dir = SurfaceMath.FlangeNormalAt(fA, me_midP);
            var flB_dir = SurfaceMath.FlangeNormalAt(fB, me_midP);

            me_tangent = SurfaceMath.OrientNormalToFace(fA, me_tangent, flA_dir, me_midP);
            var radiRadi = SurfaceMath.SignedAngle(flA_dir, flB_dir, me_tangent);

            var dir = radiRadi > 0 ? BendDirection.Up : BendDirection.Down;

            if (SurfaceMath.IsNearPi(radiRadi) || radiRadi == 0)
            {
                dir = DetermineBendDirection(me, fB, me_midP, flA_dir, flB_dir);

                if (dir == BendDirection.Up) { radiRadi = System.Math.PI; }
                else { radiRadi = -System.Math.PI; }
            }

            return (dir, radiRadi);
        }

        /// <summary>
        /// Used when the face lacks two flange neighbours. It needs exactly two edges passing the
        /// angle-step filter and throws InvalidOperationException otherwise. It prefers the edge
        /// whose neighbour is a FlangeFace, else the first edge, and measures how far this face's
        /// own normal turns between the midpoints of the two edges. The sign and ±π rules are the
        /// same as in the two-flange case.
        /// </summary>
        private (BendDirection bendDirection, double radi) CalculateConstantAngle(BendableFace me)
        {
            var edges = me.GetEdges().Where(e => e.IsBelowLimit(UnitSettings.AngleStep())).ToList();
            if (edges.Count != 2)
            {
                throw new InvalidOperationException(
                    string.Format(StringTable.GetString923(), me.GetIndex()) +
                    string.Format(StringTable.GetString924(), edges.Count));
            }

            var flangeEdge = edges.FirstOrDefault(e => GetOtherFace(e, me) is FlangeFace) ?? edges[0];
            var otherEdge = ReferenceEquals(flangeEdge, edges[0]) ? edges[1] : edges[0];

            var domainVal = flangeEdge.GetCurve().Domain.Mid;
            var flA_tangent = flangeEdge.GetCurve().TangentAt(domainVal);
            var flA_point = flangeEdge.GetCurve().PointAt(domainVal);
            var me_nonCnEdg_pointer = otherEdge.GetCurve().PointAt(otherEdge.GetCurve().Domain.Mid);

            var flA_dir = SurfaceMath.FaceNormalAt(me.GetBrepFace(), flA_point);
            var me_dir = SurfaceMath.FaceNormalAt(me.GetBrepFace(), me_nonCnEdg_pointer);

            // The tangent is oriented against the face across the chosen edge, which is not a
            // flange when neither edge borders one.
            flA_tangent = SurfaceMath.OrientNormalToFace(GetOtherFace(flangeEdge, me), flA_tangent, flA_dir, flA_point);
            var radiRadi = SurfaceMath.SignedAngle(flA_dir, me_dir, flA_tangent);

            var dir = radiRadi > 0 ? BendDirection.Up : BendDirection.Down;
            if (SurfaceMath.IsNearPi(radiRadi) || radiRadi == 0)
            {
                dir = SurfaceMath.AreFacingApart(flA_point, flA_dir, me_nonCnEdg_pointer, me_dir) ? BendDirection.Up : BendDirection.Down;
                radiRadi = dir == BendDirection.Up ? System.Math.PI : -System.Math.PI;
            }

            return (dir, radiRadi);
        }

        /// <summary>
        /// Returns the first face unless it is face itself; if face matches neither side, the first
        /// face is still returned.
        /// </summary>
        private static FaceNode GetOtherFace(EdgeLink edge, FaceNode face)
        {
            if (!ReferenceEquals(edge.GetFirstFace(), face))
            {
                return edge.GetFirstFace();
            }
            return edge.GetSecondFace();
        }

        /// <summary>
        /// Returns silently when no cylinder fits, when there are not exactly two boundary curves,
        /// or when the sweep cannot be measured. It throws only when the face wraps past π by more
        /// than one angle step and that sweep also differs from |angle| by more than a step. A 270°
        /// sweep against a measured ±π/2 throws, while a 180° sweep never does.
        /// </summary>
        private void CheckWrapAroundAngle(double angle)
        {
            if (!FaceShape.TryFitCylinder(GetBrepFace(), UnitSettings.AbsoluteTolerance(), out var cylinder) || cylinder.Radius <= 0d)
            {
                return;
            }

            var curves = GetFaceBoundaryCurves();
            if (curves.Count != 2)
            {
                return;
            }

            var sweep = MeasureSweepAngle(cylinder, curves[0], curves[1]);
            if (double.IsNaN(sweep))
            {
                return;
            }

            if (sweep > System.Math.PI + UnitSettings.AngleStep()
                && System.Math.Abs(sweep - System.Math.Abs(angle)) > UnitSettings.AngleStep())
            {
                throw new InvalidDataException(
                    string.Format(StringTable.GetString925(), GetIndex(), sweep * 180d / System.Math.PI) +
                    string.Format(StringTable.GetString926(), System.Math.Abs(angle) * 180d / System.Math.PI) +
                    StringTable.GetString927());
            }
        }

        /// <summary>
        /// Returns the angle around the cylinder axis that the face covers between the midpoints of
        /// its two boundary curves. It returns NaN when the axis, a radial direction or the face
        /// point cannot be found. The face point nearest GetAnchor decides which of the two arcs is
        /// the face: if it is not inside the signed span from the first curve, the complement is
        /// used. A span of +90° with the face point at -45° therefore gives 270°.
        /// </summary>
        private double MeasureSweepAngle(Cylinder cylinder, Curve first, Curve second)
        {
            var origin = cylinder.BasePlane.Origin;
            var axis = cylinder.Axis;
            if (!axis.Unitize())
            {
                return double.NaN;
            }

            var firstDir = RadialDirection(first.PointAt(first.Domain.Mid), origin, axis);
            var secondDir = RadialDirection(second.PointAt(second.Domain.Mid), origin, axis);

            if (!GetBrepFace().ClosestPoint(GetAnchor(), out var u, out var v))
            {
                return double.NaN;
            }

            var insideDir = RadialDirection(GetBrepFace().PointAt(u, v), origin, axis);
            if (firstDir.IsZero || secondDir.IsZero || insideDir.IsZero)
            {
                return double.NaN;
            }

            var span = SurfaceMath.SignedAngle(firstDir, secondDir, axis);
            var toInside = SurfaceMath.SignedAngle(firstDir, insideDir, axis);
            var absSpan = System.Math.Abs(span);

            if (System.Math.Sign(toInside) != System.Math.Sign(span) || System.Math.Abs(toInside) > absSpan)
            {
                return (2d * System.Math.PI) - absSpan;
            }
            return absSpan;
        }

        /// <summary>
        /// Removes the axial component of point minus origin. A point on the axis gives a zero
        /// vector, which Unitize cannot scale and MeasureSweepAngle rejects through IsZero.
        /// </summary>
        private static Vector3d RadialDirection(Point3d point, Point3d origin, Vector3d axis)
        {
            var rel = point - origin;
            var radial = rel - (rel * axis * axis);
            radial.Unitize();
            return radial;
        }

        /// <summary>
        /// Breaks the ±π and 0 tie. It compares the first flange's normal at point with the second
        /// flange's normal at the midpoint of that flange's edge with this face, giving Up when
        /// AreFacingApart holds.
        /// </summary>
        private static BendDirection DetermineBendDirection(
            BendableFace me,
            FlangeFace flange,
            Point3d point,
            Vector3d flA_dir,
            Vector3d flB_dir)
        {
            var edge = me.GetEdge(flange);
            var edgeMid = edge.GetCurve().PointAt(edge.GetCurve().Domain.Mid);

            if (SurfaceMath.AreFacingApart(point, flA_dir, edgeMid, flB_dir))
            {
                return BendDirection.Up;
            }
            return BendDirection.Down;
        }

        /// <summary>
        /// Searches every edge of the flange's parent Brep, not only the flange's own edges, for
        /// curves with an end within radi of nonSptEdgPtr. Any curve that CurvesMatch pairs with
        /// referenceCurve at 0.1 is excluded. Each result pairs nonSptEdgPtr with a tangent turned
        /// to point away along its candidate curve.
        /// </summary>
        protected List<(Point3d, Vector3d)> GetEdgeTangents(
            Curve curve,
            FlangeFace f,
            Curve referenceCurve,
            Point3d nonSptEdgPtr,
            double radi)
        {
            var candidates = f.GetBrepFace().Brep.Edges
                .Select(edge => edge.EdgeCurve)
                .ToList()
                .Where(e => (e.PointAtStart.DistanceTo(nonSptEdgPtr) < radi ||
                             e.PointAtEnd.DistanceTo(nonSptEdgPtr) < radi) &&
                            !CurveUtilities.CurvesMatch(e, referenceCurve, 0.1, false))
                .ToList();

            var result = new List<(Point3d, Vector3d)>();

            foreach (var candidate in candidates)
            {

                candidate.ClosestPoint(nonSptEdgPtr, out var anchorT);
                var outerTV = candidate.TangentAt(anchorT);

                // The probe is stepped 2*radi along the tangent; if the curve still lies within
                // radi of it, the tangent runs along the curve and is flipped. With radi 1, the
                // probe sits 2 units from the point.
                var otTVAdj = nonSptEdgPtr + (outerTV * (radi * 2d));

                if (candidate.ClosestPoint(otTVAdj, out var otTVAdj_T)
                    && candidate.PointAt(otTVAdj_T).DistanceTo(otTVAdj) < radi)
                {
                    outerTV = -outerTV;
                }

                result.Add((nonSptEdgPtr, outerTV));
            }

            return result;
        }
    }
}
