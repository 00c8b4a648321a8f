/*
 * Describes a hem as an immutable sheet feature on one edge reference, with a height, a gap, start
 * and end offsets and a flip flag. Apply checks the height, resolves the edge to a unique match,
 * builds the hem sheet and joins it onto the working model. Every failure returns a faulted result
 * carrying the state Apply was given.
 */
using GalneVio.Core.Building.Results;
using GalneVio.Core.Building.State;
using GalneVio.Core.Creation.NonManifoldConversion.FeatureCreation;

namespace GalneVio.Core.Building.Features {
    
    public sealed class HemFeature : SheetFeature {
        
        public HemFeature(
            EdgeRef edge,
            double height,
            double gap = 0.0,
            double fromStart = 0.0,
            double fromEnd = 0.0,
            bool flip = false,
            System.Guid id = default,
            string name = null,
            bool suppressed = false)
            : base(id, name, suppressed) {
            // Only the edge is validated at construction. A zero or negative height is accepted
            // here and rejected later by Apply.
            Edge = edge ?? throw new System.ArgumentNullException(nameof(edge));
            Height = height;
            Gap = gap;
            FromStart = fromStart;
            FromEnd = fromEnd;
            Flip = flip;
        }
        
        public EdgeRef Edge { get; }
        
        public double Height { get; }
        
        public double Gap { get; }
        
        public double FromStart { get; }
        
        public double FromEnd { get; }
        
        public bool Flip { get; }
        
        public override SheetFeatureKind Kind => SheetFeatureKind.Hem;
        
        /// <summary>
        /// Null arguments keep current values, so With(gap: 1.5) changes only the gap. Edge, id and
        /// name are always copied unchanged.
        /// </summary>
        public HemFeature With(
            double? height = null,
            double? gap = null,
            double? fromStart = null,
            double? fromEnd = null,
            bool? flip = null,
            bool? suppressed = null)
            => new HemFeature(
                edge: Edge,
                height: height ?? Height,
                gap: gap ?? Gap,
                fromStart: fromStart ?? FromStart,
                fromEnd: fromEnd ?? FromEnd,
                flip: flip ?? Flip,
                id: Id,
                name: Name,
                suppressed: suppressed ?? Suppressed);
        
        public override FeatureApplyResult Apply(BuildState state) {
            // Height is validated before any edge lookup, so a height of 0 faults as
            // InvalidParameters.
            if (Height <= 0.0) {
                return FeatureApplyResult.Faulted(state, new FeatureFault(
                    FeatureFaultKind.InvalidParameters,
                    $"Hem height must be greater than zero (was {Height}).",
                    Id, Name));
            }
            var resolution = state.ResolveEdge(Edge);
            // A resolution that is not unique becomes a fault through EdgeFaultHelper, tagged with
            // this feature's id and name.
            if (!resolution.IsUnique) {
                return FeatureApplyResult.Faulted(state, EdgeFaultHelper.ToFault(resolution, Id, Name));
            }
            Rhino.Geometry.Brep sheet;
            // Gap, offsets and flip are not checked here. Builder exceptions become GeometryFailed
            // faults that carry the exception message.
            try {
                sheet = NonManifoldFeatureBuilder.CreateHemFeature(
                    resolution.Edge,
                    Height,
                    Gap,
                    FromStart,
                    FromEnd,
                    Flip);
            } catch (System.Exception ex) {
                return FeatureApplyResult.Faulted(state, new FeatureFault(
                    FeatureFaultKind.GeometryFailed,
                    "Failed to build hem geometry: " + ex.Message,
                    Id, Name));
            }
            // JoinFeature receives the feature id, and a null result is treated as a failed join.
            var joined = state.JoinFeature(sheet, Id);
            if (joined == null) {
                return FeatureApplyResult.Faulted(state, new FeatureFault(
                    FeatureFaultKind.GeometryFailed,
                    "Hem surface could not be joined onto the working model.",
                    Id, Name));
            }
            return FeatureApplyResult.Ok(joined);
        }
    }
}
