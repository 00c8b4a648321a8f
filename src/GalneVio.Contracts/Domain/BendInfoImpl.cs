/*
 * Turns a sheet's face nodes into bend records. Bendable faces are ordered by index and grouped by
 * bend id. Each group becomes one immutable record whose label, hem flag, angle and direction come
 * from its lowest-index face, and whose radius is the smallest in the group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.FaceNodes.Enums;

namespace GalneVio.Contracts.Domain
{
    /// <summary>Builds the bend records of a sheet: one per bend, the faces of a bend sharing its bend id.</summary>
    internal static class BendInfoImpl
    {
        internal static IReadOnlyList<IBendInfo> CreateBendInfos(IEnumerable<FaceNode> nodes)
        {
            if (nodes == null) return Array.Empty<IBendInfo>();

            return nodes.OfType<BendableFace>()
                .OrderBy(b => b.GetIndex())
                .GroupBy(b => b.GetBendId() == Guid.Empty ? (object)b.GetIndex() : b.GetBendId())
                .Select(g => (IBendInfo)new BendInfo(
                    BuildBendLabel(g.First()),
                    g.First() is HemFace,
                    g.First().GetBendAngle(),
                    g.Min(b => b.GetBendRadius()),
                    g.First().GetBendDirection()))
                .ToList();
        }

        internal static string BuildBendLabel(BendableFace bend)
            => (bend is HemFace ? "HB" : "B") + "-" + bend.GetLabel();

        private sealed class BendInfo(string id, bool isHem, double angle, double radius, BendDirection direction) : IBendInfo
        {
            public string Id { get; } = id;
            public bool IsHem { get; } = isHem;
            public double Angle { get; } = angle;
            public double Radius { get; } = radius;
            public BendDirection Direction { get; } = direction;
        }
    }
}
