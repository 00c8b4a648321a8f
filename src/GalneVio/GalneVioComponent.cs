/*
 * Maps 3D geometry made of faces into another space, one face at a time. FaceMapper keeps one
 * FaceMap per face plus a list of each face's neighbours. It finds the face nearest a point,
 * accepting only faces within twice the absolute tolerance, and hands the work to that face's
 * mapper. For a curve, it samples the curve, follows it from face to neighbouring face, and splits
 * it where the face changes, then maps each piece with its own face's mapper and joins the pieces.
 * Any gaps it has to close are logged in a shared SegmentRunList. TransformedMapper wraps any
 * FlatMap and applies one extra Transform after each mapping, and undoes that transform before
 * unmapping. CylinderMapper maps points by their angle and axial position around a BendFrame and
 * then applies the frame's Placement; its inverse, like the composite dictionaries, is computed
 * lazily and cached on the instance.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using Common;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;

namespace Common
{
    /// <summary>
    /// Plain settable holder for an error code, message, source and inner exception; it has no
    /// behaviour of its own.
    /// </summary>
    public class ErrorRecord
    {
        public int ErrorCode { get; set; }
        public string Message { get; set; }
        public Exception InnerException { get; set; }
        public string Source { get; set; }
    }
}
namespace FaceTraversal
{
    /// <summary>
    /// Composes an outer Transform with an inner FlatMap. Mapping runs the inner map first and then
    /// the outer transform, while unmapping undoes the outer transform first. Faces and Segments
    /// are passed through from the inner map unchanged.
    /// </summary>
    internal sealed class TransformedMapper : FlatMap
    {
        public TransformedMapper(FlatMap inner, Transform transform)
        {
            // Only the inner map needs a null check, because Transform is a struct and always has
            // a value.
            if (inner == null)
            {
                throw new ArgumentNullException(StringTable.GetCachedString720());
            }
            this.inner = inner;
            this.transform = transform;
        }
        public IReadOnlyCollection<FaceNode> Faces
        {
            get
            {
                return this.inner.Faces;
            }
        }
        /// <summary>
        /// The composed dictionary is built on the first read and then reused; it is never rebuilt,
        /// so it keeps the inner transforms as they were at that first read.
        /// </summary>
        public IReadOnlyDictionary<FaceNode, Transform> FaceTransforms
        {
            get
            {
                Dictionary<FaceNode, Transform> dictionary;
                if (this.faceTransforms != null)
                {
                    dictionary = this.faceTransforms;
                }
                else
                {
                    Dictionary<FaceNode, Transform> dictionary2 = new Dictionary<FaceNode, Transform>();
                    foreach (KeyValuePair<FaceNode, Transform> keyValuePair in this.inner.FaceTransforms)
                    {
                        // Multiplying outer * inner applies the inner transform first. For
                        // example, an inner move by (1,0,0) followed by an outer scale of 2 sends
                        // the origin to (1,0,0) and then to (2,0,0).
                        dictionary2[keyValuePair.Key] = this.transform * keyValuePair.Value;
                    }
                    dictionary = (this.faceTransforms = dictionary2);
                }
                return dictionary;
            }
        }
        public SegmentRunList Segments
        {
            get
            {
                return this.inner.Segments;
            }
        }
        /// <summary>
        /// Returns null when the inner map gave null, and otherwise transforms a duplicate, so the
        /// curve the inner map returned is never changed in place.
        /// </summary>
        private Curve TransformCurve(Curve source)
        {
            if (source == null)
            {
                return null;
            }
            Curve curve = source.DuplicateCurve();
            curve.Transform(this.transform);
            return curve;
        }
        public bool TryGetTransform(FaceNode face, out Transform faceTransform)
        {
            Transform innerTransform;
            bool result;
            if (this.inner.TryGetTransform(face, out innerTransform))
            {
                faceTransform = this.transform * innerTransform;
                result = true;
            }
            else
            {
                // A face the inner map has no rigid transform for reports false with Identity,
                // which matches what FaceMapper.TryGetTransform returns in the same case.
                faceTransform = Transform.Identity;
                result = false;
            }
            return result;
        }
        public Point3d MapPoint(Point3d point)
        {
            return this.transform * this.inner.MapPoint(point);
        }
        public Point3d MapPoint(FaceNode face, Point3d point)
        {
            return this.transform * this.inner.MapPoint(face, point);
        }
        /// <summary>
        /// The inverse is computed on the first call and then cached. A singular outer transform,
        /// such as a scale by zero, throws here rather than in the constructor.
        /// </summary>
        public Point3d UnmapPoint(FaceNode face, Point3d point)
        {
            if (this.inverse == null)
            {
                Transform inverseTransform;
                if (!this.transform.TryGetInverse(out inverseTransform))
                {
                    throw new InvalidOperationException(StringTable.GetCachedString721());
                }
                this.inverse = new Transform?(inverseTransform);
            }
            // Steps run in the reverse order of MapPoint: first remove the outer transform, then
            // let the inner map unmap for the given face.
            return this.inner.UnmapPoint(face, this.inverse.Value * point);
        }
        public Plane MapPlane(Plane plane)
        {
            // Plane is a value type, so result is a separate copy, and transforming it leaves the
            // inner map's plane untouched.
            Plane result = this.inner.MapPlane(plane);
            result.Transform(this.transform);
            return result;
        }
        public Curve MapCurve(Curve curve)
        {
            return this.TransformCurve(this.inner.MapCurve(curve));
        }
        public Curve MapCurve(FaceNode face, Curve curve)
        {
            return this.TransformCurve(this.inner.MapCurve(face, curve));
        }
        public Curve MapCurve(FaceNode face, Curve curve, bool direct)
        {
            return this.TransformCurve(this.inner.MapCurve(face, curve, direct));
        }
        private readonly Transform transform;
        private readonly FlatMap inner;
        /// <summary>
        /// Lazily filled cache of the outer transform's inverse, used only by UnmapPoint.
        /// </summary>
        private Transform? inverse;
        private Dictionary<FaceNode, Transform> faceTransforms;
    }
    /// <summary>
    /// Holds one FaceMap per face and does the routing: points go to their nearest face, and curves
    /// are split where they cross faces and each piece is mapped by its own face's mapper.
    /// </summary>
    internal sealed class FaceMapper : FlatMap
    {
        /// <summary>
        /// Both dictionaries are required. A neighbour listed in faceNeighbors that has no entry in
        /// faceMappers is skipped later when neighbours are searched.
        /// </summary>
        public FaceMapper(IReadOnlyDictionary<FaceNode, FaceMap> faceMappers, IReadOnlyDictionary<FaceNode, IReadOnlyList<FaceNode>> faceNeighbors)
        {
            this.faceMappers = faceMappers ?? throw new ArgumentNullException(StringTable.GetCachedString722());
            this.faceNeighbors = faceNeighbors ?? throw new ArgumentNullException(StringTable.GetCachedString723());
        }
        internal IReadOnlyDictionary<FaceNode, IReadOnlyList<FaceNode>> FaceNeighbors
        {
            get
            {
                return this.faceNeighbors;
            }
        }
        internal IReadOnlyDictionary<FaceNode, FaceMap> FaceMappers
        {
            get
            {
                return this.faceMappers;
            }
        }
        public IReadOnlyCollection<FaceNode> Faces
        {
            get
            {
                List<FaceNode> result;
                if ((result = this.faces) == null)
                {
                    // The key list is copied once, on the first read, and that same list is
                    // returned on every later read.
                    result = (this.faces = new List<FaceNode>(this.FaceMappers.Keys));
                }
                return result;
            }
        }
        public IReadOnlyDictionary<FaceNode, Transform> FaceTransforms
        {
            get
            {
                Dictionary<FaceNode, Transform> dictionary;
                if (this.faceTransforms != null)
                {
                    dictionary = this.faceTransforms;
                }
                else
                {
                    Dictionary<FaceNode, Transform> dictionary2 = new Dictionary<FaceNode, Transform>();
                    foreach (KeyValuePair<FaceNode, FaceMap> keyValuePair in this.FaceMappers)
                    {
                        Transform value;
                        // Only faces whose mapper reports a single rigid transform are included.
                        // CylinderMapper never reports one, so faces mapped by it are left out of
                        // this dictionary.
                        if (keyValuePair.Value.TryGetTransform(out value))
                        {
                            dictionary2[keyValuePair.Key] = value;
                        }
                    }
                    dictionary = (this.faceTransforms = dictionary2);
                }
                return dictionary;
            }
        }
        public SegmentRunList Segments
        {
            get
            {
                return segments;
            }
        }
        /// <summary>
        /// The single place that resolves a mapper. A null face throws ArgumentNullException, and a
        /// face with no mapper throws MissingFaceException carrying the face's index.
        /// </summary>
        private FaceMap GetMapper(FaceNode face)
        {
            if (face == null)
            {
                throw new ArgumentNullException(StringTable.GetFaceArgumentName());
            }
            FaceMap result;
            if (!this.FaceMappers.TryGetValue(face, out result))
            {
                throw new MissingFaceException(face.GetIndex());
            }
            return result;
        }
        /// <summary>
        /// The non-throwing form of the lookup: a null or unknown face gives Identity and false,
        /// with no exception.
        /// </summary>
        public bool TryGetTransform(FaceNode face, out Transform faceTransform)
        {
            FaceMap mapper;
            bool result;
            if (face != null && this.FaceMappers.TryGetValue(face, out mapper))
            {
                result = mapper.TryGetTransform(out faceTransform);
            }
            else
            {
                faceTransform = Transform.Identity;
                result = false;
            }
            return result;
        }
        public Point3d MapPoint(Point3d point)
        {
            // With no face given, the face is chosen by distance over every face that has a
            // mapper, and a ToleranceException is thrown if none lies close enough.
            FaceNode nearestFace = this.FindNearestFace(point, this.FaceMappers.Keys);
            return this.GetMapper(nearestFace).MapPoint(point);
        }
        public Point3d MapPoint(FaceNode face, Point3d point)
        {
            return this.GetMapper(face).MapPoint(point);
        }
        public Point3d UnmapPoint(FaceNode face, Point3d point)
        {
            return this.GetMapper(face).UnmapPoint(point);
        }
        /// <summary>
        /// Planes are moved only by the rigid transform of the face nearest their origin. If that
        /// face has no single transform, as with a face mapped by CylinderMapper, the method throws
        /// instead of bending the plane.
        /// </summary>
        public Plane MapPlane(Plane plane)
        {
            if (!plane.IsValid)
            {
                throw new ArgumentException(StringTable.GetCachedString725(), StringTable.GetCachedString726());
            }
            FaceNode nearestFace = this.FindNearestFace(plane.Origin, this.FaceMappers.Keys);
            Transform transform;
            if (this.TryGetTransform(nearestFace, out transform))
            {
                Plane result = plane.Clone();
                result.Transform(transform);
                return result;
            }
            throw new InvalidOperationException(string.Format(StringTable.GetCachedString727(), nearestFace.GetIndex()) + StringTable.GetCachedString728());
        }
        public Curve MapCurve(Curve curve)
        {
            if (curve == null)
            {
                throw new ArgumentNullException(StringTable.GetCachedString724());
            }
            // The starting face is chosen from the curve's start point alone; the rest of the
            // curve is then tracked from there through the neighbours.
            FaceNode startFace = this.FindNearestFace(curve.PointAtStart, this.FaceMappers.Keys);
            return this.MapCurveAcrossFaces(startFace, curve, false);
        }
        public Curve MapCurve(FaceNode face, Curve curve)
        {
            if (curve == null)
            {
                throw new ArgumentNullException(StringTable.GetCachedString724());
            }
            // Called only for its checks, so that a null or unknown face throws before any
            // sampling starts.
            this.GetMapper(face);
            return this.MapCurveAcrossFaces(face, curve, false);
        }
        public Curve MapCurve(FaceNode face, Curve curve, bool direct)
        {
            if (curve == null)
            {
                throw new ArgumentNullException(StringTable.GetCachedString724());
            }
            FaceMap mapper = this.GetMapper(face);
            Curve result;
            // When direct is true, the face's own mapper maps the whole curve, even if the curve
            // runs onto other faces.
            if (direct)
            {
                result = mapper.MapCurve(curve);
            }
            else
            {
                result = this.MapCurveAcrossFaces(face, curve, false);
            }
            return result;
        }
        /// <summary>
        /// Scores each candidate that has a BrepFace by the distance from the point to its closest
        /// point on a duplicated face. A new candidate wins only if it is closer by more than the
        /// tolerance. Within the tolerance, a FlangeFace takes over from a BendableFace. For
        /// example, with tolerance 0.01, a bendable face at 0.003 and a flange at 0.005 differ by
        /// 0.002, so the flange wins and is kept at distance 0.005.
        /// </summary>
        private FaceNode FindNearestFace(Point3d point, IEnumerable<FaceNode> candidates)
        {
            FaceNode nearest = null;
            double nearestDistance = double.PositiveInfinity;
            double tolerance = UnitSettings.AbsoluteTolerance();
            foreach (FaceNode candidate in candidates)
            {
                if (candidate?.GetBrepFace() != null)
                {
                    // Each candidate's face is duplicated into a new Brep for ClosestPoint, so the
                    // cost of a call grows with the number of candidates.
                    double distance = candidate.GetBrepFace().DuplicateFace(false).ClosestPoint(point).DistanceTo(point);
                    if (distance + tolerance < nearestDistance)
                    {
                        nearest = candidate;
                        nearestDistance = distance;
                    }
                    else if (Math.Abs(distance - nearestDistance) <= tolerance && candidate is FlangeFace && nearest is BendableFace)
                    {
                        nearest = candidate;
                        nearestDistance = distance;
                    }
                }
            }
            // The winner must lie within twice the tolerance; with no candidate at all, the
            // reported distance stays PositiveInfinity.
            double limit = 2.0 * UnitSettings.AbsoluteTolerance();
            if (nearest == null || nearestDistance > limit)
            {
                throw new ToleranceException(nearestDistance, limit);
            }
            return nearest;
        }
        /// <summary>
        /// When direct is true or there is only one mapper, the whole curve is mapped at once.
        /// Otherwise the curve is split into runs of (face, start parameter, end parameter). Each
        /// run is trimmed, mapped by its own face's mapper, and the mapped pieces are joined.
        /// </summary>
        private Curve MapCurveAcrossFaces(FaceNode face, Curve curve, bool direct)
        {
            FaceMap mapper = this.GetMapper(face);
            if (direct || this.FaceMappers.Count == 1)
            {
                return mapper.MapCurve(curve);
            }
            Interval domain = curve.Domain;
            int sampleCount = SampleCount;
            FaceNode[] sampleFaces = new FaceNode[sampleCount];
            double[] sampleParameters = new double[sampleCount];
            // The first sample is given the caller's face directly, with no distance check at the
            // start parameter.
            sampleFaces[0] = face;
            sampleParameters[0] = domain.T0;
            // Samples are spaced evenly over the normalised domain, 49 steps for 50 samples. Each
            // sample's face is looked for first among the previous sample's face and that face's
            // neighbours, so the chain of faces follows the adjacency.
            for (int i = 1; i < sampleCount; i++)
            {
                double normalized = (double)i / (double)(sampleCount - 1);
                double parameter = domain.ParameterAt(normalized);
                sampleParameters[i] = parameter;
                Point3d point3d = curve.PointAt(parameter);
                sampleFaces[i] = this.FindNearestNeighbor(point3d, sampleFaces[i - 1]);
            }
            List<ValueTuple<FaceNode, double, double>> list = new List<ValueTuple<FaceNode, double, double>>();
            FaceNode currentFace = sampleFaces[0];
            double runStart = sampleParameters[0];
            for (int j = 1; j < sampleCount; j++)
            {
                if (sampleFaces[j] != currentFace)
                {
                    // When two neighbouring samples fall on different faces, FindTransitions
                    // narrows down where the change happens. For example, if samples 0 to 29 fall
                    // on A and sample 30 falls on B, the result holds (B, t), closing run (A, T0,
                    // t) and opening a B run at t.
                    foreach (ValueTuple<FaceNode, double> valueTuple in this.FindTransitions(curve, sampleParameters[j - 1], sampleParameters[j], currentFace, sampleFaces[j]))
                    {
                        FaceNode item = valueTuple.Item1;
                        double item2 = valueTuple.Item2;
                        list.Add(new ValueTuple<FaceNode, double, double>(currentFace, runStart, item2));
                        currentFace = item;
                        runStart = item2;
                    }
                }
            }
            // The last open run always ends at the final sampled parameter, which is the end of
            // the domain.
            list.Add(new ValueTuple<FaceNode, double, double>(currentFace, runStart, sampleParameters[sampleCount - 1]));
            // If no transitions were found, the untrimmed curve is mapped by the starting face's
            // mapper.
            if (list.Count == 1)
            {
                return mapper.MapCurve(curve);
            }
            List<Curve> list2 = new List<Curve>(list.Count);
            foreach (ValueTuple<FaceNode, double, double> valueTuple2 in list)
            {
                Curve segment = curve.Trim(valueTuple2.Item2, valueTuple2.Item3);
                if (segment != null)
                {
                    // Pieces where trimming fails, or that are shorter than the tolerance, are
                    // dropped, so list2 can have fewer entries than list.
                    if (!segment.IsShort(UnitSettings.AbsoluteTolerance()))
                    {
                        FaceMap segmentMapper = this.GetMapper(valueTuple2.Item1);
                        list2.Add(segmentMapper.MapCurve(segment));
                    }
                }
            }
            // Fails when every piece was dropped, so callers never get an empty result.
            if (list2.Count == 0)
            {
                throw new InvalidOperationException(StringTable.GetString729());
            }
            if (list2.Count == 1)
            {
                return list2[0];
            }
            return this.JoinSegments(list2, list);
        }
        /// <summary>
        /// Applies the same scoring rule as FindNearestFace, but only to the previous face and its
        /// neighbours that have mappers. This keeps a curve from jumping to a distant face that
        /// merely lies close in space.
        /// </summary>
        private FaceNode FindNearestNeighbor(Point3d point, FaceNode previous)
        {
            List<FaceNode> list = new List<FaceNode>
            {
                previous
            };
            IReadOnlyList<FaceNode> neighbors;
            if (this.FaceNeighbors.TryGetValue(previous, out neighbors))
            {
                foreach (FaceNode faceNode in neighbors)
                {
                    if (this.FaceMappers.ContainsKey(faceNode))
                    {
                        list.Add(faceNode);
                    }
                }
            }
            FaceNode nearest = null;
            double nearestDistance = double.PositiveInfinity;
            double tolerance = UnitSettings.AbsoluteTolerance();
            foreach (FaceNode faceNode2 in list)
            {
                if (faceNode2?.GetBrepFace() != null)
                {
                    double distance = faceNode2.GetBrepFace().DuplicateFace(false).ClosestPoint(point).DistanceTo(point);
                    if (distance + tolerance < nearestDistance)
                    {
                        nearest = faceNode2;
                        nearestDistance = distance;
                    }
                    else if (Math.Abs(distance - nearestDistance) <= tolerance && faceNode2 is FlangeFace && nearest is BendableFace)
                    {
                        nearest = faceNode2;
                        nearestDistance = distance;
                    }
                }
            }
            if (nearest != null && nearestDistance <= 2.0 * UnitSettings.AbsoluteTolerance())
            {
                return nearest;
            }
            // When no local candidate is within twice the tolerance, the search falls back to all
            // faces, and FindNearestFace throws if even that fails.
            return this.FindNearestFace(point, this.FaceMappers.Keys);
        }
        /// <summary>
        /// Tries to join the pieces first at the tolerance and then at ten times the tolerance. If
        /// neither gives exactly one curve, each piece is moved so its start meets the end of the
        /// previous piece, and the gap is logged. If joining still fails, the pieces are appended
        /// in order into a PolyCurve.
        /// </summary>
        private Curve JoinSegments(List<Curve> segments, List<ValueTuple<FaceNode, double, double>> runs)
        {
            double tolerance = UnitSettings.AbsoluteTolerance();
            double looseTolerance = tolerance * 10.0;
            Curve[] array = Curve.JoinCurves(segments, tolerance);
            if (array != null && array.Length == 1)
            {
                return array[0];
            }
            array = Curve.JoinCurves(segments, looseTolerance);
            if (array != null && array.Length == 1)
            {
                return array[0];
            }
            List<Curve> list = new List<Curve>(segments.Count)
            {
                segments[0].DuplicateCurve()
            };
            for (int i = 1; i < segments.Count; i++)
            {
                // The end point comes from the already-moved copy of the previous piece, so shifts
                // add up along the chain. For example, gaps of 0.05 and 0.03 move the third piece
                // by the sum of both move vectors.
                Point3d pointAtEnd = list[i - 1].PointAtEnd;
                Point3d pointAtStart = segments[i].PointAtStart;
                double gap = pointAtEnd.DistanceTo(pointAtStart);
                Curve curve = segments[i].DuplicateCurve();
                if (gap > tolerance)
                {
                    curve.Translate(pointAtEnd - pointAtStart);
                    // Each gap wider than the tolerance is logged in Segments with the faces on
                    // either side. The list is never cleared, so it gathers gaps from every curve
                    // this instance maps.
                    this.Segments.AddRun(gap, runs[i - 1].Item1, runs[i].Item1);
                }
                list.Add(curve);
            }
            array = Curve.JoinCurves(list, tolerance);
            if (array != null && array.Length == 1)
            {
                return array[0];
            }
            PolyCurve polyCurve = new PolyCurve();
            foreach (Curve curve2 in list)
            {
                polyCurve.Append(curve2);
            }
            return polyCurve;
        }
        /// <summary>
        /// Returns the transitions in curve order, each pairing the face being entered with the
        /// parameter where it is entered.
        /// </summary>
        private List<ValueTuple<FaceNode, double>> FindTransitions(Curve curve, double start, double end, FaceNode fromFace, FaceNode toFace)
        {
            List<ValueTuple<FaceNode, double>> list = new List<ValueTuple<FaceNode, double>>();
            this.FindTransitionsRecursive(curve, start, end, fromFace, toFace, list, 0);
            return list;
        }
        /// <summary>
        /// Checks the face at the midpoint. If that is a third face, one of neither side, and the
        /// depth is below MaxDepth, the interval is split in two and each half is solved
        /// separately, so every face crossed gets its own transition. Otherwise the method bisects
        /// between fromFace and whatever follows it.
        /// </summary>
        private void FindTransitionsRecursive(Curve curve, double start, double end, FaceNode fromFace, FaceNode toFace, List<ValueTuple<FaceNode, double>> output, int depth)
        {
            double middle = 0.5 * (start + end);
            Point3d point3d = curve.PointAt(middle);
            FaceNode faceNode = this.FindNearestNeighbor(point3d, fromFace);
            if (faceNode != fromFace && faceNode != toFace && depth < MaxDepth)
            {
                this.FindTransitionsRecursive(curve, start, middle, fromFace, faceNode, output, depth + 1);
                this.FindTransitionsRecursive(curve, middle, end, faceNode, toFace, output, depth + 1);
                return;
            }
            // Twenty halvings shrink the interval by a factor of 2^20, about a million; for
            // example, a span of 0.02 narrows to about 1.9e-8. start stays on fromFace, and end
            // stays off it.
            for (int j = 0; j < 20; j++)
            {
                middle = 0.5 * (start + end);
                point3d = curve.PointAt(middle);
                faceNode = this.FindNearestNeighbor(point3d, fromFace);
                if (faceNode == fromFace)
                {
                    start = middle;
                }
                else
                {
                    end = middle;
                }
            }
            // The end value is recorded because it is the first parameter known to lie off
            // fromFace, so the next run starts on the new face.
            output.Add(new ValueTuple<FaceNode, double>(toFace, end));
        }
        /// <summary>
        /// Number of evenly spaced samples taken along a curve before transitions are refined.
        /// </summary>
        private const int SampleCount = 50;
        /// <summary>
        /// Limits the nested splits to 8 levels, which is at most 256 sub-intervals for one sample
        /// gap.
        /// </summary>
        private const int MaxDepth = 8;
        private Dictionary<FaceNode, Transform> faceTransforms;
        private List<FaceNode> faces;
        private readonly IReadOnlyDictionary<FaceNode, IReadOnlyList<FaceNode>> faceNeighbors;
        private readonly IReadOnlyDictionary<FaceNode, FaceMap> faceMappers;
        private readonly SegmentRunList segments = new SegmentRunList();
    }
}
namespace Common
{
    /// <summary>
    /// Describes one cylindrical bend: an Origin and Axis, a ReferenceDirection that marks zero
    /// angle, a Radius, a Sign that flips the angle direction and the side of the radial offset,
    /// and a Placement that takes local developed coordinates to their final position.
    /// </summary>
    internal sealed class BendFrame
    {
        public Point3d Origin { get; set; }
        public Vector3d Axis { get; set; }
        public Vector3d ReferenceDirection { get; set; }
        public double Sign { get; set; } = 1.0;
        public double Radius { get; set; }
        public Transform Placement { get; set; }

        /// <summary>Moves the developed bend by a placement of its flat face.</summary>
        public void Transform(Transform xform) => Placement = xform * Placement;
    }
}
namespace FaceTraversal
{
    internal sealed class CylinderMapper : FaceMap
    {
        /// <summary>
        /// A null sampleCount falls back to 50. Smaller values are stored as given, and MapCurve
        /// raises them to at least 2.
        /// </summary>
        public CylinderMapper(BendFrame frame, int? sampleCount = null)
        {
            this.frame = frame ?? throw new ArgumentNullException(StringTable.GetString730());
            this.sampleCount = sampleCount.GetValueOrDefault(DefaultSampleCount);
        }
        public Point3d MapPoint(Point3d point)
        {
            double angle;
            double axial;
            VectorHelpers.ComputeAngle(point, this.frame.Origin, this.frame.Axis, this.frame.ReferenceDirection, out angle, out axial);
            // Sign is applied to the angle that ComputeAngle returns, and then Placement positions
            // the local point.
            Point3d point3d = VectorHelpers.MakePoint(this.frame.Sign * angle, axial, this.frame.Radius);
            return this.frame.Placement * point3d;
        }
        public Curve MapCurve(Curve curve)
        {
            if (curve == null)
            {
                throw new ArgumentNullException(StringTable.GetString731());
            }
            // The curve is mapped point by point and rebuilt through a degree-3 interpolation, so
            // the result is an approximation whose fidelity depends on the sample count.
            Point3d[] points = this.SamplePoints(curve, Math.Max(2, this.sampleCount));
            Curve interpolated = Curve.CreateInterpolatedCurve(points, 3);
            Curve result;
            if (interpolated == null)
            {
                // If interpolation returns null, a polyline through the same samples is used, so a
                // curve is always returned.
                result = new PolylineCurve(points);
            }
            else
            {
                result = interpolated;
            }
            return result;
        }
        /// <summary>
        /// Always reports false with Identity: a bend has no single rigid transform, so FaceMapper
        /// leaves these faces out of FaceTransforms, and MapPlane throws for them.
        /// </summary>
        public bool TryGetTransform(out Transform transform)
        {
            transform = Transform.Identity;
            return false;
        }
        public Point3d UnmapPoint(Point3d point)
        {
            // The inverse of Placement is computed on the first call and reused on later calls.
            if (!this.inverse.HasValue)
            {
                Transform transform;
                if (!this.frame.Placement.TryGetInverse(out transform))
                {
                    throw new InvalidOperationException(StringTable.GetString732());
                }
                this.inverse = new Transform?(transform);
            }
            Point3d point3d = this.inverse.Value * point;
            // Local X is read as an arc length along the radius, and Z as a radial offset. For
            // example, with Radius 2, Sign 1 and local point (π, 5, 0.5), the angle is π/2 and the
            // distance is 2.5, giving Origin + 5·Axis + 2.5·(Axis × ReferenceDirection).
            double angle = this.frame.Sign * point3d.X / this.frame.Radius;
            double distance = this.frame.Radius + this.frame.Sign * point3d.Z;
            // A point at or past the axis has no position on the cylinder; for example, Radius 2
            // with Sign 1 and Z = -2 gives a distance of 0 and throws.
            if (distance <= 0.0)
            {
                throw new InvalidOperationException(string.Format(StringTable.GetString733(), point3d.Z, this.frame.Radius) + StringTable.GetString734());
            }
            // Completes the in-plane frame, so that angle 0 lies along ReferenceDirection and
            // angle π/2 along this cross product.
            Vector3d vector3d = Vector3d.CrossProduct(this.frame.Axis, this.frame.ReferenceDirection);
            return this.frame.Origin + point3d.Y * this.frame.Axis + distance * (Math.Cos(angle) * this.frame.ReferenceDirection + Math.Sin(angle) * vector3d);
        }
        /// <summary>
        /// Requires a count of at least 2, because the step divides by count - 1; MapCurve
        /// guarantees this. All angles are collected first so that UnwrapAngles can adjust the
        /// whole sequence before any point is built, a step that MapPoint, working one point at a
        /// time, does not take.
        /// </summary>
        internal Point3d[] SamplePoints(Curve curve, int count)
        {
            Interval domain = curve.Domain;
            double[] angles = new double[count];
            double[] axials = new double[count];
            for (int i = 0; i < count; i++)
            {
                double parameter = domain.ParameterAt((double)i / (count - 1));
                VectorHelpers.ComputeAngle(curve.PointAt(parameter), this.frame.Origin, this.frame.Axis, this.frame.ReferenceDirection, out angles[i], out axials[i]);
            }
            VectorHelpers.UnwrapAngles(angles);
            Point3d[] points = new Point3d[count];
            for (int j = 0; j < count; j++)
            {
                Point3d point3d = VectorHelpers.MakePoint(this.frame.Sign * angles[j], axials[j], this.frame.Radius);
                points[j] = this.frame.Placement * point3d;
            }
            return points;
        }
        private const int DefaultSampleCount = 50;
        private readonly int sampleCount;
        private readonly BendFrame frame;
        private Transform? inverse;
    }
}
namespace Common
{
    /// <summary>
    /// Plain holder that pairs a BendFrame with an optional cached inverse transform.
    /// </summary>
    internal sealed class BendContext
    {
        public Transform? CachedInverse { get; set; }
        public BendFrame Frame { get; set; }
    }
    /// <summary>
    /// Append-only log of gaps closed while joining mapped curve pieces. Runs are added only
    /// through AddRun and are exposed read-only.
    /// </summary>
    public sealed class SegmentRunList
    {
        public IReadOnlyList<SegmentRun> Runs
        {
            get
            {
                return this.runs;
            }
        }
        public double MaxDistance
        {
            get
            {
                // An empty log gives 0; for example, runs of 0.02 and 0.05 give 0.05.
                double max = 0.0;
                foreach (SegmentRun run in this.runs)
                {
                    if (run.Distance > max)
                    {
                        max = run.Distance;
                    }
                }
                return max;
            }
        }
        internal void AddRun(double distance, FaceNode from, FaceNode to)
        {
            this.runs.Add(new SegmentRun(distance, from, to));
        }
        private readonly List<SegmentRun> runs = new List<SegmentRun>();
    }
    /// <summary>
    /// Immutable record of one closed gap: its width and the faces on either side.
    /// </summary>
    public readonly struct SegmentRun
    {
        public SegmentRun(double distance, FaceNode from, FaceNode to)
        {
            this.distance = distance;
            this.from = from;
            this.to = to;
        }
        public double Distance
        {
            get
            {
                return this.distance;
            }
        }
        public FaceNode From
        {
            get
            {
                return this.from;
            }
        }
        public FaceNode To
        {
            get
            {
                return this.to;
            }
        }
        private readonly double distance;
        private readonly FaceNode from;
        private readonly FaceNode to;
    }
    /// <summary>
    /// Raised when no face lies within the allowed distance of a point. Distance is the best
    /// distance found, or PositiveInfinity when no candidate had a face, and Tolerance is the limit
    /// it was checked against.
    /// </summary>
    internal class ToleranceException : InvalidOperationException
    {
        public ToleranceException(double distance, double tolerance) : base(string.Concat(string.Format(StringTable.GetDistanceFormat(), distance), string.Format(StringTable.GetToleranceFormat(), tolerance)))
        {
            this.distance = distance;
            this.tolerance = tolerance;
        }
        public double Distance
        {
            get
            {
                return this.distance;
            }
        }
        public double Tolerance
        {
            get
            {
                return this.tolerance;
            }
        }
        private readonly double distance;
        private readonly double tolerance;
    }
    /// <summary>
    /// Raised when a face has no mapper; it carries the face's index from GetIndex.
    /// </summary>
    internal class MissingFaceException : InvalidOperationException
    {
        public MissingFaceException(int faceId) : base(string.Format(StringTable.GetMissingFaceFormat(), faceId))
        {
            this.faceId = faceId;
        }
        public int FaceId
        {
            get
            {
                return this.faceId;
            }
        }
        private readonly int faceId;
    }
}
