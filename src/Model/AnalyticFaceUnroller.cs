/*
 * Turns one face node of a sheet model into flat geometry with tracked edge curves, or into a
 * failed result that records why. UnrollFace sends flanges to AnalyzeFlange, which maps the face
 * onto the world XY plane. It sends bendable faces to AnalyzeBend, which builds a cylinder frame
 * through TryBuildFrame, TryFindReferenceDirection and ComputeRadius and has FaceBrepBuilder
 * flatten the face. Both paths gather adjacent edge curves with CollectSegments, and caught
 * exceptions and detected failures go through CreateFallback, so callers get a result object
 * instead.
 */
using System.Linq;

namespace Model {
    internal class AnalyticFaceUnroller : Nesting.IUnrollOption {
        public string DisplayName => App.Resources.StringTable.GetString736();

        public Nesting.UnrollContext UnrollFace(GalneVio.Core.FaceNodes.FaceNode face, Nesting.BendParameters parameters) {
            // A node without a Brep face has nothing to flatten, so it fails with a message but no
            // fallback event.
            if (face == null || face.GetBrepFace() == null) {
                return new Nesting.UnrollContext {
                    Success = false,
                    ErrorMessage = App.Resources.StringTable.GetString737()
                };
            }

            // A default parameter set replaces a missing one, so later reads of
            // CollectTrackedEdges, Thickness and Compensation need no null check on parameters.
            if (parameters == null) {
                parameters = new Nesting.BendParameters();
            }

            // Flanges are tested before bendable faces, so a node that matched both types would
            // take the flange path.
            if (face is GalneVio.Core.FaceNodes.FlangeFace flange) {
                return this.AnalyzeFlange(flange, parameters);
            }

            if (face is GalneVio.Core.FaceNodes.BendableFace bendable) {
                return this.AnalyzeBend(bendable, parameters);
            }

            // Any other face type is reported as unsupported, and the message includes its runtime
            // type name.
            return CreateFallback(
                face,
                GalneVio.Core.Unroller.AnalyticFallbackReason.UnsupportedFaceType,
                App.Resources.StringTable.GetString738() + face.GetType().Name + App.Resources.StringTable.GetString739());
        }

