/*
 * Builds flat surfaces that model a bend face as a sharp corner. BuildVirtualSharpFaces computes a
 * setback from the bend angle and radius and takes the first two boundary curves, turning them to
 * run the same way. It then casts rays from the tangents of the adjacent flange edges near each
 * curve end. Where those rays cross, the crossings are projected onto an offset line, and their
 * count picks the shape: exactly two give one loft through a middle line, split into two faces.
 * Otherwise each boundary is lofted to its own offset line. GetVirtualSharpFaces only delegates.
 */
namespace GalneVio.Core.FaceNodes;

internal class BendFace(FaceNode i) : BendableFace(i)
{
    public override global::GalneVio.Core.FaceNodes.Enums.FaceType GetFaceType()
    {
        return global::GalneVio.Core.FaceNodes.Enums.FaceType.Bend;
    }

    public List<global::Rhino.Geometry.Brep> BuildVirtualSharpFaces()
    {
        var list = new List<global::Rhino.Geometry.Brep>();
        var num = GetBendAngle();
        var num2 = GetBendRadius();
        // Setback length R·tan(θ/2), with θ folded to 2π−θ when it is above π so the tangent stays
        // positive; e.g. θ = π/2 or θ = 3π/2 with R = 2 both give 2·tan(π/4) = 2.
        var num3 = num > 3.1415926535897931 ? num2 * Math.Tan((6.2831853071795862 - num) / 2.0) : num2 * Math.Tan(num / 2.0);
        var axis = GetBendCylinder().Axis;
        axis.Unitize();
        var list2 = GetFaceBoundaryCurves();
        // Both boundary curves are needed below; with fewer, an empty list is returned.
        if (list2.Count < 2)
        {
            return list;
        }

        var curve = list2[0];
        // The second curve is copied so the reversals below leave the curve held in the boundary
        // list untouched.
        var curve2 = list2[1].DuplicateCurve();
        var vector3d = curve.TangentAtStart;
        var vector3d2 = curve2.TangentAtStart;
        // A negative dot product of the start tangents means the curves run opposite ways;
        // aligning them keeps the lofts below from twisting.
        if (vector3d * vector3d2 < 0.0)
        {
            curve2.Reverse();
        }

        // Tangent pairs are gathered at both ends of each boundary curve, each from the adjacent
        // flange nearest that end.
        var source = GetTangentsNearPoint(curve, curve.PointAtStart);
        var source2 = GetTangentsNearPoint(curve, curve.PointAtEnd);
        var source3 = GetTangentsNearPoint(curve2, curve2.PointAtStart);
        var source4 = GetTangentsNearPoint(curve2, curve2.PointAtEnd);
        var center = GetBendCylinder().Center;
        var axis2 = GetBendCylinder().Axis;
        axis2.Unitize();
        var point3d = (curve.PointAtStart + curve.PointAtEnd) / 2.0;
        var point3d2 = (curve2.PointAtStart + curve2.PointAtEnd) / 2.0;
        // Vectors from the cylinder center to each chord midpoint, with their axial part removed
        // on the next lines, give the radial directions of the two boundaries.
        var vector3d3 = point3d - center;
        var vector3d4 = point3d2 - center;
        var vector3d5 = vector3d3 - global::Rhino.Geometry.Vector3d.Multiply(axis2, vector3d3 * axis2);
        var vector3d6 = vector3d4 - global::Rhino.Geometry.Vector3d.Multiply(axis2, vector3d4 * axis2);
        vector3d5.Unitize();
        vector3d6.Unitize();
        // Crossing the axis with a radial direction gives the direction tangent to the cylinder at
        // that boundary.
        var vector3d7 = global::Rhino.Geometry.Vector3d.CrossProduct(axis2, vector3d5);
        var vector3d8 = global::Rhino.Geometry.Vector3d.CrossProduct(axis2, vector3d6);
        vector3d7.Unitize();
        vector3d8.Unitize();
        var vector3d9 = point3d2 - point3d;
        vector3d9.Unitize();
        // The tangents are flipped so the first points toward the second boundary's midpoint and
        // the second points back toward the first, so both lead into the bend.
        if (vector3d7 * vector3d9 < 0.0)
        {
            vector3d7 = -vector3d7;
        }

        if (vector3d8 * vector3d9 > 0.0)
        {
            vector3d8 = -vector3d8;
        }

        // A downward bend reverses both directions.
        if (GetBendDirection() == global::GalneVio.Core.FaceNodes.Enums.BendDirection.Down)
        {
            vector3d7.Reverse();
            vector3d8.Reverse();
        }

        // Each tangent pair becomes a ray segment scaled by twice the bend radius, see AddRays.
        var list3 = new List<global::Rhino.Geometry.Line>();
        AddRays(list3, source);
        AddRays(list3, source2);
        AddRays(list3, source3);
        AddRays(list3, source4);
        // The first boundary's chord, shifted by the setback along its tangent; ray crossings are
        // projected onto this line, and it is also the loft target in the fallback branch.
        var item =
            new global::Rhino.Geometry.Line(curve.PointAtStart + (vector3d7 * num3), curve.PointAtEnd + (vector3d7 * num3));
        // The bend radius is passed as the intersection tolerance.
        var list4 = FindRayIntersections(list3, GetBendRadius(), item);
        global::Rhino.Geometry.Brep brep = null;
        global::Rhino.Geometry.Brep brep2 = null;
        // Only exactly two projected crossings define the middle line; any other count, including
        // repeats from several ray pairs meeting at one spot, falls to the else branch.
        if (list4.Count == 2)
        {
            global::Rhino.Geometry.Curve curve3 =
                new global::Rhino.Geometry.Line(list4[0], list4[1]).ToNurbsCurve();
            var vector3d10 = curve.TangentAtStart;
            // The middle line and the second curve are turned to follow the first curve's
            // direction so the three-curve straight loft does not twist.
            if (curve3.TangentAtStart * vector3d10 < 0.0)
            {
                curve3.Reverse();
            }

            if (curve2.TangentAtStart * vector3d10 < 0.0)
            {
                curve2.Reverse();
            }

            var array = global::Rhino.Geometry.Brep.CreateFromLoft(new[]
            {
                curve, curve3, curve2
            }, global::Rhino.Geometry.Point3d.Unset, global::Rhino.Geometry.Point3d.Unset,
                global::Rhino.Geometry.LoftType.Straight, false);
            // Only the first loft result is used; a null or empty result leaves brep null.
            if (array != null && array.Length != 0 && array[0] != null)
            {
                brep = array[0];
            }

            if (brep != null)
            {
                brep.Faces.ToList<global::Rhino.Geometry.BrepFace>();
            }

            // The straight loft creases at the middle line; splitting at that kink yields two
            // faces, which are copied into two separate breps. If the split does not give exactly
            // two faces, the single loft brep is returned alone.
            brep?.Faces.SplitKinkyFaces();
            if (brep is { Faces.Count: 2 })
            {
                var item2 = brep.Faces[0].DuplicateFace(false);
                var item3 = brep.Faces[1].DuplicateFace(false);
                brep = item2;
                brep2 = item3;
            }
        }
        else
        {
            // Fallback: each boundary is lofted to its own line, offset by the setback along its
            // tangent, giving up to two independent strips.
            var array2 = global::Rhino.Geometry.Brep.CreateFromLoft(new global::Rhino.Geometry.Curve[]
            {
                curve, item.ToNurbsCurve()
            }, global::Rhino.Geometry.Point3d.Unset, global::Rhino.Geometry.Point3d.Unset,
                global::Rhino.Geometry.LoftType.Straight, false);
            if (array2 != null && array2.Length != 0 && array2[0] != null)
            {
                brep = array2[0];
            }

            global::Rhino.Geometry.NurbsCurve nurbsCurve =
                new global::Rhino.Geometry.Line(curve2.PointAtStart + (vector3d8 * num3),
                    curve2.PointAtEnd + (vector3d8 * num3)).ToNurbsCurve();
            var array3 = global::Rhino.Geometry.Brep.CreateFromLoft(new global::Rhino.Geometry.Curve[]
            {
                curve2, nurbsCurve
            }, global::Rhino.Geometry.Point3d.Unset, global::Rhino.Geometry.Point3d.Unset,
                global::Rhino.Geometry.LoftType.Straight, false);
            if (array3 != null && array3.Length != 0 && array3[0] != null)
            {
                brep2 = array3[0];
            }
        }

        // Failed lofts are skipped, so the result holds zero, one or two breps.
        if (brep != null)
        {
            list.Add(brep);
        }

        if (brep2 != null)
        {
            list.Add(brep2);
        }

        return list;
    }

