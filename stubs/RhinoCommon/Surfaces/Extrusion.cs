// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>A profile curve swept along a unit direction for a height: Profile(u) + v Direction, v in 0..Height; optionally capped.</summary>
    public partial class Extrusion : Surface
    {
        internal Curve Profile;
        internal Vector3d Direction;
        internal double Height;
        internal bool Capped;

        internal Extrusion(Curve profile, Vector3d direction, double height, bool capped) { Profile = profile; Direction = direction; Height = height; Capped = capped; }

        /// <summary>
        /// Extrudes a planar curve along its plane's normal (the one about which it turns counter-clockwise) by
        /// height (downwards for a negative height); only closed curves are capped. Null for a non-planar curve.
        /// </summary>
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            if (planarCurve == null || height == 0) return null;
            double size = planarCurve.GetBoundingBox(true).Diagonal.Length;
            if (!planarCurve.TryGetPlane(out Plane plane, 1e-9 * (1 + size))) return null;
            Vector3d n = plane.Normal;
            return new Extrusion(planarCurve.DuplicateCurve(), height > 0 ? n : -n, Math.Abs(height), cap && planarCurve.IsClosed);
        }

        public override Interval Domain(int direction) => direction == 0 ? Profile.Domain : new Interval(0, Height);
        public override Point3d PointAt(double u, double v) => Profile.PointAt(u) + v * Direction;
        internal override void Derivatives(double u, double v, out Vector3d du, out Vector3d dv) { du = Profile.DerivativeAt(u); dv = Direction; }
        internal override List<Point3d> DefiningPoints()
        {
            var pts = Profile.P.SelectMany(x => x.G.Defining()).ToList();
            return pts.Concat(pts.Select(p => p + Height * Direction)).ToList();
        }
        public override bool IsValid => Profile.IsValid && Height > 0;

        public override bool TryGetFiniteCylinder(out Cylinder cylinder, double tolerance)
        {
            cylinder = new Cylinder();
            return Profile.P.Length == 1 && CreateExtrusion(Profile, Height * Direction) is CylinderSurface c && c.TryGetFiniteCylinder(out cylinder, tolerance);
        }

        public override Curve IsoCurve(int direction, double constantParameter)
        {
            if (direction == 1)
            {
                Point3d p = Profile.PointAt(constantParameter);
                Curve line = new LineCurve(p, p + Height * Direction);
                return line;
            }
            Curve c = Profile.DuplicateCurve();
            c.Translate(constantParameter * Direction);
            return c;
        }

        public override bool Transform(Transform xform)
        {
            Point3d o = Profile.PointAtStart;
            Vector3d path = (xform * (o + Height * Direction)) - (xform * o);
            Profile.Transform(xform);
            Height = path.Length;
            Direction = path / Height;
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            BoundingBox box = Profile.GetBoundingBox(accurate);
            box.Union(box.Min + Height * Direction);
            box.Union(box.Max + Height * Direction);
            return box;
        }

        /// <summary>
        /// One face per profile piece (Surface.CreateExtrusion: planes and cylinders), planar caps when capped,
        /// joined by Brep.JoinBreps; a closed result is turned outward.
        /// </summary>
        public override Brep ToBrep()
        {
            double tol = 1e-6 * (1 + GetBoundingBox(true).Diagonal.Length);
            var parts = new List<Brep>();
            foreach (var x in Profile.P)
            {
                Curve piece = x.G is LineSeg ? new LineCurve(new[] { new Piece(x.G, x.T0, x.T1, false) }) : (Curve)new NurbsCurve(new[] { new Piece(x.G, x.T0, x.T1, false) });
                parts.Add(Brep.CreateFromSurface(CreateExtrusion(piece, Height * Direction)));
            }
            if (Capped)
            {
                Curve top = Profile.DuplicateCurve();
                top.Translate(Height * Direction);
                parts.AddRange(Brep.CreatePlanarBreps(new[] { Profile }, tol));
                parts.AddRange(Brep.CreatePlanarBreps(new[] { top }, tol));
            }
            Brep[] joined = Brep.JoinBreps(parts, tol);
            Brep b = joined != null && joined.Length > 0 ? joined[0] : null;
            if (b != null && b.IsSolid && b.SolidOrientation == BrepSolidOrientation.Inward) b.Flip();
            return b;
        }
    }
}