        /// <summary>
        /// Flattens a flange by moving its plane onto world XY and then projecting curved flanges
        /// flat. Tracked edges get the same transforms, so their positions match the flat face. Any
        /// exception becomes an AnalyticException fallback.
        /// </summary>
        private Nesting.UnrollContext AnalyzeFlange(GalneVio.Core.FaceNodes.FlangeFace flange, Nesting.BendParameters parameters) {
            try {
                Rhino.Geometry.BrepFace brepFace = flange.GetBrepFace();
                Rhino.Geometry.Plane plane = flange.GetPlane();
                if (!plane.IsValid) {
                    return CreateFallback(
                        flange,
                        GalneVio.Core.Unroller.AnalyticFallbackReason.DegenerateFace,
                        string.Format(App.Resources.StringTable.GetString740(), flange.GetIndex()));
                }

                if (brepFace.OrientationIsReversed) {
                    // Negating the Y axis also negates the plane normal (X cross Y), so the
                    // mapping follows the face's reversed orientation.
                    plane = new Rhino.Geometry.Plane(plane.Origin, plane.XAxis, -plane.YAxis);
                }

                Rhino.Geometry.Transform toWorld = Rhino.Geometry.Transform.PlaneToPlane(plane, Rhino.Geometry.Plane.WorldXY);
                // The copy is transformed, so the model's own face is left as it was.
                Rhino.Geometry.Brep flat = brepFace.DuplicateFace(false);
                if (flat == null) {
                    throw new System.InvalidOperationException(App.Resources.StringTable.GetString741());
                }

                flat.Transform(toWorld);
                // A face that is not planar within the absolute tolerance is flattened onto XY by
                // projection after the move; it is not unrolled.
                bool isCurved = !brepFace.IsPlanar(Common.UnitSettings.AbsoluteTolerance());
                if (isCurved) {
                    flat.Transform(Rhino.Geometry.Transform.PlanarProjection(Rhino.Geometry.Plane.WorldXY));
                }

                // With edge tracking off the list is empty, so no curves are made and the
                // zero-count check below cannot trigger.
                System.Collections.Generic.List<Nesting.BendSegmentState> segments = parameters.CollectTrackedEdges ? CollectSegments(flange) : new System.Collections.Generic.List<Nesting.BendSegmentState>();
                var curves = new System.Collections.Generic.List<Rhino.Geometry.Curve>(segments.Count);
                var indexMap = new System.Collections.Generic.Dictionary<int, int>();
                for (int i = 0; i < segments.Count; i++) {
                    Nesting.BendSegmentState segment = segments[i];
                    Rhino.Geometry.Curve curve = segment.Centerline.DuplicateCurve();
                    curve.Transform(toWorld);
                    if (isCurved) {
                        curve.Transform(Rhino.Geometry.Transform.PlanarProjection(Rhino.Geometry.Plane.WorldXY));
                    }

                    // Edges shorter than tolerance after the transforms are dropped. indexMap maps
                    // each kept segment's Index to its slot in curves: for segments 0, 1 and 2
                    // with 1 dropped it holds {0:0, 2:1}.
                    if (curve.IsShort(Common.UnitSettings.AbsoluteTolerance())) {
                        continue;
                    }

                    indexMap[segment.Index] = curves.Count;
                    curves.Add(curve);
                }

                // Having tracked edges but keeping none means the flat result could not be linked
                // back to the model, so it is treated as a failure.
                if (segments.Count > 0 && curves.Count == 0) {
                    return CreateFallback(
                        flange,
                        GalneVio.Core.Unroller.AnalyticFallbackReason.AnalyticException,
                        string.Format(App.Resources.StringTable.GetString742(), flange.GetIndex(), segments.Count));
                }

                // A flange has no bend, so its K-factor is zero, and the metrics keep the
                // face-to-XY transform.
                return new Nesting.UnrollContext {
                    Success = true,
                    FlatFace = flat,
                    BoundaryCurves = curves.ToArray(),
                    FlangeEdges = segments,
                    EdgeIndexMap = indexMap,
                    KFactor = 0d,
                    Metrics = new Common.BendContext {
                        CachedInverse = toWorld
                    }
                };
            } catch (System.Exception ex) {
                return CreateFallback(
                    flange,
                    GalneVio.Core.Unroller.AnalyticFallbackReason.AnalyticException,
                    ex.Message);
            }
        }

