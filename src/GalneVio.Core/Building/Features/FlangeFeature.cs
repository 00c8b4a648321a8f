/*
 * Describes a flange as an immutable sheet feature tied to one edge reference, and applies it to a
 * build state. Apply runs in a fixed order: height check, unique edge resolution, tapered flange
 * geometry, then a join onto the working model. Each failing step returns a faulted result
 * carrying the state Apply was given, and only a successful join returns Ok. With produces edited
 * copies that keep the same edge, id and name.
 */
using GalneVio.Core.Building.Results;
using GalneVio.Core.Building.State;
using GalneVio.Core.Creation.NonManifoldConversion.FeatureCreation;

namespace GalneVio.Core.Building.Features {
    
    public sealed class FlangeFeature : SheetFeature {
        
        public FlangeFeature(
            EdgeRef edge,
            double height,
            double angleRad,
            double fromStart = 0.0,
            double fromEnd = 0.0,
            bool flip = false,
            double startTaperRatio = 0.0,
            double endTaperRatio = 0.0,
            System.Guid id = default,
            string name = null,
            bool suppressed = false)
            : base(id, name, suppressed) {
            // Only the edge is checked here. Height, angle, offsets and taper ratios are stored as
            // given, so a zero height constructs fine and faults only in Apply.
            Edge = edge ?? throw new System.ArgumentNullException(nameof(edge));
            Height = height;
            AngleRad = angleRad;
            FromStart = fromStart;
            FromEnd = fromEnd;
            Flip = flip;
            StartTaperRatio = startTaperRatio;
            EndTaperRatio = endTaperRatio;
        }
        
        public EdgeRef Edge { get; }
        
        public double Height { get; }
        
        public double AngleRad { get; }
        
        public double FromStart { get; }
        
        public double FromEnd { get; }
        
        public bool Flip { get; }
        
        public double StartTaperRatio { get; }
        
        public double EndTaperRatio { get; }
        
        public override SheetFeatureKind Kind => SheetFeatureKind.Flange;
        
        /// <summary>
        /// A null argument keeps the current value, so With(height: 25) copies every other setting.
        /// Edge, id and name always carry over, so the copy stays identified as the same feature.
        /// </summary>
        public FlangeFeature With(
            double? height = null,
            double? angleRad = null,
            double? fromStart = null,
            double? fromEnd = null,
            bool? flip = null,
            double? startTaperRatio = null,
            double? endTaperRatio = null,
            bool? suppressed = null)
            => new FlangeFeature(
                edge: Edge,
                height: height ?? Height,
                angleRad: angleRad ?? AngleRad,
                fromStart: fromStart ?? FromStart,
                fromEnd: fromEnd ?? FromEnd,
                flip: flip ?? Flip,
                startTaperRatio: startTaperRatio ?? StartTaperRatio,
                endTaperRatio: endTaperRatio ?? EndTaperRatio,
                id: Id,
                name: Name,
                suppressed: suppressed ?? Suppressed);
        
        public override FeatureApplyResult Apply(BuildState state) {
            // This check runs before edge resolution, so bad input faults as InvalidParameters
            // without any geometry work. A height of 0 or -5 fails here, and the message includes
            // the value.
            if (Height <= 0.0) {
                return FeatureApplyResult.Faulted(state, new FeatureFault(
                    FeatureFaultKind.InvalidParameters,
                    $"Flange height must be greater than zero (was {Height}).",
                    Id, Name));
            }
            var resolution = state.ResolveEdge(Edge);
            // Anything other than a unique resolution stops the feature. EdgeFaultHelper turns the
            // resolution into the fault and tags it with this feature's id and name.
            if (!resolution.IsUnique) {
                return FeatureApplyResult.Faulted(state, EdgeFaultHelper.ToFault(resolution, Id, Name));
            }
            Rhino.Geometry.Brep sheet;
            // Angle, offsets, flip and taper ratios reach the builder unchecked. Bad combinations
            // therefore show up only as exceptions, which are caught and reported as
            // GeometryFailed with the exception's message.
            try {
                sheet = NonManifoldFeatureBuilder.CreateTaperedFlangeFeature(
                    resolution.Edge,
                    Height,
                    AngleRad,
                    FromStart,
                    FromEnd,
                    Flip,
                    StartTaperRatio,
                    EndTaperRatio);
            } catch (System.Exception ex) {
                return FeatureApplyResult.Faulted(state, new FeatureFault(
                    FeatureFaultKind.GeometryFailed,
                    "Failed to build flange geometry: " + ex.Message,
                    Id, Name));
            }
            // The feature id is passed with the sheet, and a null return means the join failed.
            var joined = state.JoinFeature(sheet, Id);
            if (joined == null) {
                return FeatureApplyResult.Faulted(state, new FeatureFault(
                    FeatureFaultKind.GeometryFailed,
                    "Flange surface could not be joined onto the working model.",
                    Id, Name));
            }
            return FeatureApplyResult.Ok(joined);
        }
    }
}
