// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;

namespace Rhino.Geometry
{
    public partial struct Line
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Line(double x0, double y0, double z0, double x1, double y1, double z1) : this(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1)) { }
        public Line(Point3d start, Vector3d span) : this(start, start + span) { }
        /// <summary>From start along the unitized direction for length (a zero direction falls back to +Z).</summary>
        public Line(Point3d start, Vector3d direction, double length)
        {
            if (!direction.Unitize()) direction = Vector3d.ZAxis;
            From = start;
            To = start + direction * length;
        }

        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public static Line Unset => new Line(Point3d.Unset, Point3d.Unset);

        public Vector3d Direction => To - From;
        public bool IsValid => From.IsValid && To.IsValid && From != To;

        /// <summary>Setting the length moves To along the direction (From stays).</summary>
        public double Length
        {
            get => From.DistanceTo(To);
            set { Vector3d d = Direction; if (!d.Unitize()) d = Vector3d.ZAxis; To = From + d * value; }
        }

        public Point3d PointAt(double t)
        {
            double s = 1.0 - t;
            return new Point3d(
                From.X == To.X ? From.X : s * From.X + t * To.X,
                From.Y == To.Y ? From.Y : s * From.Y + t * To.Y,
                From.Z == To.Z ? From.Z : s * From.Z + t * To.Z);
        }

        public Point3d PointAtLength(double distance)
        {
            Vector3d d = Direction;
            return d.Unitize() ? From + d * distance : From;
        }

        /// <summary>Moves From back by startLength and To on by endLength along the line; false for a zero-length line.</summary>
        public bool Extend(double startLength, double endLength)
        {
            Vector3d d = Direction;
            if (!IsValid || !d.Unitize()) return false;
            Point3d from = From - d * startLength, to = To + d * endLength;
            From = from; To = to;
            return true;
        }

        /// <summary>Parameter of the closest point on the infinite line (0 at From, 1 at To).</summary>
        public double ClosestParameter(Point3d testPoint)
        {
            Vector3d d = Direction;
            double dd = d.SquareLength;
            return dd > 0.0 ? ((testPoint - From) * d) / dd : 0.0;
        }

        public Point3d ClosestPoint(Point3d testPoint, bool limitToFiniteSegment)
        {
            double t = ClosestParameter(testPoint);
            if (limitToFiniteSegment) t = Math.Max(0.0, Math.Min(1.0, t));
            return PointAt(t);
        }

        public double DistanceTo(Point3d testPoint, bool limitToFiniteSegment) => ClosestPoint(testPoint, limitToFiniteSegment).DistanceTo(testPoint);

        /// <summary>Degree-1 curve From..To (domain 0..length); null for an invalid line.</summary>
        public NurbsCurve ToNurbsCurve() => IsValid ? NurbsCurve.CreateLine(From, To) : null;
    }
}
