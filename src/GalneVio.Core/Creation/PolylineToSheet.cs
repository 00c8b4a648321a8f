using Rhino.Geometry;
using GalneVio.Core.Domain;
using GalneVio.Core.Geometry;
using System;
using System.Collections.Generic;

namespace GalneVio.Core.Creation
{
    /// <summary>
    /// Low-level polyline-to-Sheet conversion: offsets the polyline by thickness, filleted
    /// corners, extrudes to a sheet solid, and classifies it.
    /// </summary>
    public static class PolylineToSheet
    {
        /// <summary>
        /// Converts a polyline to a sheet-metal body. Returns the created sheet and the angle (in
        /// degrees) of each segment relative to the reference plane, so callers can build
        /// the angle-wise bend blueprint without recomputing it.
        /// </summary>
        public static (Sheet Sheet, System.Collections.Generic.List<double> SegmentAngles) Convert(
            Polyline polyline,
            double t,
            CurveHelpers.OffsetMode offsetType,
            Plane referencePlane,
            double bendRadius,
            double length)
        {
            if (polyline == null)
                throw new ArgumentNullException(nameof(polyline));

            if (t <= 0)
                throw new ArgumentOutOfRangeException(nameof(t), "Thickness must be positive.");

            // Zero is allowed here.
            if (bendRadius < 0)
                throw new ArgumentOutOfRangeException(nameof(bendRadius), "Bend radius cannot be negative.");

            // Only zero is rejected; a negative length passes through to the extrusion.
            if (length == 0)
                throw new ArgumentOutOfRangeException(nameof(length), "Length cannot be zero.");

            try
            {
                Curve curve = CurveHelpers.OffsetPolyline(polyline, t, offsetType, referencePlane);
                if (curve == null || !curve.IsValid)
                    throw new InvalidOperationException("Failed to offset the polyline.");

                Curve offsetCurve = curve.ToNurbsCurve();
                if (offsetCurve == null)
                    throw new InvalidOperationException("Failed to convert offset polyline to NURBS curve.");

                Curve[] segments = offsetCurve.DuplicateSegments();
                if (segments == null || segments.Length == 0)
                    throw new InvalidOperationException("Failed to duplicate curve segments.");

                // Angles are measured on the segments of the offset curve, one per segment.
                List<double> angles = CurveHelpers.GetAllSegmentAngles(segments, referencePlane);

                // The fillet radius adds the thickness to the bend radius; for example, bendRadius
                // 2 and t 1.5 give 3.5. Both radii are passed to the filleting step.
                double filletRadius = bendRadius + t;
                List<Curve> filletedSegments = CurveHelpers.CreateFilletedPolyline(segments, angles, filletRadius, bendRadius);
                if (filletedSegments == null || filletedSegments.Count == 0)
                    throw new InvalidOperationException("Failed to create filleted polyline segments.");

                // Only the first joined curve is used, so any further pieces are dropped. An empty
                // join result raises an index exception, which the general handler wraps.
                Curve joinedCurve = Curve.JoinCurves(filletedSegments)[0];

                Brep brep = BrepOffsetHelpers.CreateExtrudedProfileFromCurve(joinedCurve, t, referencePlane, length);

                var sheet = SheetFactory.CreateSheet(brep);
                if (sheet == null)
                    throw new InvalidOperationException("Failed to create sheet from the resulting Brep.");

                return (sheet, angles);
            }
            catch (InvalidOperationException)
            {
                // Exceptions already of this type are rethrown unchanged so they are not wrapped
                // twice.
                throw;
            }
            catch (ArgumentException)
            {
                // This keeps argument errors from the helpers as argument errors.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure becomes an InvalidOperationException that keeps the original
                // as its inner exception.
                throw new InvalidOperationException($"Error in PolylineToSheet.Convert: {ex.Message}", ex);
            }
        }
    }
}
