// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;

namespace Rhino.Geometry
{
    public partial struct BoundingBox
    {
        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        {
            Min = new Point3d(minX, minY, minZ);
            Max = new Point3d(maxX, maxY, maxZ);
        }
        internal BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

        public Point3d Min { get; set; }
        public Point3d Max { get; set; }

        /// <summary>An empty (invalid) box: Min (1,0,0) > Max (-1,0,0); a Union fills it.</summary>
        public static BoundingBox Empty => new BoundingBox(1, 0, 0, -1, 0, 0);
        public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);

        /// <summary>Valid when both corners are valid and Min is not above Max on any axis.</summary>
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

        public Point3d Center => new Point3d(0.5 * (Min.X + Max.X), 0.5 * (Min.Y + Max.Y), 0.5 * (Min.Z + Max.Z));
        public Vector3d Diagonal => Max - Min;
        public double Volume => IsValid ? (Max.X - Min.X) * (Max.Y - Min.Y) * (Max.Z - Min.Z) : 0.0;

        /// <summary>Grows to hold the other box; an invalid box takes the other, an invalid other changes nothing.</summary>
        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            Union(other.Min);
            Union(other.Max);
        }

        /// <summary>Grows to hold the point; an invalid box becomes the point.</summary>
        public void Union(Point3d point)
        {
            if (!point.IsValid) return;
            if (!IsValid) { Min = point; Max = point; return; }
            Min = new Point3d(Math.Min(Min.X, point.X), Math.Min(Min.Y, point.Y), Math.Min(Min.Z, point.Z));
            Max = new Point3d(Math.Max(Max.X, point.X), Math.Max(Max.Y, point.Y), Math.Max(Max.Z, point.Z));
        }

        /// <summary>Moves every side out by amount (in by a negative amount); invalid boxes stay as they are.</summary>
        public void Inflate(double amount)
        {
            if (!IsValid) return;
            var d = new Vector3d(amount, amount, amount);
            Min -= d;
            Max += d;
        }

        /// <summary>Min &lt;= point &lt;= Max on every axis (the boundary counts as inside).</summary>
        public bool Contains(Point3d point) =>
            IsValid && point.IsValid &&
            point.X >= Min.X && point.X <= Max.X && point.Y >= Min.Y && point.Y <= Max.Y && point.Z >= Min.Z && point.Z <= Max.Z;

        /// <summary>Bottom (Min.Z) corners counter-clockwise from Min, then the top ones; null when invalid.</summary>
        public Point3d[] GetCorners()
        {
            if (!IsValid) return null;
            Point3d a = Min, b = Max;
            return new[]
            {
                new Point3d(a.X, a.Y, a.Z), new Point3d(b.X, a.Y, a.Z), new Point3d(b.X, b.Y, a.Z), new Point3d(a.X, b.Y, a.Z),
                new Point3d(a.X, a.Y, b.Z), new Point3d(b.X, a.Y, b.Z), new Point3d(b.X, b.Y, b.Z), new Point3d(a.X, b.Y, b.Z),
            };
        }

        /// <summary>The 12 edges: bottom loop, top loop, then the 4 verticals; null when invalid.</summary>
        public Line[] GetEdges()
        {
            Point3d[] c = GetCorners();
            if (c == null) return null;
            return new[]
            {
                new Line(c[0], c[1]), new Line(c[1], c[2]), new Line(c[2], c[3]), new Line(c[3], c[0]),
                new Line(c[4], c[5]), new Line(c[5], c[6]), new Line(c[6], c[7]), new Line(c[7], c[4]),
                new Line(c[0], c[4]), new Line(c[1], c[5]), new Line(c[2], c[6]), new Line(c[3], c[7]),
            };
        }

        /// <summary>Becomes the axis-aligned box around the 8 transformed corners.</summary>
        public bool Transform(Transform xform)
        {
            Point3d[] c = GetCorners();
            if (c == null) return false;
            BoundingBox box = Empty;
            foreach (Point3d p in c) box.Union(xform * p);
            this = box;
            return IsValid;
        }
    }
}
