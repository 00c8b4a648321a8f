using System;
using Common;
using Nesting;
using Rhino.Geometry;

namespace GalneVio.Core.Testing;

/// <summary>
/// Test-only topology fixture: a strip bent 180 degrees into a hem (two legs of
/// <see cref="LegLength"/> joined by a half-circle bend around the origin),
/// extruded <see cref="ExtrudeLength"/> along Z and converted into a sheet.
/// See <see cref="Build()"/> for the geometry.
/// </summary>
internal static class SyntheticHemStrip
{
    public const double Thickness = 1.0;
    public const double InnerRadius = 1.0;
    public const double LegLength = 12.0;
    public const double ExtrudeLength = 20.0;
    public const double BendAngleRad = Math.PI;

    /// <summary>
    /// Builds the hem with the default <see cref="InnerRadius"/>. The bend is
    /// centred on the origin with inner radius r and outer radius
    /// r + <see cref="Thickness"/>; both legs run from the bend toward
    /// X=-LegLength. The cross-section is described at
    /// <see cref="CrossSection(double)"/>.
    /// </summary>
    public static Sheet Build() => Build(InnerRadius);

    public static Sheet Build(double innerRadius)
    {
        // A radius of zero collapses the inner half circle to a point. A negative radius mirrors
        // the inner loop across the axis. Neither yields a valid closed profile.
        if (innerRadius <= 0) throw new ArgumentOutOfRangeException(nameof(innerRadius));

        var cross = CrossSection(innerRadius);
        // The third argument caps both ends. Without caps the Brep is an open tube and fails the
        // IsSolid check below.
        var extruded = (Extrusion.Create(cross, ExtrudeLength, true)
            ?? throw new InvalidOperationException("SyntheticHemStrip: failed to extrude the hem profile.")).ToBrep();
        if (extruded == null || !extruded.IsSolid)
            throw new InvalidOperationException("SyntheticHemStrip: extruded hem profile is not a closed solid.");

        var state = SolidSheetFactory.BuildSheet(extruded, -1, false)
            ?? throw new InvalidOperationException("SyntheticHemStrip: SheetFactory returned null.");

        return state;
    }

    /// <summary>
    /// Hem cross-section in the X/Y plane at Z=0: the outer legs at Y=±(r+t)
    /// joined by the outer half circle through (r+t, 0), the inner legs at
    /// Y=±r joined by the inner half circle through (r, 0), and two closing
    /// sides at X=-LegLength. Joined into a single closed loop via
    /// <see cref="Curve.JoinCurves(System.Collections.Generic.IEnumerable{Curve}, double)"/>
    /// so <see cref="Extrusion.Create(Curve, double, bool)"/> accepts it.
    /// </summary>
    private static Curve CrossSection(double innerRadius)
    {
        // With the defaults r = 1 and t = 1 the outer radius is 2. The profile then spans X from
        // -12 to 2 and Y from -2 to 2.
        var outerR = innerRadius + Thickness;

        var parts = new System.Collections.Generic.List<Curve>
        {
            // Outer leg (Y=-outerR) from x=-LegLength to x=0.
            new Line(new Point3d(-LegLength, -outerR, 0), new Point3d(0, -outerR, 0)).ToNurbsCurve(),
            // Outer bend: half circle around the origin from (0, -outerR)
            // through (outerR, 0) to (0, outerR).
            new Arc(
                new Point3d(0, -outerR, 0),
                new Point3d(outerR, 0, 0),
                new Point3d(0, outerR, 0)).ToNurbsCurve(),
            // Outer leg (Y=+outerR) from x=0 back to x=-LegLength.
            new Line(new Point3d(0, outerR, 0), new Point3d(-LegLength, outerR, 0)).ToNurbsCurve(),
            // Closing side at X=-LegLength from Y=outerR to Y=innerRadius.
            new Line(new Point3d(-LegLength, outerR, 0), new Point3d(-LegLength, innerRadius, 0)).ToNurbsCurve(),
            // Inner leg (Y=+innerRadius) from x=-LegLength to x=0.
            new Line(new Point3d(-LegLength, innerRadius, 0), new Point3d(0, innerRadius, 0)).ToNurbsCurve(),
            // Inner bend: half circle around the origin from (0, innerRadius)
            // through (innerRadius, 0) to (0, -innerRadius).
            new Arc(
                new Point3d(0, innerRadius, 0),
                new Point3d(innerRadius, 0, 0),
                new Point3d(0, -innerRadius, 0)).ToNurbsCurve(),
            // Inner leg (Y=-innerRadius) from x=0 back to x=-LegLength.
            new Line(new Point3d(0, -innerRadius, 0), new Point3d(-LegLength, -innerRadius, 0)).ToNurbsCurve(),
            // Closing side at X=-LegLength from Y=-innerRadius back to Y=-outerR.
            new Line(new Point3d(-LegLength, -innerRadius, 0), new Point3d(-LegLength, -outerR, 0)).ToNurbsCurve(),
        };

        // Each segment ends where the next one starts, and the last ends at the first one's start,
        // so joining yields one closed loop. More than one curve means some endpoint no longer
        // meets.
        var joined = Curve.JoinCurves(parts, UnitSettings.AbsoluteTolerance());
        if (joined.Length != 1 || !joined[0].IsClosed)
            throw new InvalidOperationException("SyntheticHemStrip: cross-section did not close into a single loop.");

        return joined[0];
    }
}
