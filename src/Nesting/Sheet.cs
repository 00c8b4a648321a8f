using GalneVio.Core.FaceNodes;
using GalneVio.Core.Unroller;
using GalneVio.Contracts.Domain;
using GalneVio.Core.Domain;
using App.Resources;
using Common;
using Model;

using Rhino;
using Rhino.Geometry;

using System.Collections.Generic;
using System.Linq;
using System;

namespace Nesting
{
    /// <summary>
    /// Represent a sheet metal part.
    /// <para>WithUnits, CloneWithMetadata and Transformed return a new instance and leave the original unchanged.</para>
    /// </summary>
    public class Sheet : ISheet
    {
        /// <summary>
        /// Unroller cache the grain meshes are built from.
        /// </summary>
        internal UnrollerCache _meshGrain = new UnrollerCache();

        /// <summary>
        /// MemberwiseClone copies share this list, so copies that add issues must give themselves a
        /// new list rather than append to this one.
        /// </summary>
        private List<SheetIssue> _issues = new List<SheetIssue>();

        /// <summary>
        /// Initializes an <b>empty</b> sheet.
        /// </summary>
        internal Sheet()
        {
            // Brep and FaceGraph stay null until Initialize runs, so members that read them fail
            // on a sheet that was only constructed.
            Id = Guid.NewGuid();
            Units = UnitSettings.UnitSystem();
            Bounds = (0, 0);
            Metadata = SheetMetadata.Empty;
        }

        public FaceTopology FaceGraph { get; private set; }

        /// <summary>
        /// The face nodes of the face graph, by key.
        /// </summary>
        public IReadOnlyDictionary<int, GalneVio.Core.FaceNodes.FaceNode> GetFaceNodes() =>
            FaceGraph.GetFaceNodes();

        /// <summary>
        /// The surface brep representation of the sheet.
        /// </summary>
        public Brep Brep { get; private set; }
        /// <summary>
        /// The index of the root face of the sheet.
        /// </summary>
        public int RootFaceIndex { get; private set; }
        /// <summary>
        /// The bend radius found for the sheet.
        /// </summary>
        public double BendRadius { get; private set; }
        /// <summary>
        /// The thickness of the sheet.
        /// </summary>
        public double Thickness { get; private set; }
        /// <summary>
        /// Gets the unique identifier for the instance.
        /// </summary>
        public Guid Id { get; private set; }
        /// <summary>
        /// The unit system of the sheet.
        /// </summary>
        public UnitSystem Units { get; private set; }
        /// <summary>
        /// The number of flanges of the sheet.
        /// </summary>
        public int NumberOfFlanges { get; private set; }
        /// <summary>
        /// The pair of face counts reported by the bend analysis.
        /// </summary>
        public (int, int) Bounds { get; private set; }
        /// <summary>
        /// The number of isolated holes.
        /// </summary>
        public int NumberOfIsolatedHoles { get; private set; }
        /// <summary>
        /// The number of non-isolated holes.
        /// </summary>
        public int NumberOfNonIsolatedHoles { get; private set; }
        /// <summary>
        /// The total number of holes of the sheet.
        /// </summary>
        public int NumberOfHoles => NumberOfIsolatedHoles + NumberOfNonIsolatedHoles + NumberOfCounterSinkHoles;
        /// <summary>
        /// The number of counter sink holes.
        /// </summary>
        public int NumberOfCounterSinkHoles { get; private set; }
        /// <summary>
        /// Indicates if the part is flat: a single face or no bendable faces.
        /// </summary>
        public bool IsFlatPart { get; private set; }
        /// <summary>
        /// The messages of the sheet's issues.
        /// </summary>
        public IReadOnlyList<string> Warnings => _issues.Select(i => i.Message).ToList();

        /// <summary>
        /// Issues found while building the sheet.
        /// </summary>
        public IReadOnlyList<SheetIssue> Issues => _issues;
        /// <summary>
        /// Optional index of the input side; null when none was given.
        /// </summary>
        public int? InputSideIndex { get; private set; }

        internal void SetInputSideIndex(int? inputSideIndex)
        {
            InputSideIndex = inputSideIndex;
        }

        /// <summary>
        /// All bend records on this sheet.
        /// </summary>
        public IReadOnlyList<IBendInfo> Bends => BendInfoImpl.CreateBendInfos(FaceGraph?.GetFaceNodes().Values);

        /// <summary>
        /// All flange records on this sheet.
        /// </summary>
        public IReadOnlyList<IFlangeInfo> Flanges => FlangeInfo.BuildFlangeInfos(FaceGraph?.GetFaceNodes().Values);

        /// <summary>
        /// All hole records on this sheet.
        /// </summary>
        public IReadOnlyList<IHoleInfo> Holes => HoleInfo.BuildHoles(FaceGraph?.GetFaceNodes().Values);

        /// <summary>All face records on this sheet.</summary>
        IReadOnlyList<IFaceInfo> ISheet.Faces => FaceInfo.BuildFaceInfos(FaceGraph?.GetFaceNodes().Values);