        /// <summary>
        /// Flattens a bendable face around a cylinder frame. A frame that cannot be built is
        /// reported as CylinderDrift; exceptions, including the wrapped compensation errors from
        /// ComputeRadius, become AnalyticException fallbacks.
        /// </summary>
        private Nesting.UnrollContext AnalyzeBend(GalneVio.Core.FaceNodes.BendableFace bend, Nesting.BendParameters parameters) {
            try {
                Common.BendFrame frame;
                string error;
                if (!TryBuildFrame(bend, parameters, out frame, out error)) {
                    return CreateFallback(
                        bend,
                        GalneVio.Core.Unroller.AnalyticFallbackReason.CylinderDrift,
                        error);
                }

                // FaceBrepBuilder returns the flat Brep and a map from model edges to their flat
                // curves, and lookups in that map link tracked segments to output curves.
                Nesting.FaceBrepBuilder.BrepResult brepResult = Nesting.FaceBrepBuilder.BuildBrep(bend, frame, null);
                System.Collections.Generic.List<Nesting.BendSegmentState> segments = parameters.CollectTrackedEdges ? CollectSegments(bend) : new System.Collections.Generic.List<Nesting.BendSegmentState>();
                var curves = new System.Collections.Generic.List<Rhino.Geometry.Curve>(brepResult.GetCurveMap().Count);
                var indexMap = new System.Collections.Generic.Dictionary<int, int>();
                var added = new System.Collections.Generic.HashSet<Rhino.Geometry.Curve>();
                // Tracked segments come first, in segment order, so their indexMap slots follow
                // that order; a segment whose edge has no flat curve is skipped.
                foreach (Nesting.BendSegmentState segment in segments) {
                    if (segment?.Owner == null || !brepResult.GetCurveMap().TryGetValue(segment.Owner, out Rhino.Geometry.Curve curve)) {
                        continue;
                    }

                    indexMap[segment.Index] = curves.Count;
                    curves.Add(curve);
                    added.Add(curve);
                }

                // The other flat curves are appended afterwards, and the set keeps a curve already
                // added for a segment from appearing twice.
                foreach (System.Collections.Generic.KeyValuePair<Nesting.EdgeLink, Rhino.Geometry.Curve> entry in brepResult.GetCurveMap()) {
                    if (added.Add(entry.Value)) {
                        curves.Add(entry.Value);
                    }
                }

                // If edges were tracked but none matched a flat curve, the face fails, and the
                // message gives both the segment count and the map size.
                if (segments.Count > 0 && indexMap.Count == 0) {
                    return CreateFallback(
                        bend,
                        GalneVio.Core.Unroller.AnalyticFallbackReason.AnalyticException,
                        string.Format(App.Resources.StringTable.GetString743(), ((GalneVio.Core.FaceNodes.FaceNode)bend).GetIndex(), segments.Count) +
                        string.Format(App.Resources.StringTable.GetString744(), brepResult.GetCurveMap().Count));
                }

                // For a non-hem bend, ComputeRadius returns local radius + factor × thickness, so
                // the K-factor comes out as that factor. Example: local radius 2, thickness 1.5
                // and factor 0.4 give a frame radius of 2.6 and a K-factor of (2.6 − 2) / 1.5 =
                // 0.4. Hem radii come from a different path, and a zero radius or thickness gives
                // 0.
                return new Nesting.UnrollContext {
                    Success = true,
                    FlatFace = brepResult.GetBrep(),
                    BoundaryCurves = curves.ToArray(),
                    FlangeEdges = segments,
                    EdgeIndexMap = indexMap,
                    KFactor = (frame.Radius > 0d && parameters.Thickness > 0d)
                        ? (frame.Radius - bend.GetLocalBendRadius()) / parameters.Thickness
                        : 0d,
                    Metrics = new Common.BendContext {
                        Frame = frame
                    }
                };
            } catch (System.Exception ex) {
                return CreateFallback(
                    bend,
                    GalneVio.Core.Unroller.AnalyticFallbackReason.AnalyticException,
                    ex.Message);
            }
        }

        /// <summary>
        /// Builds the bend frame from the cylinder's center and oriented unit axis, a radial
        /// reference direction, the effective radius and a bend sign. It returns false with an
        /// error text when the cylinder is invalid or no reference direction is found.
        /// </summary>
        private static bool TryBuildFrame(
            GalneVio.Core.FaceNodes.BendableFace bend,
            Nesting.BendParameters parameters,
            out Common.BendFrame frame,
            out string error) {
            frame = null;
            error = null;

            Rhino.Geometry.Cylinder cylinder = bend.GetBendCylinder();
            if (!cylinder.IsValid) {
                error = string.Format(App.Resources.StringTable.GetString745(), ((GalneVio.Core.FaceNodes.FaceNode)bend).GetIndex());
                return false;
            }

            Rhino.Geometry.Point3d center = cylinder.Center;
            Rhino.Geometry.Vector3d axis = Common.VectorHelpers.UnitizeAndOrient(cylinder.Axis);
            Rhino.Geometry.Vector3d reference;
            if (!TryFindReferenceDirection(bend, center, axis, out reference, out error)) {
                return false;
            }

            double radius = ComputeRadius(bend, parameters);
            // Group 1 flips the angle's sign before the test. The sign is -1 only for a negative
            // effective angle, so a zero angle gives +1; an angle of 90 in group 1 becomes -90 and
            // gives -1.
            double sign = (bend.GetGroupId() == 1 ? -bend.GetBendAngle() : bend.GetBendAngle()) < 0.0 ? -1.0 : 1.0;
            frame = new Common.BendFrame {
                Origin = center,
                Axis = axis,
                ReferenceDirection = reference,
                Sign = sign,
                Radius = radius,
                Placement = Rhino.Geometry.Transform.Identity
            };
            return true;
        }

