/*
 * Builds solid Breps by offsetting geometry. OffsetBrepSolid copies the input and offsets each
 * face through OffsetFaceSolid. It adds side walls along naked edges via AddSideSurfaces, then
 * joins everything with JoinAndValidate, retrying face by face when the first join is not solid.
 * OffsetFaceSolid chooses its method by face type: radial scaling for cylinders, translation for
 * planes and a general face offset otherwise. ExtrudeOffsetProfile is separate: it closes a curve
 * and its offset into a profile and extrudes it. Failures surface as InvalidOperationException,
 * and unexpected exceptions are wrapped into one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Common;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace Nesting
{
    /// <summary>
    /// Provides functionality for extruding Brep objects with unified error handling.
    /// </summary>
    internal static class SolidOffsetBuilder
    {
        /// <summary>
        /// Offsets every face of a Brep and joins the results into a solid.
        /// </summary>
        /// <param name="brep">The Brep to be extruded.</param>
        /// <param name="thickness">The thickness of the extrusion.</param>
        /// <param name="tolerance">Not used.</param>
        /// <returns>The extruded Brep.</returns>
        /// <exception cref="ArgumentNullException">Thrown when brep is null.</exception>
        /// <exception cref="InvalidOperationException">Thrown when extrusion fails.</exception>
        public static Brep OffsetBrepSolid(Brep brep, double thickness, double tolerance)
        {
            if (brep == null)
                throw new ArgumentNullException(StringTable.BrepNullMessage());

            try
            {
                // Works on a copy. The copy's faces are offset, and the copy itself becomes one
                // shell of the joined result.
                Brep source = brep.DuplicateBrep();
                List<Brep> offsetFaces = new List<Brep>(source.Faces.Count + 1);
                List<Brep> sideSurfaces = new List<Brep>(source.Faces.Count * 4);
                List<List<Brep>> faceGroups = new List<List<Brep>>(source.Faces.Count);

                foreach (BrepFace face in source.Faces)
                {
                    // Passing −1 makes OffsetFaceSolid use its default tolerance, a tenth of the
                    // absolute tolerance.
                    Brep offsetFace = OffsetFaceSolid(face, thickness, -1);
                    offsetFaces.Add(offsetFace);

                    // Side walls are collected per face so they can go into the flat list for the
                    // first join and also into that face's group for the fallback.
                    List<Brep> sides = new List<Brep>();
                    AddSideSurfaces(face, offsetFace, sides);
                    sideSurfaces.AddRange(sides);

                    // Each group holds one face, its offset and its side walls, so it can be
                    // joined as a separate cell.
                    List<Brep> group = new List<Brep> { face.DuplicateFace(false), offsetFace };
                    group.AddRange(sides);
                    faceGroups.Add(group);
                }

                // This can only trigger when the Brep has no faces, since every face either adds
                // one entry or throws.
                if (offsetFaces.Count == 0)
                    throw new InvalidOperationException(StringTable.NoOffsetFacesMessage());

                // The first attempt joins the whole copy with every offset face and side wall in
                // one pass.
                List<Brep> allParts = new List<Brep>(offsetFaces.Count + sideSurfaces.Count + 1) { source };
                allParts.AddRange(offsetFaces);
                allParts.AddRange(sideSurfaces);

                Brep joined = JoinAndValidate(allParts);
                if (joined.IsSolid)
                    return joined;

                // In the fallback, each face group is joined on its own, keeping the raw parts
                // when that join returns null, and the pieces are then joined together. The
                // grouped result is returned only if it is solid; otherwise the first, open join
                // is returned.
                List<Brep> groupParts = new List<Brep>(faceGroups.Count);
                foreach (List<Brep> group in faceGroups)
                    groupParts.AddRange(Brep.JoinBreps(group, UnitSettings.AbsoluteTolerance()) ?? group.ToArray());

                Brep joinedGroups = JoinAndValidate(groupParts);
                return joinedGroups.IsSolid ? joinedGroups : joined;
            }
            catch (InvalidOperationException)
            {
                // InvalidOperationException from the steps above passes through unchanged so its
                // message is not wrapped twice. Any other exception is wrapped with the extrusion
                // failure prefix.
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(StringTable.ExtrusionFailedPrefix() + ex.Message, ex);
            }
        }

        /// <summary>
        /// Joins a collection of Breps and validates the result.
        /// </summary>
        /// <param name="breps">The Breps to join.</param>
        /// <returns>The joined and validated Brep.</returns>
        private static Brep JoinAndValidate(List<Brep> breps)
        {
            // Only the first joined piece is kept; when the parts join into several separate
            // Breps, the rest are dropped.
            Brep[] joined = Brep.JoinBreps(breps, UnitSettings.AbsoluteTolerance());
            if (joined == null || joined.Length == 0)
                throw new InvalidOperationException(StringTable.JoinFailedMessage());

            Brep result = joined[0];
            // Naked edges within tolerance are merged, and an invalid result gets a repair
            // attempt. The result is returned even if it is still invalid.
            result.JoinNakedEdges(UnitSettings.AbsoluteTolerance());
            if (!result.IsValid)
                result.Repair(UnitSettings.AbsoluteTolerance());

            return result;
        }

        /// <summary>
        /// Expands a BrepFace boundary into a solid using geometric analysis.
        /// </summary>
        /// <param name="face">The BrepFace to expand.</param>
        /// <param name="distance">The expansion distance.</param>
        /// <param name="tolerance">The tolerance for geometric operations.</param>
        /// <returns>An expanded Brep with face boundary expanded perpendicular to surface.</returns>
        /// <exception cref="ArgumentNullException">Thrown when face is null.</exception>
        /// <exception cref="InvalidOperationException">Thrown when expansion geometry creation fails.</exception>
        public static Brep OffsetFaceSolid(BrepFace face, double distance, double tolerance = -1d)
        {
            if (face == null)
                throw new ArgumentNullException(StringTable.FaceParameterName(), StringTable.FaceNullMessage());

            // A negative tolerance selects a tenth of the absolute tolerance, which is tighter
            // than the joins that use the full value.
            tolerance = tolerance < 0 ? UnitSettings.AbsoluteTolerance() / 10d : tolerance;

            try
            {
                // The face is duplicated into a one-face Brep so each branch works on this face
                // alone. AddSideSurfaces later reads the returned Brep's first face.
                Brep faceBrep = face.DuplicateFace(false);
                if (faceBrep == null || faceBrep.Faces.Count == 0)
                    throw new InvalidOperationException(string.Format(StringTable.DuplicateFaceFailedFormat(), face.FaceIndex));

                BrepFace workFace = faceBrep.Faces[0];

                // A cylindrical face is offset by scaling the copy about the cylinder's base
                // plane, with factor 1 in that plane's Z direction.
                if (workFace.TryGetFiniteCylinder(out Cylinder cylinder, tolerance))
                {
                    Brep scaled = workFace.Brep.DuplicateBrep();
                    if (scaled == null)
                        throw new InvalidOperationException(StringTable.CylinderDuplicateFailedMessage());

                    // Position and normal are sampled at surface parameters (0.5, 0.5) to find
                    // which way the face's normal points relative to the axis.
                    Point3d midPoint = workFace.PointAt(0.5d, 0.5d);
                    Vector3d midNormal = workFace.NormalAt(0.5d, 0.5d);

                    Vector3d axis = cylinder.Axis;
                    axis.Unitize();
                    // Removing the axial component of the vector from the base origin leaves the
                    // radial direction toward the sampled point.
                    Vector3d toMid = midPoint - cylinder.BasePlane.Origin;
                    Vector3d alongAxis = Vector3d.Multiply(toMid, axis) * axis;
                    Vector3d radial = toMid - alongAxis;
                    radial.Unitize();

                    // If the normal points away from the axis, a positive distance grows the
                    // radius; otherwise it shrinks it. Example: radius 10 and distance 2 give
                    // factor 12/10 = 1.2 with an outward normal, and 8/10 = 0.8 with an inward
                    // one.
                    double signedDistance = Vector3d.Multiply(midNormal, radial) > 0 ? distance : -distance;
                    double factor = (cylinder.Radius + signedDistance) / cylinder.Radius;
                    scaled.Transform(Transform.Scale(cylinder.BasePlane, factor, factor, 1d));

                    return scaled;
                }
                else if (workFace.IsPlanar(tolerance))
                {
                    // A planar face is moved along its unit normal by distance. FaceNormalAt
                    // returns a zero vector on failure, which Unitize rejects.
                    Vector3d normal = SurfaceMath.FaceNormalAt(workFace, workFace.PointAt(0.5d, 0.5d));
                    if (!normal.Unitize())
                        throw new InvalidOperationException(StringTable.PlanarNormalFailedMessage());

                    Brep moved = workFace.Brep.DuplicateBrep();
                    if (moved == null)
                        throw new InvalidOperationException(StringTable.PlanarDuplicateFailedMessage());

                    moved.Transform(Transform.Translation(normal * distance));
                    if (!moved.IsValid)
                        throw new InvalidOperationException(StringTable.TranslatedBrepInvalidMessage());

                    return moved;
                }
                else
                {
                    // Other surfaces use Rhino's face offset, one-sided and without making a
                    // solid. The result's faces are then shrunk to their trimmed extents.
                    Brep offset = Brep.CreateFromOffsetFace(workFace, distance, tolerance, false, false);
                    if (offset == null || offset.Faces.Count == 0)
                        throw new InvalidOperationException(string.Format(StringTable.OffsetFaceFailedFormat(), face.FaceIndex));

                    if (offset.Faces.Count > 0)
                        offset.Faces.ShrinkFaces();

                    return offset;
                }
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (ArgumentNullException)
            {
                throw;
            }
            catch (ArgumentException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The three exception types caught above are rethrown as they are; only other
                // exceptions are wrapped with the face index and message.
                throw new InvalidOperationException(string.Format(StringTable.FaceOffsetErrorFormat(), face.FaceIndex, ex.Message), ex);
            }
        }

        /// <summary>
        /// Creates a Brep from a curve by offsetting it and extruding along the specified direction.
        /// </summary>
        /// <param name="curve">The first curve.</param>
        /// <param name="distance">The offset distance.</param>
        /// <param name="plane">The plane containing the curves.</param>
        /// <param name="extrusionLength">The extrusion length.</param>
        /// <returns>The resulting Brep.</returns>
        public static Brep ExtrudeOffsetProfile(Curve curve, double distance, Plane plane, double extrusionLength)
        {
            // The curve is offset in the plane without corner treatment, and only the first result
            // is used.
            Curve offset = curve.Offset(plane, distance, UnitSettings.AbsoluteTolerance(), CurveOffsetCornerStyle.None)?.FirstOrDefault();
            if (offset == null || !offset.IsValid)
                throw new InvalidOperationException(StringTable.CurveOffsetFailedMessage());

            Point3d curveStart = curve.PointAtStart;
            Point3d offsetStart = offset.PointAtStart;
            // Straight connectors join start to start and end to end, so the curve, its offset and
            // the two connectors can form one closed loop.
            NurbsCurve startConnector = new Line(curveStart, offsetStart).ToNurbsCurve();

            Point3d curveEnd = curve.PointAtEnd;
            Point3d offsetEnd = offset.PointAtEnd;
            NurbsCurve endConnector = new Line(curveEnd, offsetEnd).ToNurbsCurve();

            List<Curve> profileParts = new List<Curve> { curve, offset, startConnector, endConnector };
            // The first curve from JoinCurves must be closed, otherwise the profile is rejected.
            Curve profile = Curve.JoinCurves(profileParts, UnitSettings.AbsoluteTolerance())?.FirstOrDefault();
            if (profile == null || !profile.IsClosed)
                throw new InvalidOperationException(StringTable.ProfileNotClosedMessage());

            if (!profile.IsPlanar())
                throw new InvalidOperationException(StringTable.ProfileNotPlanarMessage());

            // The closed planar profile is extruded by extrusionLength with caps on.
            Extrusion extrusion = Extrusion.Create(profile, extrusionLength, true);
            return extrusion?.ToBrep() ?? throw new InvalidOperationException(StringTable.ExtrusionToBrepFailedMessage());
        }

        /// <summary>
        /// Creates surface connections between corresponding edges of two Breps.
        /// </summary>
        private static void AddSideSurfaces(BrepFace face, Brep offsetBrep, List<Brep> sides)
        {
            BrepLoopList faceLoops = face.Loops;
            BrepLoopList offsetLoops = offsetBrep.Faces[0].Loops;
            // Loops are paired by index up to the smaller loop count, and only outer and inner
            // loops get walls.
            int loopCount = Math.Min(faceLoops.Count, offsetLoops.Count);

            for (int loopIndex = 0; loopIndex < loopCount; loopIndex++)
            {
                BrepLoop loop = faceLoops[loopIndex];
                if (loop.LoopType != BrepLoopType.Outer && loop.LoopType != BrepLoopType.Inner)
                    continue;

                List<Curve> faceCurves = GetLoopCurves(loop);
                List<Curve> offsetCurves = GetLoopCurves(offsetLoops[loopIndex]);

                // A loop pair whose curve counts differ is skipped entirely, since curves are
                // matched purely by position.
                if (faceCurves.Count != offsetCurves.Count)
                    continue;

                for (int curveIndex = 0; curveIndex < faceCurves.Count; curveIndex++)
                {
                    bool skip;
                    // Takes the edge of the curveIndex-th trim that has an edge. GetLoopCurves
                    // uses the same filtering, so edge and curve indices line up.
                    BrepEdge edge = loop.Trims.Where(t => t.Edge != null).ElementAt(curveIndex).Edge;
                    if (edge == null)
                        skip = true;
                    else
                        skip = edge.Valence != EdgeAdjacency.Naked;

                    // Only naked edges get a wall. face belongs to the copied source Brep, so an
                    // edge shared with a neighbouring face is not naked and gets no wall.
                    if (skip)
                        continue;

                    Brep side = CreateSideSurface(faceCurves[curveIndex], offsetCurves[curveIndex]);
                    // A side that cannot be built is left out rather than failing the whole
                    // offset.
                    if (side != null)
                        sides.Add(side);
                }
            }
        }

        /// <summary>
        /// Extracts curves from a Brep loop, adjusting for trim orientation.
        /// </summary>
        private static List<Curve> GetLoopCurves(BrepLoop loop)
        {
            List<Curve> curves = new List<Curve>(loop.Trims.Count);

            foreach (BrepTrim trim in loop.Trims)
            {
                BrepEdge edge = trim.Edge;
                // Trims without an edge are skipped, so the list can be shorter than the trim
                // count.
                if (edge == null)
                    continue;

                Curve curve = edge.DuplicateCurve();
                // Edge curves are reversed where the trim runs against the edge, so each list
                // follows its loop's direction.
                if (trim.IsReversed())
                    curve.Reverse();

                curves.Add(curve);
            }

            return curves;
        }

        /// <summary>
        /// Creates a surface between two curves using loft or ruled surface.
        /// </summary>
        private static Brep CreateSideSurface(Curve first, Curve second)
        {
            // A ruled surface is tried first. If it is null or invalid, a straight loft of the two
            // curves is the fallback, and null is returned when both fail.
            NurbsSurface ruled = NurbsSurface.CreateRuledSurface(first, second);
            if (ruled != null && ruled.IsValid)
                return ruled.ToBrep();

            Brep[] lofts = Brep.CreateFromLoft(new[] { first, second }, Point3d.Unset, Point3d.Unset, LoftType.Straight, false);
            return lofts != null && lofts.Length > 0 ? lofts[0] : null;
        }
    }
}
