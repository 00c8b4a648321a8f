using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Nesting
{
    /// <summary>
    /// A part to nest: its flat outline and holes (Z = 0), the curves it came from, and
    /// what decides where it may go.
    /// </summary>
    public class NestItem
    {
        /// <summary>
        /// An empty name shows as "Part {SourceIndex}" in placement text.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>Material; stock of another material is not used for this part.</summary>
        public string Material { get; set; } = string.Empty;

        /// <summary>Sheet thickness; 0 for a part without thickness (a plain curve).</summary>
        public double Thickness { get; set; }

        /// <summary>
        /// Placement text shows at least 1.
        /// </summary>
        public int Quantity { get; set; } = 1;

        /// <summary>Index of the part in the input, carried to every placement.</summary>
        public int SourceIndex { get; set; }

        public string SourcePath { get; set; } = string.Empty;

        /// <summary>Id of the sheet the part was unrolled from, if any.</summary>
        public Guid? ItemId { get; set; }

        /// <summary>
        /// No default: null until set.
        /// </summary>
        public Polyline Outline { get; set; }

        public List<Polyline> Holes { get; } = new List<Polyline>();

        /// <summary>The closed curves of the part: the outer one first, then its holes.</summary>
        public List<Curve> Curves { get; } = new List<Curve>();

        /// <summary>Grain direction in the XY plane; null when the part has no grain to respect.</summary>
        public Vector3d? Grain { get; set; }

        /// <summary>True when each side has its own finish, so the part is never mirrored.</summary>
        public bool HasSideFinish { get; set; }

        /// <summary>Gap around this part, overriding the job's gap; null to use the job's.</summary>
        public double? SpacingOverride { get; set; }

        /// <summary>Whether mirrored placements may be tried for this part.</summary>
        public bool CanBeMirrored(NestSettings options) => options.AllowMirroring && !HasSideFinish;
    }
}
