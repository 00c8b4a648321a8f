using Common;
using Rhino.Geometry;

namespace Flattening
{
    /// <summary>
    /// Identifies an edge by its midpoint, canonical direction and length, and by the
    /// feature that created it.
    /// </summary>
    public sealed class EdgeSignature
    {
        private readonly Point3d _midpoint;
        private readonly Vector3d _direction;
        private readonly double _length;
        private readonly System.Guid _createdByFeature;

        public EdgeSignature(Point3d midpoint, Vector3d direction, double length, System.Guid createdByFeature = default)
        {
            _midpoint = midpoint;
            // Canonicalizing here makes one edge give the same stored direction whichever way it
            // is traversed.
            _direction = Canonicalize(direction);
            _length = length;
            _createdByFeature = createdByFeature;
        }

        /// <summary>Midpoint of the edge.</summary>
        public Point3d Midpoint => _midpoint;

        /// <summary>Unit direction, oriented canonically; Unset for a zero-length edge.</summary>
        public Vector3d Direction => _direction;

        /// <summary>Length of the edge.</summary>
        public double Length => _length;

        /// <summary>Identity of the feature that created the edge.</summary>
        public System.Guid CreatedByFeature => _createdByFeature;

        /// <summary>
        /// Creates a signature from an edge of the current Brep.
        /// </summary>
        /// <param name="selectedEdge">An edge from the current Brep.</param>
        /// <param name="createdByFeature">Identity of the feature that created the edge.</param>
        public static EdgeSignature FromEdge(
            BrepEdge selectedEdge,
            System.Guid createdByFeature = default)
        {
            if (selectedEdge == null)
            {
                throw new System.ArgumentNullException("selectedEdge");
            }

            var mid = selectedEdge.PointAtNormalizedLength(0.5);
            // This uses the chord from start to end, not a tangent. For a straight edge the two
            // agree.
            var direction = selectedEdge.PointAtEnd - selectedEdge.PointAtStart;
            var length = selectedEdge.GetLength();

            return new EdgeSignature(mid, direction, length, createdByFeature);
        }

        /// <summary>
        /// True when the edge has this signature's midpoint and length within tolerance and
        /// runs parallel to its direction.
        /// </summary>
        public bool IsSameEdge(BrepEdge edge)
        {
            if (edge == null)
            {
                return false;
            }

            var mid = edge.PointAtNormalizedLength(0.5);
            if (mid.DistanceTo(Midpoint) > UnitSettings.AbsoluteTolerance())
            {
                return false;
            }
            if (System.Math.Abs(edge.GetLength() - Length) > UnitSettings.AbsoluteTolerance())
            {
                return false;
            }

            var direction = Canonicalize(edge.PointAtEnd - edge.PointAtStart);
            // When either chord cannot be unitized, for example a zero-length or closed edge,
            // direction is not compared. Midpoint and length alone decide.
            if (!direction.IsValid || !Direction.IsValid)
            {
                return true;
            }

            // The absolute value accepts antiparallel directions too. An angle tolerance of 0.01
            // rad gives a limit of cos(0.01) ≈ 0.99995.
            var dot = System.Math.Abs(direction * Direction);
            var limit = System.Math.Cos(UnitSettings.AngleTolerance());
            return dot >= limit;
        }

        private static Vector3d Canonicalize(Vector3d vector)
        {
            var result = vector;
            if (!result.Unitize())
            {
                // Unset has IsValid false, which IsSameEdge treats as "direction unknown".
                return Vector3d.Unset;
            }
            // The first component that is not near zero is made positive, with 1e-9 slack on X and
            // Y. Examples: (-1,0,0) becomes (1,0,0), and (0,-0.6,0.8) becomes (0,0.6,-0.8).
            if (result.X < -1e-09
                || (System.Math.Abs(result.X) <= 1e-09 && result.Y < -1e-09)
                || (System.Math.Abs(result.X) <= 1e-09 && System.Math.Abs(result.Y) <= 1e-09 && result.Z < 0d))
            {
                result.Reverse();
            }
            return result;
        }
    }
}
