/*
 * Turns the hole faces among a part's face nodes into IHoleInfo records. Faces are grouped into
 * holes, and the groups are numbered in order of their lowest face index. BuildHole gives each
 * group a label, an owning flange, a kind, a center, an axis and a radius. A hole is round when
 * any of its faces fits a cylinder; the widest fit gives the axis and radius, and its origin is
 * moved onto the flange plane, or onto an adjacent bendable face when there is no flange plane.
 * Non-round holes use the mean of their face anchors as center, with the flange normal or world Z
 * as axis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Common;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using GalneVio.Contracts.Domain;
using GalneVio.Core.FaceNodes;

namespace Nesting
{
    /// <summary>
    /// Instances come only from BuildHole through the private constructor, and every property
    /// setter is private, so a record cannot be changed after it is built.
    /// </summary>
    internal sealed class HoleInfo : IHoleInfo
    {
        private HoleKind kind;

        private Point3d center;

        private Vector3d axis;

        private double radius;

        private bool isRound;

        private string id = string.Empty;

        private string flangeId = string.Empty;

        private HoleInfo()
        {
        }

        public string Id { get => id; private set => id = value; }

        public string FlangeId { get => flangeId; private set => flangeId = value; }

        public HoleKind Kind { get => kind; private set => kind = value; }

        public Point3d Center { get => center; private set => center = value; }

        public Vector3d Axis { get => axis; private set => axis = value; }

        public double Radius { get => radius; private set => radius = value; }

        public bool IsRound { get => isRound; private set => isRound = value; }

        /// <summary>
        /// Returns an empty list for null input or when no hole faces exist. Numbers start at 1 and
        /// follow GroupHoleFaces order, so groups whose smallest indices are 3 and 7 get numbers 1
        /// and 2.
        /// </summary>
        internal static IReadOnlyList<IHoleInfo> BuildHoles(IEnumerable<FaceNode> faces)
        {
            if (faces == null)
                return Array.Empty<IHoleInfo>();
            List<List<HoleFace>> list = GroupHoleFaces(faces);
            if (list.Count == 0)
                return Array.Empty<IHoleInfo>();
            List<IHoleInfo> list2 = new List<IHoleInfo>();
            int num = 1;
            foreach (List<HoleFace> item in list)
            {
                list2.Add(BuildHole(item, num++));
            }
            return list2;
        }

        /// <summary>
        /// A face with an empty hole group id forms a hole of its own, while faces sharing a
        /// non-empty id merge into one group sorted by face index. Every group holds at least one
        /// face, so the final sort by smallest index cannot hit an empty Min, and numbering does
        /// not depend on which kind of group was added first.
        /// </summary>
        internal static List<List<HoleFace>> GroupHoleFaces(IEnumerable<FaceNode> faces)
        {
            List<HoleFace> list = faces.OfType<HoleFace>().ToList();
            List<List<HoleFace>> list2 = new List<List<HoleFace>>();
            list2.AddRange((from g in list
                            where g.GetHoleGroupId() == Guid.Empty
                            select new List<HoleFace> { g }));
            list2.AddRange((from g in list.Where((HoleFace h) => h.GetHoleGroupId() != Guid.Empty)
                            group g by g.GetHoleGroupId()).Select((IGrouping<Guid, HoleFace> grouping) =>
                                (from f in grouping
                                 orderby f.GetIndex()
                                 select f).ToList()));
            return (from g in list2
                    orderby g.Min((HoleFace h) => h.GetIndex())
                    select g).ToList();
        }

        private static HoleInfo BuildHole(List<HoleFace> holeFaces, int number)
        {
            FlangeFace flange = FindFlange(holeFaces);
            // The plane is read only when a flange exists and yields one; otherwise flangePlane
            // stays Unset and is not used below.
            bool hasPlane = flange != null && FlangeInfo.TryGetPlane(flange, out Plane _);
            Plane flangePlane = Plane.Unset;
            if (hasPlane)
            {
                FlangeInfo.TryGetPlane(flange, out flangePlane);
            }
            bool flag = false;
            Cylinder best = default(Cylinder);
            foreach (HoleFace item in holeFaces)
            {
                // flag records whether any fit has succeeded, so the first fit is kept whatever
                // its radius, and later fits replace it only if wider. For example, fits of radius
                // 2 and then 3 leave a radius of 3.
                if (FaceShape.TryFitCylinder(item.GetBrepFace(), UnitSettings.AbsoluteTolerance(), out Cylinder cylinder) && (!flag || cylinder.Radius > best.Radius))
                {
                    best = cylinder;
                    flag = true;
                }
            }
            HoleInfo result = new HoleInfo();
            // The label comes from formatting the hole number into a cached resource string.
            result.Id = string.Format(StringTable.GetCachedString375(), number);
            result.FlangeId = flange == null ? string.Empty : FlangeInfo.GetFlangeLabel(flange);
            result.Kind = ClassifyKind(holeFaces);
            result.IsRound = flag;
            // With no cylinder fit, Radius keeps its default of 0.
            if (!flag)
            {
                result.Center = ComputeCentroid(holeFaces);
                result.Axis = hasPlane ? flangePlane.Normal : Vector3d.ZAxis;
                return result;
            }
            Vector3d holeAxis = best.Axis;
            // A unit axis makes direction * extent in ProjectOntoBendFaces a true distance.
            holeAxis.Unitize();
            Point3d pt;
            if (!hasPlane)
            {
                pt = ProjectOntoBendFaces(holeFaces, best.BasePlane.Origin, holeAxis);
            }
            else
            {
                pt = IntersectPlane(best.BasePlane.Origin, holeAxis, flangePlane);
            }
            result.Center = pt;
            result.Axis = holeAxis;
            result.Radius = best.Radius;
            return result;
        }

        /// <summary>
        /// Picks the flange that shares the most edge length with the hole. For each edge, the face
        /// on the other side adds the edge's curve length to its total if it is a FlangeFace, and
        /// an edge with no curve adds 0. Flanges with group id 0 are preferred when any are
        /// present, and ties are ordered by GetPlane. Returns null when no flange is adjacent.
        /// </summary>
        private static FlangeFace FindFlange(List<HoleFace> holeFaces)
        {
            Dictionary<FlangeFace, double> dictionary = new Dictionary<FlangeFace, double>();
            foreach (HoleFace item in holeFaces)
            {
                foreach (EdgeLink item2 in item.GetEdges())
                {
                    if (((item2.GetFirstFace() == item) ? item2.GetSecondFace() : item2.GetFirstFace()) is FlangeFace key)
                    {
                        // For a new key, TryGetValue leaves value at 0, so the first edge starts
                        // the sum.
                        dictionary.TryGetValue(key, out double value);
                        dictionary[key] = value + (item2.GetCurve()?.GetLength() ?? 0.0);
                    }
                }
            }
            IEnumerable<KeyValuePair<FlangeFace, double>> source = (dictionary.Keys.Any((FlangeFace f) => f.GetGroupId() == 0) ? dictionary.Where((KeyValuePair<FlangeFace, double> kv) => kv.Key.GetGroupId() == 0) : dictionary);
            return source.OrderByDescending((KeyValuePair<FlangeFace, double> kv) => kv.Value).ThenBy((KeyValuePair<FlangeFace, double> kv) => kv.Key.GetPlane())
                .Select((KeyValuePair<FlangeFace, double> kv) => kv.Key)
                .FirstOrDefault();
        }

        /// <summary>
        /// Tries the distinct bendable faces next to the hole, group id 0 first and then by index.
        /// Returns the hit nearest origin on the first face the line meets, or origin itself if no
        /// face is hit.
        /// </summary>
        private static Point3d ProjectOntoBendFaces(List<HoleFace> holeFaces, Point3d origin, Vector3d direction)
        {
            foreach (BendableFace item in from f in holeFaces.SelectMany((HoleFace hole) => hole.GetAdjacentFaces()).OfType<BendableFace>().Distinct()
                                          orderby f.GetGroupId() != 0 ? 1 : 0, f.GetIndex()
                                          select f)
            {
                BoundingBox boundingBox = item.GetBrepFace().GetBoundingBox(true);
                // The line reaches past the face's box on both sides. With a diagonal of 10 and
                // the box center 5 from origin, extent is 15, giving a 30-long line centered on
                // origin.
                double extent = boundingBox.Diagonal.Length + origin.DistanceTo(boundingBox.Center);
                CurveIntersections intersections = Intersection.CurveSurface(new LineCurve(origin - direction * extent, origin + direction * extent), item.GetBrepFace().UnderlyingSurface(), UnitSettings.AbsoluteTolerance(), UnitSettings.AbsoluteTolerance());
                if (intersections != null && intersections.Count > 0)
                {
                    IEnumerable<Point3d> source = intersections.Select((IntersectionEvent ev) => ev.PointA);
                    return source.OrderBy((Point3d p) => p.DistanceTo(origin)).First();
                }
            }
            return origin;
        }

        /// <summary>
        /// Solves Normal·(point + t·direction − Origin) = 0 for t. When direction is nearly
        /// parallel to the plane (dot product below 1e-9), it returns the closest point instead.
        /// Example: plane z=5, point (0,0,0) and direction (0,0,1) give a dot product of 1, t = 5
        /// and the result (0,0,5).
        /// </summary>
        private static Point3d IntersectPlane(Point3d point, Vector3d direction, Plane plane)
        {
            double num = plane.Normal * direction;
            if (Math.Abs(num) < 1E-09)
                return plane.ClosestPoint(point);
            return point + direction * (plane.Normal * (plane.Origin - point) / num);
        }

        /// <summary>
        /// Averages the face anchors. The groups from GroupHoleFaces are never empty, so the
        /// divisor is at least 1.
        /// </summary>
        private static Point3d ComputeCentroid(List<HoleFace> holeFaces)
        {
            double sumX = 0.0;
            double sumY = 0.0;
            double sumZ = 0.0;
            foreach (HoleFace item in holeFaces)
            {
                Point3d anchor = item.GetAnchor();
                sumX += anchor.X;
                sumY += anchor.Y;
                sumZ += anchor.Z;
            }
            return new Point3d(sumX / holeFaces.Count, sumY / holeFaces.Count, sumZ / holeFaces.Count);
        }

        /// <summary>
        /// A countersink face makes the whole hole CounterSink. Otherwise a NonIsolatedHoleFace, or
        /// any face touching a bendable face, makes it NonIsolated. All other holes are Prebuilt.
        /// </summary>
        private static HoleKind ClassifyKind(List<HoleFace> holeFaces)
        {
            if (holeFaces.Any((HoleFace v) => v is CounterSinkHoleFace))
                return HoleKind.CounterSink;
            if (holeFaces.Any((HoleFace v) => v is NonIsolatedHoleFace || v.GetAdjacentFaces().Any((FaceNode n) => n is BendableFace)))
                return HoleKind.NonIsolated;
            return HoleKind.Prebuilt;
        }
    }
}
