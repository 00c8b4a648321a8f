/*
 * Builds read-only face and flange descriptions from face nodes. FaceInfo.BuildFaceInfos sorts the
 * nodes by index and first precomputes owner labels for bend-group and hole-group faces. It then
 * maps each node to a kind, a side index and an owner label. FlangeInfo supplies the flange label
 * used there and builds flange records only for flanges that yield a valid plane. Both builders
 * return an empty list for null input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Common;
using App.Resources;
using GalneVio.Contracts.Domain;
using GalneVio.Core.FaceNodes;

namespace Nesting
{
    /// <summary>
    /// <see cref="IFaceInfo"/> implementation.
    /// </summary>
    internal sealed class FaceInfo : IFaceInfo
    {
        public int FaceIndex { get; private set; }
        public FaceKind Kind { get; private set; }
        /// <summary>
        /// -1 marks a face with no side; BuildFaceInfos sets it for every kind outside the
        /// side-bearing ones.
        /// </summary>
        public int SideIndex { get; private set; } = -1;
        public string OwnerId { get; private set; } = string.Empty;

        private FaceInfo() { }

        internal static IReadOnlyList<IFaceInfo> BuildFaceInfos(IEnumerable<FaceNode> nodes)
        {
            if (nodes == null) return Array.Empty<IFaceInfo>();

            // The result list keeps this ascending index order.
            var ordered = nodes.OrderBy(n => n.GetIndex()).ToList();

            // Every bendable face in one bend group gets the label built from that group's first
            // face, keyed by face index.
            var bendLabels = ordered.OfType<BendableFace>()
                .GroupBy(b => b.GetBendGroupId())
                .SelectMany(g =>
                {
                    string label = BendInfoImpl.BuildBendLabel(g.First());
                    return g.Select(b => (Id: b.GetIndex(), label));
                })
                .ToDictionary(x => x.Id, x => x.label);

            var holeLabels = new Dictionary<int, string>();
            var holeGroups = HoleInfo.GroupHoleFaces(ordered);
            for (int groupIndex = 0; groupIndex < holeGroups.Count; groupIndex++)
            {
                foreach (var hole in holeGroups[groupIndex])
                    holeLabels[hole.GetIndex()] = string.Format(StringTable.GetCachedString375(), groupIndex + 1);
            }

            return ordered.Select(node =>
            {
                var kind = ToKind(node);
                return new FaceInfo
                {
                    FaceIndex = node.GetIndex(),
                    Kind = kind,
                    SideIndex = (kind == FaceKind.Unknown || kind == FaceKind.Flange || kind == FaceKind.Bendable || kind == FaceKind.Hem) && node.GetGroupId() is >= 0 and <= 1
                        ? node.GetGroupId()
                        : -1,
                    OwnerId = kind switch
                    {
                        FaceKind.Flange => FlangeInfo.GetFlangeLabel(node),
                        FaceKind.Hem or FaceKind.Bendable => bendLabels[node.GetIndex()],
                        FaceKind.Hole => holeLabels[node.GetIndex()],
                        _ => string.Empty
                    }
                };
            }).ToList<IFaceInfo>();
        }

        /// <summary>
        /// Cases are tested top to bottom, so a node matching several types takes the first listed
        /// kind.
        /// </summary>
        private static FaceKind ToKind(FaceNode node) => node switch
        {
            FlangeFace => FaceKind.Flange,
            HemFace => FaceKind.Hem,
            BendableFace => FaceKind.Bendable,
            ThicknessFace => FaceKind.Thickness,
            HoleFace => FaceKind.Hole,
            _ => FaceKind.Unknown
        };
    }

    /// <summary>
    /// <see cref="IFlangeInfo"/> implementation.
    /// </summary>
    internal sealed class FlangeInfo : IFlangeInfo
    {
        public string Id { get; private set; } = string.Empty;
        public Plane Plane { get; private set; } = Plane.Unset;
        public double Area { get; private set; }
        public int SideIndex { get; private set; }

        private FlangeInfo() { }

        internal static IReadOnlyList<IFlangeInfo> BuildFlangeInfos(IEnumerable<FaceNode> nodes)
        {
            if (nodes == null) return Array.Empty<IFlangeInfo>();

            var flanges = new List<IFlangeInfo>();
            // Flanges whose plane fails TryGetPlane are left out, so the list can be shorter than
            // the flange count.
            foreach (var f in nodes.OfType<FlangeFace>().OrderBy(f => f.GetIndex()))
            {
                if (TryGetPlane(f, out var plane))
                {
                    flanges.Add(new FlangeInfo
                    {
                        Id = GetFlangeLabel(f),
                        Plane = plane,
                        Area = f.GetAreaMass()?.Area ?? 0.0,
                        SideIndex = f.GetGroupId()
                    });
                }
            }
            return flanges;
        }

        internal static string GetFlangeLabel(FaceNode n)
        {
            // Without a label, the format string is filled with the face index.
            return !string.IsNullOrEmpty(n.GetLabel())
                ? n.GetLabel()
                : string.Format(StringTable.GetCachedString376(), n.GetIndex());
        }

        internal static bool TryGetPlane(FaceNode node, out Plane plane)
        {
            // Flange faces report their stored plane and succeed only if it is valid.
            if (node is FlangeFace fe)
            {
                plane = fe.GetPlane();
                return plane.IsValid;
            }
            // Other nodes succeed if their Brep face surface is planar within the absolute
            // tolerance.
            if (node?.GetBrepFace() is Surface s && s.TryGetPlane(out plane, UnitSettings.AbsoluteTolerance()))
                return true;

            // A null node also ends here.
            plane = Plane.Unset;
            return false;
        }
    }
}