        /// <summary>
        /// Picks the radius the frame uses. A hem face within HemAllowance's maximum gap first
        /// tries a correction-function strategy, then a hem allowance strategy that returns a
        /// value. Every other case adds factor × thickness to the local bend radius.
        /// </summary>
        private static double ComputeRadius(GalneVio.Core.FaceNodes.BendableFace bend, Nesting.BendParameters parameters) {
            if (bend is GalneVio.Core.FaceNodes.HemFace &&
                GalneVio.Core.Unroller.CompensationStrategies.HemAllowance.IsWithinMaxGap(bend.GetLocalBendRadius(), parameters.Thickness) &&
                parameters.Compensation is GalneVio.Core.Unroller.CompensationStrategies.HemCorrectionFunctionStrategy correction) {
                return GalneVio.Core.Unroller.CompensationStrategies.HemAllowance.ToPiFraction(
                    correction.ComputeCorrectedLength(parameters.Thickness, bend.GetLocalBendRadius()));
            }

            if (bend is GalneVio.Core.FaceNodes.HemFace &&
                GalneVio.Core.Unroller.CompensationStrategies.HemAllowance.IsWithinMaxGap(bend.GetLocalBendRadius(), parameters.Thickness) &&
                parameters.Compensation is GalneVio.Core.Unroller.CompensationStrategies.IHemAllowanceStrategy hemStrategy) {
                // A null allowance falls through to the general bend compensation below.
                double? allowance = hemStrategy.GetHemCompensation(parameters.Thickness, bend.GetBendDirection());
                if (allowance.HasValue) {
                    return GalneVio.Core.Unroller.CompensationStrategies.HemAllowance.ToPiFraction(allowance.Value);
                }
            }

            double factor;
            try {
                // With no compensation strategy the factor is 0, so the radius equals the local
                // bend radius.
                factor = parameters.Compensation?.GetBendCompensation(
                    bend.GetBendAngle(),
                    parameters.Thickness,
                    bend.GetLocalBendRadius(),
                    bend.GetBendDirection()) ?? 0.0;
            } catch (System.ArgumentException ex) {
                // An argument error from the strategy is rethrown as InvalidOperationException
                // naming the face, with a different prefix for hems, and the original kept as
                // inner exception; AnalyzeBend turns it into a fallback.
                string prefix = (bend is GalneVio.Core.FaceNodes.HemFace)
                    ? App.Resources.StringTable.GetString747()
                    : App.Resources.StringTable.GetString746();
                string subject = prefix + ((GalneVio.Core.FaceNodes.FaceNode)bend).GetLabel();
                throw new System.InvalidOperationException(
                    App.Resources.StringTable.GetString748() + subject + App.Resources.StringTable.aQ() + ex.Message,
                    ex);
            }

            return bend.GetLocalBendRadius() + factor * parameters.Thickness;
        }

