using System;
using Rhino.Geometry;
using GalneVio.Core.Building.Results;
using GalneVio.Core.Building.State;

namespace GalneVio.Core.Building.Features
{
    /// <summary>
    /// First feature in a chain: seeds the working brep from an input surface.
    /// </summary>
    public sealed class BaseSurfaceFeature : SheetFeature
    {
        /// <summary>
        /// A null name falls back to "Base". The id and suppressed flag go to the base constructor
        /// unchanged.
        /// </summary>
        public BaseSurfaceFeature(
            Brep surface,
            int rootFaceIndex = 0,
            Guid id = default,
            string name = null,
            bool suppressed = false)
            : base(id, name ?? "Base", suppressed)
        {
            Surface = surface ?? throw new ArgumentNullException(nameof(surface));
            // RootFaceIndex is not checked against the surface's face count here. It reaches the
            // seed state exactly as given.
            RootFaceIndex = rootFaceIndex;
        }

        /// <summary>Input polysurface or single surface to sheetify.</summary>
        public Brep Surface { get; }

        /// <summary>Face treated as the initial root for downstream logic.</summary>
        public int RootFaceIndex { get; }

        /// <inheritdoc />
        public override SheetFeatureKind Kind => SheetFeatureKind.BaseSurface;

        /// <summary>
        /// The incoming state is ignored. Applying this feature always starts over from a fresh
        /// seed built on a duplicate of Surface.
        /// </summary>
        public override FeatureApplyResult Apply(BuildState state) =>
            FeatureApplyResult.Ok(BuildState.Seed(Surface, RootFaceIndex));
    }
}
