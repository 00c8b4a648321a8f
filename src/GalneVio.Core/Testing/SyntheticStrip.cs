using System;
using Flattening;
using Nesting;
using Rhino.Geometry;

namespace GalneVio.Core.Testing;

/// <summary>
/// Test-only geometry builder: a polyline fan (equal segments turning by a
/// fixed angular step) built into a sheet through
/// <see cref="ProfileBuilder.BuildProfile"/>. The turn angle per bend is the
/// total sweep divided by the bend count, which gives a clean analytic
/// reference for the unrolled length.
/// </summary>
internal static class SyntheticStrip
{
    /// <summary>
    /// Material thickness the synthetic strip is built for.
    /// </summary>
    public const double Thickness = 1.0;

    /// <summary>
    /// Bend radius passed to the profile builder.
    /// </summary>
    public const double BendRadius = 1.0;

    /// <summary>
    /// Each straight segment is 12 units, so the centerline before bending is (bends + 1) * 12,
    /// e.g. 48 for 3 bends.
    /// </summary>
    public const double SegmentLength = 12.0;
    public const double ExtrudeLength = 20.0;
    public const double TotalSweepDegrees = 120.0;

    /// <summary>
    /// Builds a fan of <paramref name="bends"/> bends sweeping
    /// <see cref="TotalSweepDegrees"/> in total, with centered offset in the
    /// world XY plane, extruded <see cref="ExtrudeLength"/>.
    /// </summary>
    public static Sheet Build(int bends, bool clockwise = false)
    {
        var fan = Fan(bends, clockwise);
        return ProfileBuilder.BuildProfile(
            fan,
            BendRadius,
            CurveUtilities.OffsetMode.Centered,
            Plane.WorldXY,
            Thickness,
            ExtrudeLength).Item1;
    }

    private static Polyline Fan(int bends, bool clockwise)
    {
        // Turn per bend in radians, e.g. 4 bends give 120 / 4 = 30 degrees (about 0.524 rad);
        // clockwise negates it.
        var angleRad = (clockwise ? -1 : 1) * Math.PI * TotalSweepDegrees / 180.0 / bends;
        var pointCount = bends + 1;
        var points = new System.Collections.Generic.List<Point3d>(pointCount)
        {
            Point3d.Origin,
        };

        var current = Point3d.Origin;
        var dir = Vector3d.XAxis;
        // Emits bends + 1 segments, so the polyline has bends interior corners and bends + 2
        // points.
        for (var i = 0; i < bends + 1; i++)
        {
            current += dir * SegmentLength;
            points.Add(current);
            dir.Rotate(angleRad, Vector3d.ZAxis);
        }

        return new Polyline(points);
    }
}
