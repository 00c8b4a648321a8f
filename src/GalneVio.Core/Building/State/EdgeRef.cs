using System;
using Rhino.Geometry;
using GalneVio.Core.Utils;

namespace GalneVio.Core.Building.State
{
    /// <summary>
    /// Structural reference to an edge: where it is (midpoint), how long it is,
    /// which way it runs (direction), and which feature created it (provenance).
    /// This is the primary identity for joining to edges that already existed,
    /// so references survive topology changes far better than a raw edge index.
    /// </summary>
    public sealed class EdgeRef
    {
        /// <summary>
        /// Direction is stored in canonical form, so v and -v give the same Direction. A zero
        /// vector is stored as Vector3d.Unset.
        /// </summary>
        public EdgeRef(Point3d midpoint, Vector3d direction, double length, Guid createdByFeature = default)
        {
            Midpoint = midpoint;
            Direction = NormalizeDirection(direction);
            Length = length;
            CreatedByFeature = createdByFeature;
        }

        public Point3d Midpoint { get; }
        public Vector3d Direction { get; }
        public double Length { get; }
        public Guid CreatedByFeature { get; }

        /// <summary>Builds a reference from an existing brep edge.</summary>
        public static EdgeRef FromEdge(BrepEdge edge, Guid createdByFeature = default)
        {
            if (edge == null) throw new ArgumentNullException(nameof(edge));
            Point3d mid = edge.PointAtNormalizedLength(0.5);
            Vector3d delta = edge.PointAtEnd - edge.PointAtStart;
            double len = edge.GetLength();
            // delta is passed unnormalised; the constructor unitizes and canonicalises it.
            return new EdgeRef(mid, delta, len, createdByFeature);
        }

        /// <summary>
        /// True when a candidate edge is the same structural edge. Compares
        /// midpoint and length within tolerance; direction is compared when the
        /// reference carries one.
        /// </summary>
        public bool Matches(BrepEdge candidate)
        {
            if (candidate == null) return false;

            Point3d mid = candidate.PointAtNormalizedLength(0.5);
            // Midpoint and length share the same absolute tolerance. An edge extended equally at
            // both ends keeps its midpoint but fails on length.
            if (mid.DistanceTo(Midpoint) > Tolerances.AbsoluteTolerance) return false;

            if (Math.Abs(candidate.GetLength() - Length) > Tolerances.AbsoluteTolerance) return false;

            // Direction is direction-only (no end-order asymmetry): an edge can
            // be matched in its reversed orientation. When the candidate is
            // degenerate the direction cannot be trusted, so a coincident
            // midpoint/length match stands on its own -- compare directions only
            // when both are valid.
            Vector3d candidateDir = NormalizeDirection(candidate.PointAtEnd - candidate.PointAtStart);
            // A degenerate direction on either side skips the angle test, leaving midpoint and
            // length to decide.
            if (!candidateDir.IsValid || !Direction.IsValid) return true;

            double dot = Math.Abs(candidateDir * Direction);
            // Edges match within the angle tolerance in either sense. With a 1 degree tolerance,
            // dot must be at least about 0.99985.
            double threshold = Math.Cos(Tolerances.AngleToleranceRadians);
            return dot >= threshold;
        }

        // Direction is an unoriented axis (start vs end order carries no
        // meaning), so normalise the sign by canonicalising: negate the vector
        // when its leading component is negative.
        private static Vector3d NormalizeDirection(Vector3d v)
        {
            Vector3d d = v;
            if (!d.Unitize()) return Vector3d.Unset;
            // The sign is chosen so the first non-negligible component is positive. For example,
            // (-1,0,0) becomes (1,0,0) and (0,-0.6,0.8) becomes (0,0.6,-0.8). The 1e-9 band treats
            // round-off in X or Y as zero.
            if (d.X < -1e-9
                || (Math.Abs(d.X) <= 1e-9 && d.Y < -1e-9)
                || (Math.Abs(d.X) <= 1e-9 && Math.Abs(d.Y) <= 1e-9 && d.Z < 0))
            {
                d.Reverse();
            }
            return d;
        }
    }
}
