/*
 * Builds a sheet metal part from a Brep and its topology graph and reads its thickness, hole
 * counts, bend radius, bend counts and flange count through SheetAnalyzer. Initialize must run
 * after the internal constructor, because every property stays at its default until then.
 * Thickness is derived first and throws when no flange or opposite face exists, so a sheet that
 * fails there gets no counts at all. Clone copies the Brep and the graph, WithMetadata copies only
 * field references, and TransformGeometry moves the geometry of a clone.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.DocObjects;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Graph;
using GalneVio.Core.Utils;

namespace GalneVio.Core.Domain
{
    /// <summary>
    /// Represents a sheet metal part with its topology graph and extracted properties.
    /// </summary>
    public class Sheet
    {
        public Guid Id { get; } = Guid.NewGuid();
        public Brep Brep { get; private set; }
        public TopologyGraph TopologyGraph { get; private set; }
        public IReadOnlyDictionary<int, FaceNode> Faces => TopologyGraph.Faces;
        public int RootFaceIndex { get; private set; }
        public double BendRadius { get; private set; }
        public double Thickness { get; private set; }
        public int NumberOfFlanges { get; private set; }

        public int NumberOfIsolatedHoles { get; private set; }
        public int NumberOfNonIsolatedHoles { get; private set; }
        /// <summary>
        /// Sum of the three hole kinds. For example, 2 isolated, 1 non-isolated and 3 countersink
        /// holes give 6.
        /// </summary>
        public int NumberOfHoles => NumberOfIsolatedHoles + NumberOfNonIsolatedHoles + NumberOfCounterSinkHoles;
        public int NumberOfCounterSinkHoles { get; private set; }

        public bool IsFlatPart { get; private set; }

        /// <summary>
        /// Up receives the number of bend groups and Down the number of hems, in the order
        /// GetNumberOfBends returns them.
        /// </summary>
        public (int Up, int Down) BendCount { get; private set; } = (0, 0);

        private readonly List<string> _warnings = new List<string>();
        public IReadOnlyList<string> Warnings => _warnings;

        /// <summary>
        /// Additional metadata attached to this sheet by the owning sheet mode.
        /// </summary>
        public SheetMetadata Metadata { get; private set; } = SheetMetadata.Empty;

        /// <summary>
        /// Returns a shallow copy of this sheet with the supplied metadata replacing the
        /// current metadata reference. The new reference is stored by the copy, so no
        /// mutable metadata instance is shared between previous and updated sheets.
        /// </summary>
        public Sheet WithMetadata(SheetMetadata metadata)
        {
            // MemberwiseClone copies references, so the copy shares this sheet's Brep,
            // TopologyGraph and the same warnings list. Only Metadata is replaced.
            Sheet updated = (Sheet)MemberwiseClone();
            // A null argument is stored as SheetMetadata.Empty, so Metadata is never null.
            updated.Metadata = metadata ?? SheetMetadata.Empty;
            return updated;
        }

        internal Sheet() { }

        /// <summary>
        /// Fills every property from the graph and the analyzer. The analyzer methods throw
        /// TopologyException on input they cannot use, and that exception leaves Initialize part
        /// way through.
        /// </summary>
        internal void Initialize(Brep brep, TopologyGraph graph, int rootFaceIndex, SheetAnalyzer analyzer)
        {
            // Stores a duplicate, so later changes to the caller's Brep do not reach this sheet.
            Brep = brep.DuplicateBrep();
            TopologyGraph = graph;
            RootFaceIndex = rootFaceIndex;
            // A part counts as flat if it has a single Brep face or if no graph node is a
            // BendableFace.
            IsFlatPart = brep.Faces.Count == 1 || !Faces.Values.Any(f => f is BendableFace);

            // Runs for flat and bent parts alike, so every sheet needs a planar flange and a
            // matching opposite face.
            Thickness = analyzer.DeriveThickness();

            double bendRadius = 0.0;
            int numberOfIsolatedHoles = 0;
            int numberOfFlanges = 0;
            var bendCount = (Up: 0, Down: 0);
            int counterSinkHolesCandidates = 0;
            int numberOfNonIsolatedHoles = 0;

            // Hole counts are taken for every part, flat or bent.
            counterSinkHolesCandidates = analyzer.GetNumberOfCounterSinkHoles();
            numberOfIsolatedHoles = analyzer.GetNumberOfIsolatedHoles();
            numberOfNonIsolatedHoles = analyzer.GetNumberOfNonIsolatedHoles();

            // Flat parts skip this step and keep a bend radius of 0.
            if (!IsFlatPart)
            {
                bendRadius = analyzer.DeriveBendRadius(out var warning);
                // A warning is added only when bend radius came from hem faces instead of bend
                // faces.
                if (warning != null)
                    _warnings.Add(warning);
            }

            if (!IsFlatPart)
            {
                // Flat parts keep BendCount (0, 0) and NumberOfFlanges 0.
                bendCount = analyzer.GetNumberOfBends();
                numberOfFlanges = analyzer.GetNumberOfFlanges();
            }

            // The properties are assigned only after all analyzer calls succeed. An exception in
            // any call leaves these counts at their defaults.
            BendRadius = bendRadius;
            NumberOfIsolatedHoles = numberOfIsolatedHoles;
            NumberOfFlanges = numberOfFlanges;
            BendCount = bendCount;
            NumberOfCounterSinkHoles = counterSinkHolesCandidates;
            NumberOfNonIsolatedHoles = numberOfNonIsolatedHoles;
        }

        /// <summary>
        /// Unlike WithMetadata, this copies the Brep and the graph, so the clone can be changed
        /// without affecting this sheet. Metadata is shared by reference.
        /// </summary>
        public Sheet Clone()
        {
            var cloned = new Sheet
            {
                Brep = Brep.DuplicateBrep(),
                TopologyGraph = TopologyGraph.DeepClone(),
                RootFaceIndex = RootFaceIndex,
                BendRadius = BendRadius,
                Thickness = Thickness,
                NumberOfFlanges = NumberOfFlanges,
                BendCount = BendCount,
                NumberOfIsolatedHoles = NumberOfIsolatedHoles,
                NumberOfNonIsolatedHoles = NumberOfNonIsolatedHoles,
                NumberOfCounterSinkHoles = NumberOfCounterSinkHoles,
                IsFlatPart = IsFlatPart,
            };
            // The warnings list is readonly and cannot be set in the object initializer, so its
            // contents are copied in here.
            cloned._warnings.AddRange(_warnings);
            cloned.Metadata = Metadata;
            return cloned;
        }

        public Sheet TransformGeometry(Transform xform)
        {
            // An identity transform still returns a clone, so callers always get a separate
            // instance.
            if (xform == Transform.Identity || xform.IsIdentity) return Clone();
            var sheet = Clone();
            var newBrep = sheet.Brep.DuplicateBrep();
            // Returns null when Brep.Transform reports failure, and the clone is dropped.
            if (!newBrep.Transform(xform)) return null;
            sheet.Brep = newBrep;

            // Each face node gets new geometry, because the cloned graph still holds untransformed
            // face data.
            foreach (var face in sheet.TopologyGraph.Faces.Values)
            {
                var faceBrep = face.Face3D.DuplicateFace(false);
                // A face that cannot be duplicated keeps its old surface but is still told about
                // the transform.
                if (faceBrep != null && faceBrep.Faces.Count > 0)
                {
                    faceBrep.Transform(xform);
                    face.ReplaceFace(faceBrep.Faces[0]);
                }
                face.OnGeometryTransformed(xform);
            }
            foreach (var edge in sheet.TopologyGraph.Edges)
            {
                // Each edge curve is duplicated before the transform, so the clone never changes a
                // curve object it might share.
                var newCurve = edge.EdgeCurve.DuplicateCurve();
                newCurve.Transform(xform);
                edge.ReplaceEdgeCurve(newCurve);
                // The anchor point is read, transformed and written back, so the edge stores the
                // moved point.
                var newPoint = edge.AnchorPoint;
                newPoint.Transform(xform);
                edge.AnchorPoint = newPoint;
            }
            return sheet;
        }

        /// <summary>
        /// Returns null when no face is marked as root, because the default KeyValuePair holds a
        /// null Value.
        /// </summary>
        public FaceNode GetBaseFace() => Faces.FirstOrDefault(f => f.Value.IsRootFace).Value;
        public BoundingBox GetBoundingBox() => Brep.GetBoundingBox(true);

        public static implicit operator Brep(Sheet sheet) => sheet.Brep;

        public List<FaceNode> GetNodesFromSide(int sideIndex = 0)
        {
            // Builds a new graph without thickness faces, so the result holds only nodes on the
            // given side. Side 0 is the default.
            return TopologyGraph.CreateGraphWithoutThicknessFaces().Faces
                .Where(f => f.Value.SideIndex == sideIndex)
                .Select(f => f.Value).ToList();
        }
    }

    /// <summary>
    /// Analyzes topology graph to extract sheet metal features.
    /// </summary>
    public class SheetAnalyzer
    {
        private readonly TopologyGraph _graph;

        public SheetAnalyzer(TopologyGraph graph) => _graph = graph;

        /// <summary>
        /// Rounds to 3 decimals by default and drops duplicates. For example, 1.0004 and 0.9996
        /// both become 1.0 and give one entry, in ascending order.
        /// </summary>
        private List<double> GetBendRadii(int roundingPrecision = 3)
        {
            return _graph.Faces.Values
                .Where(face => face.FaceType == Core.FaceNodes.Enums.FaceType.Bend)
                .OfType<BendFace>()
                .Select(f => Math.Round(f.SurfaceRadiusRad, roundingPrecision))
                .Distinct()
                .OrderBy(radius => radius)
                .ToList();
        }

        public double DeriveBendRadius(out string warning)
        {
            warning = null;
            try
            {
                var bendRadii = GetBendRadii();
                // The list is sorted in ascending order, so Min equals its first element.
                if (bendRadii != null && bendRadii.Count > 0)
                    return bendRadii.Min();

                // Fallback used only when no bend faces exist. Hem radii are rounded and
                // deduplicated in the same way.
                var hemRadii = _graph.Faces.Values
                    .Where(f => f.FaceType == Core.FaceNodes.Enums.FaceType.Hem)
                    .OfType<HemFace>()
                    .Select(f => Math.Round(f.SurfaceRadiusRad, 3))
                    .Distinct()
                    .ToList();

                if (hemRadii.Count == 0)
                    throw new Core.Exceptions.TopologyException(
                        "TOPO_010",
                        "No bend faces found in the model. Sheet metal parts require at least one cylindrical bend surface to derive bend radius.");

                // A single distinct hem radius is used as the bend radius, with a warning.
                if (hemRadii.Count == 1)
                {
                    warning = "No bend faces found. Bend radius derived from the single hem face.";
                    return hemRadii[0];
                }

                // Two or more distinct hem radii give no single value, so 0 is returned with a
                // warning.
                warning = "No bend faces found and multiple hem faces with different radii exist. Bend radius set to 0.";
                return 0.0;
            }
            catch (Core.Exceptions.TopologyException)
            {
                // TopologyException is rethrown unchanged so its code, such as TOPO_010, is kept.
                // Any other error is wrapped as TOPO_011.
                throw;
            }
            catch (Exception ex)
            {
                throw new Core.Exceptions.TopologyException("TOPO_011", "Unexpected error while deriving bend radius: " + ex.Message, ex);
            }
        }

        public double DeriveThickness()
        {
            // Uses the first flange node that the dictionary enumerates. Thickness is measured at
            // that flange only.
            var flangeFace = _graph.Faces.Values
                .FirstOrDefault(face => face.FaceType == Core.FaceNodes.Enums.FaceType.Flange);
            Core.Utils.ValidationHelpers.ThrowIfNull(
                flangeFace,
                "TOPO_012",
                "No flange face found in topology graph. Sheet metal models must contain at least one planar flange surface.");

            var oppositeFaceNode = _graph.GetOppositeNode(flangeFace);
            Core.Utils.ValidationHelpers.ThrowIfNull(
                oppositeFaceNode,
                "TOPO_013",
                "No opposite face found for the selected flange. The topology graph may be malformed or the geometry is not valid sheet metal.");

            // Both faces must fit a plane within the graph's noise floor. Otherwise TOPO_015 is
            // thrown.
            if (!flangeFace.Face3D.TryGetPlane(out var flangePlane, _graph.NoiseFloor) ||
                !oppositeFaceNode.Face3D.TryGetPlane(out var oppositeFacePlane, _graph.NoiseFloor))
                throw new Core.Exceptions.TopologyException(
                    "TOPO_015",
                    "Could not extract a plane from the flange or its opposite face within the geometry's tolerance noise floor. The faces may be more distorted than their edge tolerances indicate.");

            // Distance from the opposite plane to the flange plane's origin. For example, a flange
            // at z=0 and an opposite face at z=2 give 2.
            var thickness = Math.Abs(oppositeFacePlane.DistanceTo(flangePlane.Origin));
            // Zero distance, such as a face paired with a coplanar face, is rejected along with
            // NaN and infinity.
            if (thickness <= 0 || double.IsNaN(thickness) || double.IsInfinity(thickness))
                throw new Core.Exceptions.TopologyException(
                    "TOPO_014",
                    $"Derived thickness is invalid (zero, negative, NaN, or Infinity). Distance value: {thickness}. This may indicate an issue with the geometry or topology graph.");

            return thickness;
        }

        public (int Up, int Down) GetNumberOfBends()
        {
            var allNodes = _graph.Faces.Values.ToList();
            // Each distinct non-empty BendGroupId among hem faces counts as one hem.
            var hemGroupIds = allNodes.OfType<HemFace>()
                .Select(h => h.BendGroupId)
                .Where(id => id != Guid.Empty)
                .ToHashSet();
            // Ungrouped hem faces are counted in pairs with integer division. For example, 3
            // ungrouped faces count as 1 hem.
            var unpairedHemFaces = allNodes.OfType<HemFace>().Count(h => h.BendGroupId == Guid.Empty) / 2;
            var totalHemCount = hemGroupIds.Count + unpairedHemFaces;

            // Bend faces whose group id also belongs to a hem are left out, so no group is counted
            // as both a bend and a hem. Ungrouped bend faces are ignored.
            var bendFaceGroups = _graph.Faces.Values.Where(f => f is BendFace).OfType<BendFace>()
                .Where(f => f.BendGroupId != Guid.Empty && !hemGroupIds.Contains(f.BendGroupId))
                .GroupBy(f => f.BendGroupId);
            // Each distinct group id counts once, however many faces share it.
            var numberOfBends = bendFaceGroups.Count();
            return (numberOfBends, totalHemCount);
        }

        public int GetNumberOfFlanges()
        {
            // Flange faces are halved with integer division. For example, 5 flange faces give 2.
            return _graph.Faces.Values.ToList().Where(f => f.FaceType == Core.FaceNodes.Enums.FaceType.Flange).Count() / 2;
        }

        public int GetNumberOfIsolatedHoles()
        {
            // A hole is one distinct non-empty HoleGroupId. Faces with an empty id are not
            // counted.
            return _graph.Faces.Values.OfType<IsolatedHoleFace>()
                .Where(f => f.HoleGroupId != Guid.Empty)
                .GroupBy(f => f.HoleGroupId)
                .Count();
        }

        public int GetNumberOfCounterSinkHoles()
        {
            // Same grouping rule as for isolated holes, applied to countersink faces.
            return _graph.Faces.Values.OfType<CounterSinkHoleFace>()
                .Where(f => f.HoleGroupId != Guid.Empty)
                .GroupBy(f => f.HoleGroupId)
                .Count();
        }

        public int GetNumberOfNonIsolatedHoles()
        {
            // Same grouping rule, applied to non-isolated hole faces.
            return _graph.Faces.Values.OfType<NonIsolatedHoleFace>()
                .Where(f => f.HoleGroupId != Guid.Empty)
                .GroupBy(f => f.HoleGroupId)
                .Count();
        }
    }
}
