using Rhino.Geometry;
using GalneVio.Core.Unroller.PureMath;
using System;

namespace GalneVio.Core.Unroller.Mapping
{
    /// <summary>
    /// Per-<see cref="BendableFace"/> analytic flat map. Decomposes each point into an
    /// angle and a height about the bend axis, unrolls it with
    /// <see cref="BendUnrollMath.ToUnrolledLocal"/> and applies the placement transform.
    /// <see cref="MapToFlat(Curve)"/> samples the curve and interpolates a curve through
    /// the mapped points.
    /// </summary>
    internal sealed class BendFaceMap : IFaceMap
    {
        private const int DefaultCurveSamples = 50;
        private readonly BendMapParameters _params;
        private readonly int _curveSampleCount;
        /// <summary>
        /// Computed on the first reroll and cached; a singular placement only throws then.
        /// </summary>
        private Transform? _inversePlacement;

        public BendFaceMap(BendMapParameters parameters, int? curveSampleCount = null)
        {
            _params = parameters ?? throw new ArgumentNullException(nameof(parameters));
            _curveSampleCount = curveSampleCount ?? DefaultCurveSamples;
        }

        public Point3d MapToFlat(Point3d point)
        {
            BendUnrollMath.DecomposePoint(point, _params.AxisOrigin, _params.Axis, _params.AngleZeroDir, out var angle, out var height);
            // A single point is not unwrapped, so its angle is whatever DecomposePoint returns.
            var local = BendUnrollMath.ToUnrolledLocal(_params.AngleSign * angle, height, _params.NeutralRadius);
            return _params.PlacementTransform * local;
        }

        public Curve MapToFlat(Curve curve)
        {
            if (curve is null) throw new ArgumentNullException(nameof(curve));
            // At least two samples: with one, i / (sampleCount - 1) is 0/0, which gives NaN
            // parameters.
            var pts = SampleCurveToFlat(curve, Math.Max(2, _curveSampleCount));
            // If degree-3 interpolation fails, a polyline through the same points is returned
            // instead.
            var interp = Curve.CreateInterpolatedCurve(pts, 3);
            if (interp is null)
                return new PolylineCurve(pts);
            return interp;
        }

        /// <summary>
        /// Sample `curve` parameter-uniformly, convert each sample into the bend's
        /// flat frame (with the angle-sign and neutral-radius applied, then the
        /// placement transform composed on top), and return the resulting points.
        /// </summary>
        internal Point3d[] SampleCurveToFlat(Curve curve, int sampleCount)
        {
            var dom = curve.Domain;
            // Decompose every sample into (angle, height), then unwrap the angles so a
            // curve crossing the angle wrap-around stays continuous.
            var angles = new double[sampleCount];
            var heights = new double[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                double t = dom.ParameterAt(i / (double)(sampleCount - 1));
                BendUnrollMath.DecomposePoint(curve.PointAt(t), _params.AxisOrigin, _params.Axis,
                    _params.AngleZeroDir, out angles[i], out heights[i]);
            }
            // Unwrapping has to happen before the angles are turned into arc length, or a
            // wrap-around jump becomes a jump of about 2π × radius in X.
            BendUnrollMath.UnwrapAnglesInPlace(angles);

            var pts = new Point3d[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                var local = BendUnrollMath.ToUnrolledLocal(_params.AngleSign * angles[i], heights[i], _params.NeutralRadius);
                pts[i] = _params.PlacementTransform * local;
            }
            return pts;
        }

        public bool TryGetFlatTransform(out Transform transform)
        {
            // A bend has no single rigid flat transform; callers sample via MapToFlat.
            transform = Transform.Identity;
            return false;
        }

        public Point3d MapToSolid(Point3d flatPoint)
        {
            if (_inversePlacement is null)
                if (!_params.PlacementTransform.TryGetInverse(out var inv))
                    throw new InvalidOperationException(
                        "Bend placement transform is singular — cannot invert for reroll.");
                else _inversePlacement = inv;
            var localFlat = _inversePlacement.Value * flatPoint;
            // Inverse of the unroll: arc length over the radius gives the angle. With R = 10 and X
            // = 5π, theta is π/2, with its sign flipped when AngleSign is -1.
            double theta = _params.AngleSign * localFlat.X / _params.NeutralRadius;
            // Z shifts the radius off the neutral surface. With R = 5 and AngleSign × Z = -5, r is
            // 0 and the point is rejected.
            double r = _params.NeutralRadius + _params.AngleSign * localFlat.Z;
            if (r <= 0.0)
                throw new InvalidOperationException(
                    $"Reroll offset {localFlat.Z:F3} exceeds the bend's neutral radius {_params.NeutralRadius:F3} — " +
                    "the requested point would fall behind the cylinder axis.");
            // The point is rebuilt from its height along Axis and radius r at angle theta from
            // AngleZeroDir, turning toward Axis × AngleZeroDir.
            var yDir = Vector3d.CrossProduct(_params.Axis, _params.AngleZeroDir);
            return _params.AxisOrigin
                 + localFlat.Y * _params.Axis
                 + r * (Math.Cos(theta) * _params.AngleZeroDir + Math.Sin(theta) * yDir);
        }
    }
}