    public List<global::Rhino.Geometry.Brep> GetVirtualSharpFaces()
    {
        return BuildVirtualSharpFaces();
    }

    /// <summary>
    /// Picks the adjacent flange whose face lies closest to pt and fetches the edge it shares with
    /// this bend; GetEdge throws if there is none. It then hands that edge curve, with the model's
    /// absolute tolerance, to GetEdgeTangents.
    /// </summary>
    private IEnumerable<(global::Rhino.Geometry.Point3d W, global::Rhino.Geometry.Vector3d V)> GetTangentsNearPoint(
        global::Rhino.Geometry.Curve curve, global::Rhino.Geometry.Point3d pt)
    {
        var flangeFace = AdjacentFlanges.OrderBy(f => f.GetBrepFace().DuplicateFace(false).ClosestPoint(pt).DistanceTo(pt)).FirstOrDefault();
        var faceEdge = this.GetEdge(flangeFace);
        var item = faceEdge!.GetCurve();
        var tolerance = global::Common.UnitSettings.AbsoluteTolerance();
        return GetEdgeTangents(curve, flangeFace, item, pt, tolerance);
    }

    /// <summary>
    /// Appends, for each (W, V) pair, a segment from W to W + V·2R, where R is the bend radius; its
    /// length is 2R only when V is a unit vector.
    /// </summary>
    private void AddRays(List<global::Rhino.Geometry.Line> lines,
        IEnumerable<(global::Rhino.Geometry.Point3d W, global::Rhino.Geometry.Vector3d V)> pairs)
    {
        foreach (var valueTuple in pairs)
        {
            var item = valueTuple.W;
            var item2 = valueTuple.V;
            var item3 = new global::Rhino.Geometry.Line(item, item + (item2 * GetBendRadius() * 2.0));
            lines.Add(item3);
        }
    }

