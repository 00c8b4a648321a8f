/*
 * Records where one copy of a nesting part sits on a sheet (origin, base rotation, mirror flag and
 * extra rotation) and turns these into a single Rhino transform. The INestPlacement members expose
 * geometry by duplicating the part's curves and applying that transform to the copies, so each
 * read of Outline or Holes rebuilds the transform and makes fresh copies. The first transformed
 * curve is reported as the outline and the rest as holes. Nothing here changes after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using GalneVio.Contracts.Nesting;

namespace Nesting
{
    /// <summary>
    /// Represents a part placement on a sheet
    /// </summary>
    public class NestPlacement : INestPlacement
    {
        private readonly NestItem part;
        private readonly int copyIndex;
        private readonly double rotationDegrees;
        private readonly bool mirrored;
        private readonly double orientationDegrees;
        private readonly Point2d origin;

        public NestPlacement(NestItem part, int copyIndex, double rotationDegrees, bool mirrored, Point2d origin, double orientationDegrees = 0.0)
        {
            this.part = part;
            this.copyIndex = copyIndex;
            this.rotationDegrees = rotationDegrees;
            this.mirrored = mirrored;
            this.origin = origin;
            this.orientationDegrees = orientationDegrees;
        }

        public NestItem GetPart() => part;

        public int GetCopyIndex() => copyIndex;

        public double GetRotation() => rotationDegrees;

        public bool IsMirrored() => mirrored;

        public double GetExtraRotation() => orientationDegrees;

        public Point2d GetPosition() => origin;

        /// <summary>
        /// Gets the total angle including base rotation and extra rotation
        /// </summary>
        public double GetNormalizedRotation()
        {
            // C# % keeps the sign of the dividend, so negative totals are shifted up. Example: 350
            // + 20 gives 10, and -30 + 0 gives -30, which becomes 330.
            double total = (GetRotation() + GetExtraRotation()) % 360.0;
            return total < 0.0 ? total + 360.0 : total;
        }

        /// <summary>
        /// Reports the part's ItemId, not an identifier of the sheet it is placed on.
        /// </summary>
        Guid? INestPlacement.SheetId => GetPart().ItemId;

        int INestPlacement.SourceIndex => GetPart().SourceIndex;

        int INestPlacement.CopyIndex => GetCopyIndex();

        Transform INestPlacement.SheetLocalTransform => GetSheetTransform();

        Curve INestPlacement.Outline => GetTransformedCurves().FirstOrDefault();

        /// <summary>
        /// Relies on the part's curve list holding the outer contour first, as FromOuterCurves
        /// builds it.
        /// </summary>
        IReadOnlyList<Curve> INestPlacement.Holes => GetTransformedCurves().Skip(1).ToList();

        /// <summary>
        /// Computes the full affine transform including rotation, mirror, and translation.
        /// </summary>
        public Transform GetSheetTransform()
        {
            // Start with translation to position on sheet
            var transform = Transform.Translation(GetPosition().X, GetPosition().Y, 0.0);

            // Apply rotation around origin (0,0 of part)
            var rotation = Transform.Rotation(Rhino.RhinoMath.ToRadians(GetRotation()), Point3d.Origin);
            // The matrices are multiplied left to right, so a point gets the extra rotation first,
            // then the mirror, then the base rotation, and the translation last.
            transform = transform * rotation;

            // Apply mirror if needed
            if (IsMirrored())
            {
                // Reflecting in the YZ plane negates X in the part's own frame, before base
                // rotation and translation.
                var mirror = Transform.Mirror(Plane.WorldYZ); // Mirror across the YZ plane
                transform = transform * mirror;
            }

            // Apply extra rotation on top of the base angle
            if (GetExtraRotation() != 0.0)
            {
                var orientation = Transform.Rotation(Rhino.RhinoMath.ToRadians(GetExtraRotation()), Point3d.Origin);
                transform = transform * orientation;
            }

            return transform;
        }

        private List<Curve> GetTransformedCurves()
        {
            var transform = GetSheetTransform();
            return GetPart().Curves
                .Where(c => c != null)
                .Select(c =>
                {
                    // Transforming a duplicate leaves the part's stored curves untouched, which
                    // lets each placement of the same part apply its own transform.
                    var copy = c.DuplicateCurve();
                    copy.Transform(transform);
                    return copy;
                })
                .ToList();
        }

        public override string ToString()
        {
            var name = string.IsNullOrWhiteSpace(GetPart().Name) ? $"Part {GetPart().SourceIndex}" : GetPart().Name;
            // A zero or negative quantity still prints as one, e.g. "copy 1/1"; the copy index is
            // zero-based, hence the +1.
            var quantity = Math.Max(1, GetPart().Quantity);
            var mirror = IsMirrored() ? "mirrored" : string.Empty;
            return $"{name} copy {GetCopyIndex() + 1}/{quantity} rotated {GetNormalizedRotation():F1}° {mirror}";
        }
    }
}