        /// <summary>
        /// Metadata of the sheet; empty when none was given.
        /// </summary>
        public SheetMetadata Metadata { get; private set; }

        /// <summary>
        /// Returns a copy of this sheet with the supplied metadata.
        /// </summary>
        ISheet ISheet.WithMetadata(SheetMetadata metadata) => CloneWithMetadata(metadata);

        /// <summary>
        /// Builds the grain meshes of this sheet from its unroller cache.
        /// </summary>
        /// <param name="mp">
        /// <see cref="Rhino.Geometry.MeshingParameters"/> to mesh with; may be null.
        /// </param>
        public GrainMeshes MeshWithGrain(MeshingParameters mp = null) =>
            GrainMeshBuilder.BuildGrainMeshes(this, _meshGrain, mp);

        /// <summary>
        /// Returns a copy of this Sheet with the supplied metadata. All other
        /// members are shared by reference; only the metadata is replaced.
        /// Pass null to clear metadata.
        /// </summary>
        public Sheet CloneWithMetadata(SheetMetadata meta)
        {
            // The copy shares Brep, FaceGraph, the issue list and the unroller cache with this
            // sheet; changing any of them through either sheet affects both.
            var copy = (Sheet)MemberwiseClone();
            copy.Metadata = meta ?? SheetMetadata.Empty;
            return copy;
        }

        /// <summary>
        /// Stores the unroller result in the unroller cache.
        /// </summary>
        internal void ApplyUnrolling(UnrollerResult output) => _meshGrain.SetResult(output);

        /// <summary>
        /// Returns a copy of this sheet with the given id, unit system and input side index.
        /// An issue is added when the unit system differs from the current one.
        /// </summary>
        public Sheet WithUnits(Guid id, UnitSystem unit, int? inputSideIndex)
        {
            // This is a shallow copy, like CloneWithMetadata, so everything except the assigned
            // members is shared with the original.
            var copy = (Sheet)MemberwiseClone();
            copy.Id = id;
            copy.Units = unit;
            copy.SetInputSideIndex(inputSideIndex);

            var cur = UnitSettings.UnitSystem();
            // The unit-mismatch issue is added only when the requested unit system differs from
            // the current one.
            if (unit != cur)
            {
                // A new list holding the old issues plus the new one, so the original's shared
                // list is left unchanged.
                var newIssues = new List<SheetIssue>(_issues)
                {
                    new SheetIssue(
                        StringTable.GetCachedString377(),
                        string.Format(StringTable.GetCachedString378(), unit, cur) + StringTable.GetCachedString379()),
                };
                copy._issues = newIssues;
            }

            return copy;
        }

        /// <summary>
        /// Fills in the sheet from the brep, its face graph, the root face index
        /// and the bend analysis.
        /// </summary>
        internal void Initialize(Brep brep, FaceTopology graph, int rootFaceIndex, BendAnalyzer core)
        {
            // The brep is duplicated, but the face graph is stored by reference.
            Brep = brep.DuplicateBrep();
            FaceGraph = graph;
            RootFaceIndex = rootFaceIndex;
            // A sheet is flat when it has one face or no BendableFace node. Flat sheets keep bend
            // radius 0, flanges 0 and bounds (0, 0).
            IsFlatPart = brep.Faces.Count == 1 || !graph.GetFaceNodes().Values.Any(n => n is BendableFace);

            Thickness = core.GetPlaneDistance();

            double resolvedBendRadius = 0.0;
            int resolvedFlanges = 0;
            (int, int) resolvedCounts = (0, 0);
            // Holes is built from FaceGraph, so this must come after FaceGraph is assigned above.
            var holes = Holes.Select(h => h.Kind).ToList();

            if (!IsFlatPart)
            {
                string issue;
                resolvedBendRadius = core.GetMinimumBendDistance(out issue);
                // The issue is only recorded; the returned radius is still used.
                if (issue != null)
                {
                    _issues.Add(new SheetIssue(StringTable.GetCachedString380(), issue));
                }
            }
            if (!IsFlatPart)
            {
                resolvedCounts = core.GetFaceCounts();
                resolvedFlanges = core.CountPairedFaces();
            }

            // Hole counts come from the hole kinds.
            this.BendRadius = resolvedBendRadius;

            this.NumberOfIsolatedHoles = holes.Count(k => k == HoleKind.Isolated);

            this.NumberOfFlanges = resolvedFlanges;
            this.Bounds = resolvedCounts;
            this.NumberOfCounterSinkHoles = holes.Count(k => k == HoleKind.CounterSink);
            this.NumberOfNonIsolatedHoles = holes.Count(k => k == HoleKind.NonIsolated);
        }