        /// <summary>
        /// Finds the frame's radial reference direction, a unit vector perpendicular to the axis.
        /// Edges shared with neighboring flanges give a first estimate. The direction to the face's
        /// own parametric center replaces it when that can be computed.
        /// </summary>
        private static bool TryFindReferenceDirection(
            GalneVio.Core.FaceNodes.BendableFace bend,
            Rhino.Geometry.Point3d origin,
            Rhino.Geometry.Vector3d axis,
            out Rhino.Geometry.Vector3d direction,
            out string error) {
            direction = Rhino.Geometry.Vector3d.Unset;
            error = null;

            var edgesByFlange = new System.Collections.Generic.Dictionary<
                GalneVio.Core.FaceNodes.FlangeFace,
                System.Collections.Generic.List<Nesting.EdgeLink>>();

            double angleStep = Common.UnitSettings.AngleStep();
            // Only edges that have a curve, join this bend to a flange and pass IsBelowLimit with
            // the angle step are kept. They are grouped by flange, so each neighbor yields one
            // candidate.
            foreach (Nesting.EdgeLink edge in ((GalneVio.Core.FaceNodes.FaceNode)bend).GetEdges()) {
                if (edge?.GetCurve() == null) {
                    continue;
                }

                GalneVio.Core.FaceNodes.FlangeFace neighbor = null;
                // The bend may be either face of an edge, so both orders are checked by reference
                // identity.
                if (ReferenceEquals(edge.GetFirstFace(), bend) &&
                    edge.GetSecondFace() is GalneVio.Core.FaceNodes.FlangeFace second) {
                    neighbor = second;
                } else if (ReferenceEquals(edge.GetSecondFace(), bend) &&
                    edge.GetFirstFace() is GalneVio.Core.FaceNodes.FlangeFace first) {
                    neighbor = first;
                }

                if (neighbor == null || !edge.IsBelowLimit(angleStep)) {
                    continue;
                }

                if (!edgesByFlange.TryGetValue(neighbor, out var group)) {
                    group = new System.Collections.Generic.List<Nesting.EdgeLink>();
                    edgesByFlange[neighbor] = group;
                }

                group.Add(edge);
            }

            if (edgesByFlange.Count == 0) {
                error = string.Format(App.Resources.StringTable.GetString749(), ((GalneVio.Core.FaceNodes.FaceNode)bend).GetIndex());
                return false;
            }

            var candidates = new System.Collections.Generic.List<(GalneVio.Core.FaceNodes.FlangeFace Flange, double Distance, Rhino.Geometry.Vector3d Direction)>();
            foreach (System.Collections.Generic.KeyValuePair<
                         GalneVio.Core.FaceNodes.FlangeFace,
                         System.Collections.Generic.List<Nesting.EdgeLink>> entry in edgesByFlange) {
                // The distance is the mean signed position of the edge midpoints along the axis:
                // midpoints at 3 and 5 along the axis give 4. Because it is signed, lower does not
                // mean nearer.
                var midpoints = entry.Value
                    .Select(link => link.GetCurve().PointAtNormalizedLength(0.5))
                    .ToList();
                double distance = midpoints
                    .Average(
                    point => (point - origin) * axis);

                // Summing only the parts of each midpoint offset that are perpendicular to the
                // axis gives the flange's radial direction. If those parts cancel, the sum cannot
                // be unitized and the flange is dropped.
                Rhino.Geometry.Vector3d sum = Rhino.Geometry.Vector3d.Zero;
                foreach (Rhino.Geometry.Point3d midpoint in midpoints) {
                    Rhino.Geometry.Vector3d offset = midpoint - origin;
                    double along = offset * axis;
                    Rhino.Geometry.Vector3d radial = offset - (along * axis);
                    sum += radial;
                }

                if (sum.Unitize()) {
                    candidates.Add((entry.Key, distance, sum));
                }
            }

            if (candidates.Count == 0) {
                error = string.Format(App.Resources.StringTable.GetString750(), ((GalneVio.Core.FaceNodes.FaceNode)bend).GetIndex());
                return false;
            }

            // The candidate lowest along the axis wins, and ties are broken by the direction's X
            // and then its Y.
            Rhino.Geometry.Vector3d reference = candidates
                .OrderBy(candidate => candidate.Distance)
                .ThenBy(candidate => candidate.Direction.X)
                .ThenBy(candidate => candidate.Direction.Y)
                .ToList()[0].Direction;

            // When the face has a surface, the direction to its center replaces the flange-based
            // choice. The flange result stays only if the surface is missing or its center lies on
            // the axis.
            Rhino.Geometry.BrepFace brepFace = ((GalneVio.Core.FaceNodes.FaceNode)bend).GetBrepFace();
            if (brepFace != null) {
                Rhino.Geometry.Surface surface = brepFace.UnderlyingSurface();
                if (surface != null) {
                    // Trim curves lie in the surface's parameter space, so the X and Y ranges of
                    // their bounding box are u and v ranges, and the box center approximates the
                    // middle of the trimmed face; without a valid box, the middle of the full
                    // domain is used.
                    var bounds = Rhino.Geometry.BoundingBox.Empty;
                    Rhino.Geometry.BrepLoop outerLoop = brepFace.OuterLoop;
                    if (outerLoop != null) {
                        foreach (Rhino.Geometry.BrepTrim trim in outerLoop.Trims) {
                            bounds.Union(trim.GetBoundingBox(accurate: true));
                        }
                    }

                    double u;
                    double v;
                    if (bounds.IsValid) {
                        u = 0.5 * (bounds.Min.X + bounds.Max.X);
                        v = 0.5 * (bounds.Min.Y + bounds.Max.Y);
                    } else {
                        u = surface.Domain(0).Mid;
                        v = surface.Domain(1).Mid;
                    }

                    Rhino.Geometry.Vector3d toCenter = surface.PointAt(u, v) - origin;
                    double along = toCenter * axis;
                    Rhino.Geometry.Vector3d radial = toCenter - (along * axis);
                    if (radial.Unitize()) {
                        reference = radial;
                    }
                }
            }

            direction = reference;
            return true;
        }

