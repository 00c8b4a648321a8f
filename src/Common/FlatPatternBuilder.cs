namespace Common
{
    /// <summary>
    /// Maps geometry lying on the faces of a folded part onto its already-computed flat unroll, and
    /// splits the flat unroll along closed forming curves.
    /// </summary>
    internal sealed class FlatPatternBuilder
    {
        private readonly System.Collections.Generic.List<FaceEntry> faces;

        private readonly FlatMap flatMap;

        private readonly GalneVio.Core.Unroller.UnrollerResult result;

        /// <summary>
        /// Cylinder axis fitted once per face. A failed fit is cached as Line.Unset so it is not
        /// retried.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<GalneVio.Core.FaceNodes.FaceNode, Rhino.Geometry.Line> axisCache = new System.Collections.Generic.Dictionary<GalneVio.Core.FaceNodes.FaceNode, Rhino.Geometry.Line>();

        /// <summary>
        /// Construct a mapper from the faces of a completed unroll.
        /// </summary>
        /// <param name="result">The completed unroller result.</param>
        public FlatPatternBuilder(GalneVio.Core.Unroller.UnrollerResult result)
        {
            this.result = result ?? throw new System.ArgumentNullException(App.Resources.StringTable.ae());
            this.flatMap = result.Source ?? throw new System.InvalidOperationException(App.Resources.StringTable.aH());
            // Only faces that have an unrolled brep and are known to the flat map are kept. Any
            // other face is never chosen by FindFace.
            var mappedFaces = new System.Collections.Generic.HashSet<GalneVio.Core.FaceNodes.FaceNode>(this.flatMap.Faces);
            this.faces = new System.Collections.Generic.List<FaceEntry>();
            foreach (var entry in result.Faces)
            {
                if (entry.Value?.Brep != null && mappedFaces.Contains(entry.Key))
                {
                    this.faces.Add(new FaceEntry
                    {
                        Face = entry.Key,
                        Profile = entry.Value.Brep,
                        FaceCopy = entry.Key.GetBrepFace().DuplicateFace(false)
                    });
                }
            }

            // From here on faces is never empty, so the nearest-face searches always find a
            // candidate.
            if (this.faces.Count == 0)
            {
                throw new System.InvalidOperationException(App.Resources.StringTable.ah());
            }
        }

        // Largest distance between a projected point and the face chosen for it, tied to the
        // document tolerance so that it adapts to the part's scale.
        private static double MaxProjectionDistance => 2.0 * UnitSettings.AbsoluteTolerance();

        /// <summary>
        /// Map a point located on a source face to its flat unroll.
        /// </summary>
        /// <param name="sourcePoint">A point on one of the part's faces in 3-D coordinates.</param>
        /// <returns>The corresponding point on the flat unroll.</returns>
        public Rhino.Geometry.Point3d MapPoint(Rhino.Geometry.Point3d sourcePoint)
        {
            // Throws ToleranceException when no flat profile lies within MaxProjectionDistance.
            FaceEntry entry = this.FindFace(sourcePoint);
            var flat = this.flatMap.UnmapPoint(entry.Face, sourcePoint);
            return FlatPatternBuilder.ProjectToFace(entry.Face, flat);
        }

        /// <summary>
        /// Map either an open or closed 3-D curve lying on the source part's faces.
        /// </summary>
        /// <param name="sourceCurve">A forming curve on the source geometry.</param>
        /// <returns>A curve in the completed unroll. Open curves stay open; closed curves remain closed.</returns>
        public Rhino.Geometry.Curve FlattenCurve(Rhino.Geometry.Curve sourceCurve)
        {
            if (sourceCurve == null)
            {
                throw new System.ArgumentNullException(App.Resources.StringTable.aI());
            }

            var closed = sourceCurve.IsClosed;
            // An offset of 0 means samples are not lifted, and each mapped sample is pulled onto
            // its face's surface.
            return CreateCurve(this.SamplePoints(sourceCurve, closed, 0.0, true), closed);
        }

        /// <summary>
        /// Split the unrolled sheet by every supplied closed forming curve and sort the pieces into
        /// those lying inside the curves and those lying outside.
        /// </summary>
        public FlatteningResult Flatten(System.Collections.Generic.IReadOnlyList<Rhino.Geometry.Curve> curves)
        {
            if (curves == null || curves.Count == 0)
            {
                throw new System.ArgumentException(App.Resources.StringTable.ai(), App.Resources.StringTable.aJ());
            }

            for (var index = 0; index < curves.Count; index++)
            {
                if (curves[index] == null)
                {
                    throw new System.ArgumentException(string.Format(App.Resources.StringTable.aj(), index), App.Resources.StringTable.aJ());
                }

                if (!curves[index].IsClosed)
                {
                    throw new System.ArgumentException(string.Format(App.Resources.StringTable.aK(), index), App.Resources.StringTable.aJ());
                }
            }

            var tolerance = UnitSettings.AbsoluteTolerance();

            // Works on a duplicate so the spec's own brep is never split.
            var originalBrep = this.result.Spec.Brep.DuplicateBrep();
            var originalVolume = FlatPatternBuilder.GetVolume(originalBrep);
            var thickness = this.result.Spec.Thickness;
            // Example: thickness 2 and tolerance 0.01 give a margin of max(0.05, 0.2) = 0.2, so
            // the offset is 2.2.
            var cutterOffset = thickness + FlatPatternBuilder.GetCutterMargin(thickness);

            var outer = new System.Collections.Generic.List<Rhino.Geometry.Brep>(curves.Count);
            foreach (var item in curves)
            {
                outer.Add(this.CreateCutter(item, cutterOffset, tolerance));
            }

            // Split the sheet with every cutter in turn.
            var bands = new System.Collections.Generic.List<Rhino.Geometry.Brep> { originalBrep };
            // Each cutter splits every current band. A band that does not split is kept whole, so
            // the piece count can only grow.
            foreach (var item in outer)
            {
                var nextBands = new System.Collections.Generic.List<Rhino.Geometry.Brep>();
                foreach (var band in bands)
                {
                    var pieces = Rhino.Geometry.Brep.CreateBooleanSplit(band, item, tolerance);
                    if (pieces == null || pieces.Length == 0)
                    {
                        nextBands.Add(band);
                    }
                    else
                    {
                        nextBands.AddRange(pieces);
                    }
                }

                bands = nextBands;
            }

            var inside = new System.Collections.Generic.List<Rhino.Geometry.Brep>();
            var outside = new System.Collections.Generic.List<Rhino.Geometry.Brep>();
            foreach (var piece in bands)
            {
                if (this.IsInside(piece, curves, tolerance))
                {
                    inside.Add(piece);
                }
                else
                {
                    outside.Add(piece);
                }
            }

            if (inside.Count == 0)
            {
                throw new System.InvalidOperationException(App.Resources.StringTable.ak());
            }

            // When the inside pieces hold all of the volume, the curves separated nothing. A brep
            // without volume properties counts as 0.
            if (System.Linq.Enumerable.Sum(inside, piece => FlatPatternBuilder.GetVolume(piece)) >= originalVolume - tolerance)
            {
                throw new System.InvalidOperationException(App.Resources.StringTable.aL());
            }

            return new FlatteningResult(inside, outside, outer);
        }

        /// <summary>
        /// Builds a flat band from curve copies at -offset and +offset. A multi-piece loft is
        /// joined, and anything that stays separate is appended into one brep.
        /// </summary>
        private Rhino.Geometry.Brep CreateCutter(Rhino.Geometry.Curve curve, double offset, double tolerance)
        {
            offset = this.LimitCutterOffset(curve, offset);
            var inner = FlatPatternBuilder.CreateCurve(this.SamplePoints(curve, closed: true, -offset, pullToSurface: false), closed: true);
            var outer = FlatPatternBuilder.CreateCurve(this.SamplePoints(curve, closed: true, offset, pullToSurface: false), closed: true);
            var bottomBreps = Rhino.Geometry.Brep.CreateFromLoft(new[] { inner, outer }, Rhino.Geometry.Point3d.Unset, Rhino.Geometry.Point3d.Unset, Rhino.Geometry.LoftType.Straight, closed: false);
            if (bottomBreps == null || bottomBreps.Length == 0)
            {
                throw new System.InvalidOperationException(App.Resources.StringTable.al());
            }

            if (bottomBreps.Length == 1)
            {
                return bottomBreps[0];
            }

            // A loft may come back in several pieces; join them where possible, otherwise append
            // them into a single brep.
            var joined = Rhino.Geometry.Brep.JoinBreps(bottomBreps, tolerance);
            if (joined != null && joined.Length > 0)
            {
                var brep = joined[0];
                for (var index = 1; index < joined.Length; index++)
                {
                    brep.Append(joined[index]);
                }

                return brep;
            }

            var result = bottomBreps[0];
            for (var index = 1; index < bottomBreps.Length; index++)
            {
                result.Append(bottomBreps[index]);
            }

            return result;
        }

        /// <summary>
        /// Sample a source curve, lift every sample by the given offset and map it into the flat unroll.
        /// When <paramref name="pullToSurface"/> is set, each mapped sample is pulled onto the
        /// underlying surface of its face.
        /// </summary>
        private Rhino.Geometry.Point3d[] SamplePoints(Rhino.Geometry.Curve curve, bool closed, double offset, bool pullToSurface)
        {
            var sampleCount = FlatPatternBuilder.GetSampleCount(curve);
            var domain = curve.Domain;
            var mapped = new Rhino.Geometry.Point3d[sampleCount];
            for (var index = 0; index < sampleCount; index++)
            {
                // A closed curve stops one step short of its end, because CreateCurve appends the
                // first point again. Example: 32 samples give fractions 0 to 31/32; an open curve
                // runs 0 to 1.
                var fraction = closed ? index / (double)sampleCount : index / (double)(sampleCount - 1);
                var source = curve.PointAt(domain.ParameterAt(fraction));
                var containing = this.FindFace(source);
                // The lift is along world Z and is clamped on bend faces so it does not pass the
                // bend axis.
                var outer = new Rhino.Geometry.Point3d(source.X, source.Y, source.Z + this.ClampOffset(containing.Face, source, offset));
                var flat = this.flatMap.UnmapPoint(containing.Face, outer);
                mapped[index] = pullToSurface ? FlatPatternBuilder.ProjectToFace(containing.Face, flat) : flat;
            }

            return mapped;
        }

        /// <summary>
        /// Extra margin added to the sheet thickness for the cutter offset: at least a multiple of
        /// the document tolerance, or a tenth of the thickness when that is larger.
        /// </summary>
        private static double GetCutterMargin(double thickness) => System.Math.Max(5.0 * UnitSettings.AbsoluteTolerance(), 0.1 * thickness);

        /// <summary>
        /// Conservative cutter-offset estimate: where the curve crosses a bend, the offset is reduced
        /// so that it stays below the smallest distance to the bend axis.
        /// </summary>
        private double LimitCutterOffset(Rhino.Geometry.Curve curve, double offset)
        {
            var thickness = this.result.Spec.Thickness;
            var requested = double.PositiveInfinity;
            var sampleCount = FlatPatternBuilder.GetSampleCount(curve);
            for (var index = 0; index < sampleCount; index++)
            {
                var source = curve.PointAt(curve.Domain.ParameterAt(index / (double)sampleCount));
                var containing = this.FindFace(source).Face;
                if (containing is GalneVio.Core.FaceNodes.BendableFace && this.TryGetAxisDistance(containing, source, 0.0, out var clearance))
                {
                    requested = System.Math.Min(requested, clearance);
                }
            }

            // Applies only when the smallest axis clearance lies between the thickness and the
            // requested offset. Example: thickness 2, offset 2.2 and clearance 2.1 give 2.05.
            return requested < offset && requested > thickness
                ? 0.5 * (thickness + requested)
                : offset;
        }

        private double ClampOffset(GalneVio.Core.FaceNodes.FaceNode face, Rhino.Geometry.Point3d point, double offset)
        {
            // Only for a nonzero offset on a bend face with positive radius and a fitted axis.
            if (offset != 0.0 && face is GalneVio.Core.FaceNodes.BendableFace bend && !(bend.GetLocalBendRadius() <= 0.0) && this.TryGetAxisDistance(face, point, 0.0, out var current))
            {
                // Probes at half the bend radius in the offset's direction to estimate how fast
                // the axis distance changes.
                var probeOffset = System.Math.Sign(offset) * 0.5 * bend.GetLocalBendRadius();
                if (!this.TryGetAxisDistance(face, point, probeOffset, out var probed))
                {
                    return offset;
                }

                var radialRate = (probed - current) / probeOffset;
                var halfOuterRadius = 0.5 * bend.GetLocalBendRadius();
                // If the linear estimate would reach or cross the axis, the offset is cut so the
                // distance ends near half the radius. Example: radius 1, current 3 and probed 2.5
                // give a rate of -1; an offset of 4 is cut to 2.5.
                if (!(current + radialRate * offset > 0.0))
                {
                    return (halfOuterRadius - current) / radialRate;
                }
            }

            return offset;
        }

        private bool TryGetAxisDistance(GalneVio.Core.FaceNodes.FaceNode face, Rhino.Geometry.Point3d point, double offset, out double distance)
        {
            if (!this.axisCache.TryGetValue(face, out var axis))
            {
                axis = Nesting.FaceShape.TryFitCylinder(face.GetBrepFace(), UnitSettings.AbsoluteTolerance(), out var cylinder) ? new Rhino.Geometry.Line(cylinder.Center, cylinder.Center + cylinder.Axis) : Rhino.Geometry.Line.Unset;
                this.axisCache[face] = axis;
            }

            // Measured to the infinite axis line. Without an axis the distance is NaN and the
            // result is false.
            distance = axis.IsValid ? axis.DistanceTo(this.flatMap.UnmapPoint(face, new Rhino.Geometry.Point3d(point.X, point.Y, point.Z + offset)), limitToFiniteSegment: false) : double.NaN;
            return axis.IsValid;
        }

        private static int GetSampleCount(Rhino.Geometry.Curve curve)
        {
            var tolerance = 5.0 * UnitSettings.AbsoluteTolerance();
            var length = curve.GetLength();
            // Example: tolerance 0.01 and length 100 give 2000, clamped to 256; length 1 gives 20,
            // raised to 32.
            var sampleCount = (int)System.Math.Ceiling(length / tolerance);
            return System.Math.Max(32, System.Math.Min(256, sampleCount));
        }

        private static Rhino.Geometry.Curve CreateCurve(Rhino.Geometry.Point3d[] samples, bool closed)
        {
            var points = samples;
            // The first sample is repeated at the end so the periodic interpolation closes.
            if (closed)
            {
                points = new Rhino.Geometry.Point3d[samples.Length + 1];
                System.Array.Copy(samples, points, samples.Length);
                points[samples.Length] = samples[0];
            }

            var result = Rhino.Geometry.Curve.CreateInterpolatedCurve(points, degree: 3, closed ? Rhino.Geometry.CurveKnotStyle.ChordPeriodic : Rhino.Geometry.CurveKnotStyle.Chord);
            if (result != null)
            {
                return result;
            }

            // If interpolation fails, a polyline through the same samples is returned.
            var list = new System.Collections.Generic.List<Rhino.Geometry.Point3d>(samples);
            if (closed)
            {
                list.Add(samples[0]);
            }

            return new Rhino.Geometry.PolylineCurve(list);
        }

        /// <summary>
        /// Select the face whose flat footprint lies closest to the point projected onto the XY plane.
        /// When a flange and a bend tie within tolerance, the flange is preferred.
        /// </summary>
        private FaceEntry FindFace(Rhino.Geometry.Point3d point)
        {
            // Z is dropped: faces are compared by the XY distance to their flat profile.
            var flat = new Rhino.Geometry.Point3d(point.X, point.Y, 0.0);
            FaceEntry containing = null;
            var distance = double.PositiveInfinity;
            var tolerance = UnitSettings.AbsoluteTolerance();

            foreach (var candidate in this.faces)
            {
                var containingPoint = candidate.Profile.ClosestPoint(flat);
                var currentDistance = containingPoint.DistanceTo(flat);
                // A candidate must be closer by more than the tolerance to replace the current
                // face. Within the tolerance a flange replaces a bend, but never the other way
                // round.
                if (currentDistance + tolerance < distance)
                {
                    containing = candidate;
                    distance = currentDistance;
                }
                else if (System.Math.Abs(currentDistance - distance) <= tolerance && candidate.Face is GalneVio.Core.FaceNodes.FlangeFace && containing?.Face is GalneVio.Core.FaceNodes.BendableFace)
                {
                    containing = candidate;
                    distance = currentDistance;
                }
            }

            // Distance beyond twice the absolute tolerance is rejected, even for the nearest face.
            if (containing == null || distance > MaxProjectionDistance)
            {
                throw new ToleranceException(distance, MaxProjectionDistance);
            }

            return containing;
        }

        /// <summary>
        /// Return the closest point on the underlying surface of the face, or the point itself when
        /// no closest point is found.
        /// </summary>
        private static Rhino.Geometry.Point3d ProjectToFace(GalneVio.Core.FaceNodes.FaceNode face, Rhino.Geometry.Point3d point)
        {
            var surface = face.GetBrepFace().UnderlyingSurface();
            // Falls back to the unprojected point when no closest point is found.
            if (surface.ClosestPoint(point, out var u, out var v))
            {
                return surface.PointAt(u, v);
            }

            return point;
        }

        private bool IsInside(Rhino.Geometry.Brep piece, System.Collections.Generic.IReadOnlyList<Rhino.Geometry.Curve> curves, double tolerance)
        {
            foreach (var item in piece.Faces)
            {
                // One qualifying face is enough to put the piece on the inside.
                var containmentPoint = this.MapFromNearestFace(FlatPatternBuilder.GetInteriorPoint(item));
                var contained = true;
                foreach (var curve in curves)
                {
                    if (curve.Contains(containmentPoint, Rhino.Geometry.Plane.WorldXY, tolerance) != Rhino.Geometry.PointContainment.Outside)
                    {
                        contained = false;
                        break;
                    }
                }

                if (contained)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Picks the mesh face centre farthest from the naked edges. When meshing gives nothing, it
        /// falls back to the area centroid pulled onto the brep, or to the bounding-box centre when
        /// area properties fail.
        /// </summary>
        private static Rhino.Geometry.Point3d GetInteriorPoint(Rhino.Geometry.BrepFace face)
        {
            using var brep = face.DuplicateFace(duplicateMeshes: false);
            var boundaries = brep.DuplicateEdgeCurves(nakedOnly: true);
            var meshes = Rhino.Geometry.Mesh.CreateFromBrep(brep, Rhino.Geometry.MeshingParameters.Default) ?? System.Array.Empty<Rhino.Geometry.Mesh>();
            var interior = Rhino.Geometry.Point3d.Unset;
            var bestClearance = double.MinValue;
            foreach (var mesh in meshes)
            {
                for (var index = 0; index < mesh.Faces.Count; index++)
                {
                    var center = mesh.Faces.GetFaceCenter(index);
                    var clearance = double.MaxValue;
                    foreach (var boundary in boundaries)
                    {
                        if (boundary.ClosestPoint(center, out var parameter))
                        {
                            clearance = System.Math.Min(clearance, boundary.PointAt(parameter).DistanceTo(center));
                        }
                    }

                    if (clearance > bestClearance)
                    {
                        bestClearance = clearance;
                        interior = center;
                    }
                }
            }

            if (interior.IsValid)
            {
                return interior;
            }

            var properties = Rhino.Geometry.AreaMassProperties.Compute(brep);
            return brep.ClosestPoint(properties?.Centroid ?? brep.GetBoundingBox(accurate: false).Center);
        }

        private Rhino.Geometry.Point3d MapFromNearestFace(Rhino.Geometry.Point3d point)
        {
            FaceEntry nearest = null;
            var distance = double.PositiveInfinity;
            foreach (var candidate in this.faces)
            {
                var nearestPoint = candidate.FaceCopy.ClosestPoint(point);
                var currentDistance = nearestPoint.DistanceTo(point);
                // Strictly closer wins, so on a tie the earlier face is kept.
                if (currentDistance < distance)
                {
                    nearest = candidate;
                    distance = currentDistance;
                }
            }

            return this.flatMap.MapPoint(nearest.Face, point);
        }

        private static double GetVolume(Rhino.Geometry.Brep brep) => Rhino.Geometry.VolumeMassProperties.Compute(brep)?.Volume ?? 0.0;

        /// <summary>
        /// One face of the unroll together with its unrolled brep and a copy of its source face.
        /// </summary>
        private sealed class FaceEntry
        {
            /// <summary>
            /// Face node selected by the unroller.
            /// </summary>
            public GalneVio.Core.FaceNodes.FaceNode Face;

            /// <summary>
            /// Unrolled brep of the face.
            /// </summary>
            public Rhino.Geometry.Brep Profile;

            /// <summary>
            /// Copy of the face's source brep face.
            /// </summary>
            public Rhino.Geometry.Brep FaceCopy;
        }
    }
}