        /// <summary>
        /// Creates a copy of the current instance with its brep and face graph duplicated.
        /// </summary>
        public Sheet Clone()
        {
            // The new Sheet gets a fresh Guid, which is overwritten below so the clone keeps this
            // sheet's Id.
            var copy = new Sheet();
            copy.Brep = Brep.DuplicateBrep();
            // Brep and face graph are duplicated, while Metadata and the unroller cache are shared
            // with the source.
            copy.FaceGraph = this.FaceGraph.Clone();
            copy.Id = Id;
            copy.Units = Units;
            copy.RootFaceIndex = RootFaceIndex;
            copy.BendRadius = BendRadius;
            copy.Thickness = Thickness;
            copy.NumberOfFlanges = NumberOfFlanges;
            copy.Bounds = Bounds;
            copy.NumberOfIsolatedHoles = NumberOfIsolatedHoles;
            copy.NumberOfNonIsolatedHoles = NumberOfNonIsolatedHoles;
            copy.NumberOfCounterSinkHoles = NumberOfCounterSinkHoles;
            copy.IsFlatPart = IsFlatPart;
            // The clone gets its own list, but the SheetIssue entries are shared.
            copy._issues.AddRange(_issues);
            copy.SetInputSideIndex(InputSideIndex);
            copy.Metadata = Metadata;
            copy._meshGrain = _meshGrain;
            return copy;
        }

        /// <summary>
        /// Applies a rigid-body transform to this Sheet's Brep, every face node,
        /// every edge curve and midpoint, and (if present) the grain direction.
        /// Returns a new Sheet, or null if the Brep could not be transformed;
        /// this Sheet is unchanged.
        /// </summary>
        /// <param name="xform"> Must be a rigid transform (translation or rotation, no
        /// scale or shear).</param>
        /// <exception cref="ArgumentException"> Thrown if <paramref name="xform"/> is
        /// non-rigid.</exception>
        public Sheet Transformed(Transform xform)
        {
            // Identity returns a copy, never null, and skips the rigidity check.
            if (xform == Rhino.Geometry.Transform.Identity || xform.IsIdentity)
            {
                return Clone();
            }
            // A non-rigid transform throws before anything is copied.
            if (xform.IsRigid(1.490116119385e-08) != TransformRigidType.Rigid)
            {
                throw new ArgumentException(StringTable.GetCachedString381(),
                                            StringTable.GetCachedString382());
            }

            var copy = Clone();
            // A fresh cache, so the transformed copy does not share the source's unrolling result.
            copy._meshGrain = new UnrollerCache();

            // Transforming a duplicate means a failed transform returns null without touching any
            // existing brep.
            var brepDup = copy.Brep.DuplicateBrep();
            if (!brepDup.Transform(xform)) return null;
            copy.Brep = brepDup;

            foreach (var node in copy.FaceGraph.GetFaceNodes().Values)
            {
                var nodeFaceDup = node.GetBrepFace().DuplicateFace(false);
                // The face is replaced only when duplication succeeds; ApplyTransform runs on
                // every node regardless.
                if (nodeFaceDup != null && nodeFaceDup.Faces.Count > 0)
                {
                    nodeFaceDup.Transform(xform);
                    node.ReplaceFace(nodeFaceDup.Faces[0]);
                }
                node.ApplyTransform(xform);
            }

            foreach (var edge in copy.FaceGraph.GetEdges())
            {
                var edgeCurveDup = edge.GetCurve().DuplicateCurve();

                edgeCurveDup.Transform(xform);
                edge.ReplaceCurve(edgeCurveDup);
                // The midpoint is transformed and written back so it stays on the transformed edge
                // curve.
                var midpoint = edge.GetMidpoint();
                midpoint.Transform(xform);
                edge.SetMidpoint(midpoint);
            }

            // Vector3d is a value type, so transforming the copy leaves this sheet's metadata
            // unchanged. Sheets without a grain direction keep the cloned metadata.
            if (Metadata.GrainDirection is Vector3d grain)
            {
                var transformed = grain;
                transformed.Transform(xform);
                copy.Metadata = Metadata.WithGrainDirection(transformed);
            }

            return copy;
        }

        /// <summary>
        /// Gets the first root-face node of the sheet.
        /// </summary>
        public GalneVio.Core.FaceNodes.FaceNode GetRootFace() =>
            this.GetFaceNodes().FirstOrDefault(n => n.Value.IsRootFace()).Value;

        /// <summary>
        /// Gets bounding box
        /// </summary>
        /// <returns>
        /// an axis-aligned <see cref="Rhino.Geometry.BoundingBox"/> for the <see cref="Sheet.Brep"/>.
        /// </returns>
        public BoundingBox GetBoundingBox() => Brep.GetBoundingBox(true);

        /// <summary>
        /// This returns the sheet's own Brep, not a copy. A null Sheet throws
        /// NullReferenceException.
        /// </summary>
        public static implicit operator Brep(Sheet flat) => flat.Brep;

        /// <summary>
        /// Creates a list of the nodes belonging to a group
        /// </summary>
        /// <param name="groupId">
        /// the group id of the returned nodes.
        /// </param>
        public List<GalneVio.Core.FaceNodes.FaceNode> GetFaceGroup(int groupId = 0) =>
            FaceGraph.WithoutThicknessAndHoleFaces().GetFaceNodes()
                .Where(n => n.Value.GetGroupId() == groupId)
                .Select(n => n.Value)
                .ToList();
    }
}