        /// <summary>
        /// Lists the edges between this face and each adjacent face other than thickness and hole
        /// faces, each with its curve, start point and the face normal there. Index counts only
        /// added segments, so skipped neighbors leave no gaps.
        /// </summary>
        private static System.Collections.Generic.List<Nesting.BendSegmentState> CollectSegments(GalneVio.Core.FaceNodes.FaceNode node) {
            var segments = new System.Collections.Generic.List<Nesting.BendSegmentState>();
            int index = 0;
            Rhino.Geometry.BrepFace brepFace = node.GetBrepFace();
            bool isFlange = node is GalneVio.Core.FaceNodes.FlangeFace;
            Rhino.Geometry.Vector3d flangeNormal = Rhino.Geometry.Vector3d.Zero;
            bool hasFlangeNormal = false;

            foreach (GalneVio.Core.FaceNodes.FaceNode neighbor in node.GetAdjacentFaces()) {
                if (neighbor is GalneVio.Core.FaceNodes.ThicknessFace ||
                    neighbor is GalneVio.Core.FaceNodes.HoleFace) {
                    continue;
                }

                Nesting.EdgeLink edge = node.GetEdge(neighbor);
                Rhino.Geometry.Curve curve = edge?.GetCurve();
                if (curve == null) {
                    continue;
                }

                Rhino.Geometry.Point3d start = curve.PointAtStart;
                Rhino.Geometry.Vector3d normal;
                // A flange takes its normal once, at the first edge's start, and reuses it for
                // every segment; other faces sample the normal at each edge's start.
                if (isFlange) {
                    if (!hasFlangeNormal) {
                        flangeNormal = Nesting.SurfaceMath.FaceNormalAt(brepFace, start);
                        hasFlangeNormal = true;
                    }
                    normal = flangeNormal;
                } else {
                    normal = Nesting.SurfaceMath.FaceNormalAt(brepFace, start);
                }

                segments.Add(new Nesting.BendSegmentState {
                    Centerline = curve,
                    Owner = edge,
                    Index = index++,
                    Direction = normal,
                    Origin = start
                });
            }

            return segments;
        }

        /// <summary>
        /// Builds a failed result whose fallback event records the node index, the type name, the
        /// reason and the same message as ErrorMessage.
        /// </summary>
        private static Nesting.UnrollContext CreateFallback(
            GalneVio.Core.FaceNodes.FaceNode node,
            GalneVio.Core.Unroller.AnalyticFallbackReason reason,
            string message) {
            return new Nesting.UnrollContext {
                Success = false,
                ErrorMessage = message,
                FallbackEvent = new Common.AnalyticFallback {
                    Index = node.GetIndex(),
                    Name = node.GetType().Name,
                    Reason = reason,
                    Detail = message
                }
            };
        }
    }
}
