using Rhino.Geometry;

namespace GalneVio.Core.Unroller.Mapping
{
    /// <summary>
    /// Inputs for <see cref="BendFaceMap"/>. Bundled as a single object so the
    /// <see cref="BendFaceMap"/> constructor stays small.
    /// </summary>
    internal sealed class BendMapParameters
    {
        public Point3d AxisOrigin { get; set; }
        public Vector3d Axis { get; set; }
        public Vector3d AngleZeroDir { get; set; }
        /// <summary>
        /// BendFaceMap.MapToSolid divides by this value and rejects a non-positive radius, so it
        /// must be greater than zero for reroll.
        /// </summary>
        public double NeutralRadius { get; set; }
        /// <summary>
        /// Rigid transform that places the bend's local unrolled frame into the flat layout.
        /// </summary>
        public Transform PlacementTransform { get; set; }
        /// <summary>
        /// Sign (+1 or -1) applied to the decomposed angle before unrolling. Defaults to +1.
        /// </summary>
        public double AngleSign { get; set; } = 1.0;
    }
}
