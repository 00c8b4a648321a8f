/*
 * Plane helpers over RhinoCommon: a plane-to-plane transform, a plane built from an origin, an x
 * axis and a normal, and a plane at a curve's start whose x axis is the start tangent.
 */
namespace Common
{
    internal static class PlaneHelpers
    {
        public static Rhino.Geometry.Transform PlaneToPlaneTransform(Rhino.Geometry.Plane source, Rhino.Geometry.Plane target) { return Rhino.Geometry.Transform.PlaneToPlane(source, target); }

        public static Rhino.Geometry.Plane CreatePlane(Rhino.Geometry.Point3d origin, Rhino.Geometry.Vector3d xAxis, Rhino.Geometry.Vector3d normal)
        {
            // The y axis is x × normal, so it is perpendicular to both; only y is unitized here,
            // and x goes to Plane as given.
            var yAxis = Rhino.Geometry.Vector3d.CrossProduct(xAxis, normal);
            yAxis.Unitize();
            return new Rhino.Geometry.Plane(origin, xAxis, yAxis);
        }

        public static Rhino.Geometry.Plane PlaneAtCurveStart(Rhino.Geometry.Curve curve)
        {
            // Tangent × world Z is horizontal and becomes zero when the start tangent is vertical.
            var yAxis = Rhino.Geometry.Vector3d.CrossProduct(curve.TangentAtStart, Rhino.Geometry.Vector3d.ZAxis);
            return new Rhino.Geometry.Plane(curve.PointAtStart, curve.TangentAtStart, yAxis);
        }
    }
}