    /// <summary>
    /// Tests each unordered pair of rays once, since j starts after i. It keeps only point events,
    /// skipping overlaps, and projects each hit onto the infinite extension of bendLine. Four rays
    /// give six pairs, and nothing is deduplicated, so a spot hit by several pairs is added more
    /// than once.
    /// </summary>
    internal static List<global::Rhino.Geometry.Point3d> FindRayIntersections(IReadOnlyList<global::Rhino.Geometry.Line> rays,
        double tol, global::Rhino.Geometry.Line bendLine)
    {
        var list = new List<global::Rhino.Geometry.Point3d>();
        for (var i = 0; i < rays.Count; i++)
        {
            var rayCrv = rays[i].ToNurbsCurve();
            for (var j = i + 1; j < rays.Count; j++)
            {
                var rayCrv2 = rays[j].ToNurbsCurve();
                // tol serves as both the point tolerance and the overlap tolerance.
                var rayInt = global::Rhino.Geometry.Intersect.Intersection.CurveCurve(rayCrv, rayCrv2, tol, tol);
                if (rayInt == null)
                {
                    continue;
                }

                foreach (var intersectionEvent in rayInt)
                {
                    if (!intersectionEvent.IsPoint)
                    {
                        continue;
                    }

                    var pointA = intersectionEvent.PointA;
                    var item = bendLine.ClosestPoint(pointA, false);
                    list.Add(item);
                }
            }
        }

        return list;
    }
}
