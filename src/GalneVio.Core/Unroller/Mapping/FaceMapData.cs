using Rhino.Geometry;

namespace GalneVio.Core.Unroller.Mapping
{
    /// <summary>
    /// Per-face mapping data: a rigid transform for a planar face or bend parameters
    /// for a bend face.
    /// </summary>
    internal sealed class FaceMapData
    {
        /// <summary>
        /// Rigid source-space-to-flat transform for a planar (flange) face. Null
        /// for bend faces and unmapped faces.
        /// </summary>
        public Transform? PlanarSourceTransform { get; set; }

        /// <summary>
        /// Bend parameters for a bend face. Null for flange / no-map faces.
        /// </summary>
        public BendMapParameters BendParameters { get; set; }
    }
}
