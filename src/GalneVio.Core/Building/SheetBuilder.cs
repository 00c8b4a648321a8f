/*
 * Accumulates an ordered list of sheet features from a planar root face and builds it into a
 * Sheet. Every fluent call returns a new builder. Lists and globals are copied before a change, so
 * earlier builders are not affected. Flange and Hem resolve their pick against the current working
 * state, append one feature per resolved edge and apply it at once, turning failures into pending
 * faults rather than exceptions. With, Remove and SetSuppressed edit the program through
 * SheetProgramEditor and replay it from the seed. Build and TryBuild combine pending faults with
 * value checks and run SheetBuildEvaluator only when none exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using GalneVio.Core.Building.Features;
using GalneVio.Core.Building.Results;
using GalneVio.Core.Building.Selectors;
using GalneVio.Core.Building.State;
using GalneVio.Core.Domain;

namespace GalneVio.Core.Building
{
    public sealed class SheetBuilder
    {
        /// <summary>
        /// Thickness, bend radius, flip flags and relief options; WithGlobals clones them through
        /// CloneGlobals before any change.
        /// </summary>
        private readonly BuildGlobals _globals;
        /// <summary>
        /// Feature list with the BaseSurfaceFeature at index 0; Replay casts that entry and applies
        /// the rest in order.
        /// </summary>
        private readonly IReadOnlyList<SheetFeature> _features;
        /// <summary>
        /// Working state after every successfully applied feature; edge selectors resolve against
        /// it.
        /// </summary>
        private readonly BuildState _state;
        /// <summary>
        /// Edge of the last successfully applied flange or hem, given to EdgeSelector; null until
        /// one succeeds.
        /// </summary>
        private readonly EdgeRef _lastUsedEdge;
        /// <summary>
        /// Faults from selection or apply, reported by Evaluate ahead of validation faults.
        /// </summary>
        private readonly IReadOnlyList<FeatureFault> _pendingFaults;
        /// <summary>
        /// Passed to EdgeSelector as its tie-break setting; only PreferFirstOnTie changes it.
        /// </summary>
        private readonly bool _tieBreak;
        /// <summary>
        /// Handle of the last flange whose apply succeeded; ThenFlange and ThenHem continue from
        /// it.
        /// </summary>
        private readonly FlangeHandle _lastFlange;

        private SheetBuilder(
            BuildGlobals globals,
            IReadOnlyList<SheetFeature> features,
            BuildState state,
            EdgeRef lastUsedEdge,
            IReadOnlyList<FeatureFault> pendingFaults,
            bool tieBreak,
            FlangeHandle lastFlange = null)
        {
            _globals = globals;
            _features = features;
            _state = state;
            _lastUsedEdge = lastUsedEdge;
            _pendingFaults = pendingFaults;
            _tieBreak = tieBreak;
            _lastFlange = lastFlange;
        }

        /// <summary>
        /// Seed a builder from a sheet's root planar face. This becomes the first
        /// Base Surface feature in the DAG.
        /// </summary>
        public static SheetBuilder FromSurface(Brep planarSurface, int rootFaceIndex = 0)
        {
            // Only the surface is checked; rootFaceIndex reaches BaseSurfaceFeature and
            // BuildState.Seed as given.
            if (planarSurface == null) throw new ArgumentNullException(nameof(planarSurface));
            // The defaults are thickness 1 and bend radius 1.5, which pass the check that the
            // radius exceeds the thickness.
            var globals = new BuildGlobals(1.0, 1.5);
            var baseFeature = new BaseSurfaceFeature(planarSurface, rootFaceIndex, suppressed: false);
            // The seed state comes from the same surface and index that Replay later reads back
            // from the base feature.
            var seed = BuildState.Seed(planarSurface, rootFaceIndex);
            return new SheetBuilder(
                globals,
                new SheetFeature[] { baseFeature },
                seed,
                lastUsedEdge: null,
                pendingFaults: new List<FeatureFault>(),
                tieBreak: false);
        }

        /// <summary>
        /// Only the tie-break flag changes; the rest is shared with this builder.
        /// </summary>
        public SheetBuilder PreferFirstOnTie(bool prefer = true) =>
            new SheetBuilder(_globals, _features, _state, _lastUsedEdge, _pendingFaults, prefer, _lastFlange);

        /// <summary>
        /// Globals are cloned and then changed, so the previous builder keeps its thickness.
        /// </summary>
        public SheetBuilder Thickness(double thickness) =>
            WithGlobals(g => g.Thickness = thickness);

        /// <summary>
        /// A zero radius is allowed; a positive one must exceed the thickness once any flange or
        /// hem exists.
        /// </summary>
        public SheetBuilder BendRadius(double bendRadius) =>
            WithGlobals(g => g.BendRadius = bendRadius);

        public SheetBuilder FlipOffset(bool flip = true) =>
            WithGlobals(g => g.FlipOffset = flip);

        public SheetBuilder FlipBendDirection(bool flip = true) =>
            WithGlobals(g => g.FlipBendDirection = flip);

        /// <summary>
        /// Add a flange along the edge(s) the selector resolves to.
        /// A single-edge selector adds one flange; a multi-edge selector adds a
        /// flange per edge (each recorded as its own feature in the DAG).
        /// </summary>
        public SheetBuilder Flange(
            Func<EdgeSelector, EdgeQuery> pick,
            double height,
            double angle = 90.0,
            double fromStart = 0.0,
            double fromEnd = 0.0,
            bool flip = false,
            double startTaper = 0.0,
            double endTaper = 0.0,
            string name = null)
            => Flange(pick, height, angle, fromStart, fromEnd, flip, startTaper, endTaper, name, out _);

        /// <summary>Overload of <see cref="Flange(Func{EdgeSelector,EdgeQuery},double,double,double,double,bool,double,double,string)"/> that also returns the created flange's handle for <see cref="With"/>/<see cref="Remove"/>/<see cref="SetSuppressed"/> editing.</summary>
        public SheetBuilder Flange(
            Func<EdgeSelector, EdgeQuery> pick,
            double height,
            double angle,
            double fromStart,
            double fromEnd,
            bool flip,
            double startTaper,
            double endTaper,
            string name,
            out FeatureHandle handle)
        {
            // The label counts flanges already in the list, so with two present it becomes "Flange
            // 3". Every flange from one multi-edge pick shares it.
            string label = name ?? $"Flange {CountOf(SheetFeatureKind.Flange) + 1}";
            // Stored in radians; With converts an edited angle the same way.
            double angleRad = RhinoMath.ToRadians(angle);
            // AddFeatures calls the factory once per resolved edge and sets handle to the first
            // feature created.
            return AddFeatures(pick, label, out handle, edge => new FlangeFeature(
                edge, height, angleRad, fromStart, fromEnd, flip, startTaper, endTaper, name: label));
        }

        /// <summary>
        /// Add a hem along the edge(s) the selector resolves to. Same multi-edge
        /// behavior as <see cref="Flange"/>: one hem feature per resolved edge.
        /// </summary>
        public SheetBuilder Hem(
            Func<EdgeSelector, EdgeQuery> pick,
            double height,
            double gap = 0.0,
            double fromStart = 0.0,
            double fromEnd = 0.0,
            bool flip = false,
            string name = null)
            => Hem(pick, height, gap, fromStart, fromEnd, flip, name, out _);

        /// <summary>Overload of <see cref="Hem(Func{EdgeSelector,EdgeQuery},double,double,double,double,bool,string)"/> that also returns the created hem's handle for <see cref="With"/>/<see cref="Remove"/>/<see cref="SetSuppressed"/> editing.</summary>
        public SheetBuilder Hem(
            Func<EdgeSelector, EdgeQuery> pick,
            double height,
            double gap,
            double fromStart,
            double fromEnd,
            bool flip,
            string name,
            out FeatureHandle handle)
        {
            // Hems are numbered on their own, counting only hems already present; all hems from
            // one pick share the label.
            string label = name ?? $"Hem {CountOf(SheetFeatureKind.Hem) + 1}";
            return AddFeatures(pick, label, out handle, edge => new HemFeature(
                edge, height, gap, fromStart, fromEnd, flip, name: label));
        }

        /// <summary>
        /// The last flange added in this chain, or <c>null</c> if no flange exists yet.
        /// </summary>
        public FlangeHandle LastFlange => _lastFlange;

        /// <summary>
        /// Add a flange on the edge still free after the last added flange
        /// ("flange off the last flange"). Records a fault if no flange was added yet.
        /// </summary>
        public SheetBuilder ThenFlange(
            double height,
            double angle = 90.0,
            double fromStart = 0.0,
            double fromEnd = 0.0,
            bool flip = false,
            double startTaper = 0.0,
            double endTaper = 0.0,
            string name = null)
        {
            // With no flange yet, a TargetNotFound fault is recorded and nothing is added, so
            // Build later throws with this message.
            if (_lastFlange == null)
            {
                return WithPendingFault(new FeatureFault(
                    FeatureFaultKind.TargetNotFound,
                    "ThenFlange() needs a previously-added flange to continue from; add a .Flange(...) first."));
            }

            // Captured so the pick returns this handle's Free query and ignores the selector
            // passed in.
            FlangeHandle free = _lastFlange;
            return Flange(
                _ => free.Free,
                height, angle, fromStart, fromEnd, flip, startTaper, endTaper, name);
        }

        /// <summary>
        /// Add a hem on the edge still free after the last added flange, e.g. hemming
        /// the top of a wall just created. Records a fault if no flange was added yet.
        /// </summary>
        public SheetBuilder ThenHem(
            double height,
            double gap = 0.0,
            double fromStart = 0.0,
            double fromEnd = 0.0,
            bool flip = false,
            string name = null)
        {
            if (_lastFlange == null)
            {
                return WithPendingFault(new FeatureFault(
                    FeatureFaultKind.TargetNotFound,
                    "ThenHem() needs a previously-added flange to continue from; add a .Flange(...) first."));
            }

            // Same as ThenFlange: the pick ignores its selector and returns the last flange's Free
            // query.
            FlangeHandle free = _lastFlange;
            return Hem(
                _ => free.Free,
                height, gap, fromStart, fromEnd, flip, name);
        }

        /// <summary>
        /// Build the accumulated DAG into the final <see cref="Sheet"/>.
        /// Throws <see cref="SheetBuildException"/> with structured faults on failure.
        /// </summary>
        public Sheet Build()
        {
            // Evaluate returns no sheet when any pending or validation fault exists.
            BuildResult result = Evaluate();
            // A success without a sheet is treated as a failure too, so Build never returns null.
            if (!result.Succeeded || result.Sheet == null)
            {
                throw SheetBuildException.FromResult(result);
            }
            return result.Sheet;
        }

        /// <summary>
        /// Non-throwing build — the structured-result counterpart to <see cref="Build"/>.
        /// </summary>
        public bool TryBuild(out BuildResult result)
        {
            // Runs the same evaluation as Build; faults come back in result instead of as an
            // exception.
            result = Evaluate();
            return result.Succeeded;
        }

        /// <summary>
        /// The underlying editable program (what the fluent calls accumulate).
        /// </summary>
        public SheetBuildProgram ToProgram() =>
            new SheetBuildProgram(CloneGlobals(_globals), _features.ToList());

        /// <summary>
        /// Edit a previously added flange or hem in place: height/fromStart/fromEnd/flip,
        /// and for a flange also angle and start/end taper. Any other feature kind throws
        /// <see cref="InvalidOperationException"/>.
        /// </summary>
        public SheetBuilder With(
            FeatureHandle handle,
            double? height = null,
            double? angle = null,
            double? fromStart = null,
            double? fromEnd = null,
            bool? flip = null,
            double? startTaper = null,
            double? endTaper = null)
        {
            // Throws ArgumentException when the id is not present, before anything is edited.
            var editing = FindFeature(handle.Id);
            switch (editing)
            {
                case FlangeFeature flange:
                    // The angle arrives in degrees and is stored in radians; the other arguments
                    // are passed on to flange.With as given, nulls included.
                    FlangeFeature edited = flange.With(
                        height: height,
                        angle: angle.HasValue ? RhinoMath.ToRadians(angle.Value) : (double?)null,
                        fromStart: fromStart,
                        fromEnd: fromEnd,
                        flip: flip,
                        startTaper: startTaper,
                        endTaper: endTaper);
                    // Replaced and then replayed, so every later feature is reapplied against the
                    // edited geometry.
                    return ReplaceAndReplay(edited);
                case HemFeature hem:
                    // Angle and tapers do not apply to a hem, so they are not passed on.
                    HemFeature editedHem = hem.With(
                        height: height,
                        fromStart: fromStart,
                        fromEnd: fromEnd,
                        flip: flip);
                    return ReplaceAndReplay(editedHem);
                default:
                    // The base surface and any other kind cannot be edited here.
                    throw new InvalidOperationException($"Cannot edit feature of kind {editing.Kind} via With().");
            }
        }

        /// <summary>
        /// Remove a feature from the accumulated DAG and replay the remaining features.
        /// </summary>
        public SheetBuilder Remove(FeatureHandle handle)
        {
            // Replay rebuilds state, last edge and last flange from scratch, so pending faults the
            // replay does not raise again are dropped.
            var edited = SheetProgramEditor.Remove(ToProgram(), handle.Id);
            return Replay(_globals, edited.Features, _tieBreak);
        }

        /// <summary>Suppress/un-suppress a feature without deleting it.</summary>
        public SheetBuilder SetSuppressed(FeatureHandle handle, bool suppressed)
        {
            // A suppressed feature stays in the list, but Replay skips it, so it neither changes
            // the state nor becomes the last edge or flange.
            var edited = SheetProgramEditor.SetSuppressed(ToProgram(), handle.Id, suppressed);
            return Replay(_globals, edited.Features, _tieBreak);
        }

        private SheetBuilder ReplaceAndReplay(SheetFeature edited)
        {
            // SheetProgramEditor edits a copy from ToProgram, so this builder itself is not
            // changed.
            var newProgram = SheetProgramEditor.Replace(ToProgram(), edited);
            return Replay(_globals, newProgram.Features, _tieBreak);
        }

        private SheetFeature FindFeature(Guid id)
        {
            // The first feature with a matching id wins.
            var found = _features.FirstOrDefault(f => f.Id == id);
            if (found == null)
            {
                throw new ArgumentException($"No feature with id {id} exists in this builder.");
            }
            return found;
        }

        private static SheetBuilder Replay(
            BuildGlobals globals,
            IReadOnlyList<SheetFeature> features,
            bool tieBreak)
        {
            // Index 0 must be the BaseSurfaceFeature; the cast throws otherwise.
            var baseFeature = (BaseSurfaceFeature)features[0];
            // The state is reseeded from the stored surface and root face index, the same inputs
            // FromSurface used.
            BuildState state = BuildState.Seed(baseFeature.Surface, baseFeature.RootFaceIndex);
            EdgeRef lastEdge = null;
            FlangeHandle lastFlange = null;
            var faults = new List<FeatureFault>();

            // Starts at 1 because the base feature is the seed, not a step to apply.
            for (int i = 1; i < features.Count; i++)
            {
                SheetFeature feature = features[i];
                if (feature.Suppressed) continue;

                // Applied to the state of the last successful feature. A fault is recorded and the
                // feature skipped, so state, last edge and last flange keep their earlier values.
                FeatureApplyResult applied = feature.Apply(state);
                if (applied.Fault != null)
                {
                    faults.Add(applied.Fault);
                    continue;
                }
                state = applied.State;
                // A successful feature that is neither a flange nor a hem clears the last edge to
                // null through EdgeRefOf.
                lastEdge = EdgeRefOf(feature);
                if (feature is FlangeFeature flange)
                {
                    // The handle holds the state right after this flange, built the same way
                    // AddFeatures builds it.
                    lastFlange = new FlangeHandle(flange.Id, flange.Name, state, lastEdge);
                }
            }

            // Globals are cloned and the feature list copied for the new builder.
            return new SheetBuilder(
                CloneGlobals(globals),
                features.ToList(),
                state,
                lastEdge,
                faults,
                tieBreak,
                lastFlange);
        }

        private static EdgeRef EdgeRefOf(SheetFeature feature)
        {
            switch (feature)
            {
                // Flanges and hems report their edge; other kinds give null.
                case FlangeFeature f: return f.Edge;
                case HemFeature h: return h.Edge;
                default: return null;
            }
        }

        private BuildResult Evaluate()
        {
            var allFaults = new List<FeatureFault>();
            // Pending faults come first, then validation faults.
            allFaults.AddRange(_pendingFaults);

            allFaults.AddRange(ValidateBeforeBuild());
            // Any fault returns a result with no sheet, and the evaluator is not run.
            if (allFaults.Count > 0)
            {
                return new BuildResult(null, null, allFaults);
            }

            var evaluator = new SheetBuildEvaluator();
            // The evaluator gets a fresh copy of globals and features through ToProgram.
            return evaluator.Build(ToProgram());
        }

        private List<FeatureFault> ValidateBeforeBuild()
        {
            var faults = new List<FeatureFault>();

            double thickness = _globals.Thickness;
            double radius = _globals.BendRadius;

            // Zero and negative thickness are both rejected.
            if (thickness <= 0)
                faults.Add(new FeatureFault(FeatureFaultKind.InvalidParameters, $"Thickness must be greater than zero (was {thickness}). Call .Thickness(...)."));
            // A zero radius passes; only negative values are rejected.
            if (radius < 0)
                faults.Add(new FeatureFault(FeatureFaultKind.InvalidParameters, $"Bend radius cannot be negative (was {radius})."));

            bool hasBends = _features.Any(f => f.Kind == SheetFeatureKind.Flange || f.Kind == SheetFeatureKind.Hem);
            // Checked only with a flange or hem present and both values positive. Thickness 2 with
            // radius 2 fails, and the message suggests 3 (2 * 1.5).
            if (hasBends && thickness > 0 && radius > 0 && radius <= thickness)
            {
                faults.Add(new FeatureFault(FeatureFaultKind.InvalidParameters,
                    $"Bend radius ({radius}) must be greater than thickness ({thickness}); filleting fails otherwise. " +
                    $"Use a larger bend radius (try {thickness * 1.5:0.###} or more)."));
            }

            // Each feature is checked on its own, so several faults can be reported in one
            // evaluation.
            foreach (SheetFeature feature in _features)
            {
                ValidateFeature(feature, faults);
            }

            return faults;
        }

        private static void ValidateFeature(SheetFeature feature, List<FeatureFault> faults)
        {
            switch (feature)
            {
                case FlangeFeature flange:
                    // Height must be above zero; each fault carries the feature's id and name.
                    if (flange.Height <= 0)
                        faults.Add(new FeatureFault(FeatureFaultKind.InvalidParameters, $"{flange.Name}: flange height must be greater than zero (was {flange.Height}).", flange.Id, flange.Name));
                    // Both taper ratios must lie in 0 to 1 inclusive; one fault covers either
                    // being out of range.
                    if (flange.StartTaperRatio < 0.0 || flange.StartTaperRatio > 1.0 || flange.EndTaperRatio < 0.0 || flange.EndTaperRatio > 1.0)
                        faults.Add(new FeatureFault(FeatureFaultKind.InvalidParameters, $"{flange.Name}: taper ratios must be in [0, 1] (start={flange.StartTaperRatio}, end={flange.EndTaperRatio}).", flange.Id, flange.Name));
                    break;
                case HemFeature hem:
                    if (hem.Height <= 0)
                        faults.Add(new FeatureFault(FeatureFaultKind.InvalidParameters, $"{hem.Name}: hem height must be greater than zero (was {hem.Height}).", hem.Id, hem.Name));
                    // The gap may be zero but not negative.
                    if (hem.Gap < 0)
                        faults.Add(new FeatureFault(FeatureFaultKind.InvalidParameters, $"{hem.Name}: hem gap cannot be negative (was {hem.Gap}).", hem.Id, hem.Name));
                    break;
            }
        }

        /// <summary>
        /// Resolve the pick against the current working state's edges. Each resolved
        /// edge appends one feature; a successfully applied feature advances the state
        /// and the "last used" edge, and a flange also becomes the last flange.
        /// </summary>
        private SheetBuilder AddFeatures(
            Func<EdgeSelector, EdgeQuery> pick,
            string label,
            out FeatureHandle handle,
            Func<EdgeRef, SheetFeature> factory)
        {
            // Stays at its default until a feature is created, so every early return leaves handle
            // unset.
            handle = default;

            // A null pick records an InvalidParameters fault under the label and adds nothing.
            if (pick == null)
            {
                FeatureFault noselectfault = new FeatureFault(
                    FeatureFaultKind.InvalidParameters,
                    label + ": no edge selector was provided.",
                    name: label);
                return WithPendingFault(noselectfault);
            }

            // The selector resolves against the current working state, the last-used edge and the
            // tie-break flag.
            var selector = new EdgeSelector(_state, _lastUsedEdge, _tieBreak);
            EdgeQuery query = pick(selector);

            // Unresolved queries record AmbiguousSelection or NoEdgeSelected, using the query's
            // reason when present.
            if (!query.IsResolved)
            {
                FeatureFaultKind kind = query.IsAmbiguous
                    ? FeatureFaultKind.AmbiguousSelection
                    : FeatureFaultKind.NoEdgeSelected;
                return WithPendingFault(new FeatureFault(
                    kind, label + ": " + (query.FailureReason ?? "edge selection failed."), name: label));
            }

            // New lists so the shared builder state is never accumulated in place.
            var newFeatures = _features.ToList();
            var newFaults = _pendingFaults.ToList();
            BuildState newState = _state;
            EdgeRef newLastEdge = _lastUsedEdge;
            FlangeHandle newLastFlange = _lastFlange;

            bool first = true;
            // Edges are processed in the query's order, and each feature is applied to the state
            // left by the previous one, so later edges see earlier flanges.
            foreach (EdgeRef resolvedEdge in query.Edges)
            {
                SheetFeature feature = factory(resolvedEdge);
                // The handle refers to the first created feature, even if its apply fails.
                if (first)
                {
                    handle = FeatureHandle.For(feature);
                    first = false;
                }
                // Appended even when applying fails, so its fault keeps the build failing until
                // the feature is edited, suppressed or removed.
                newFeatures.Add(feature);

                FeatureApplyResult applied = feature.Apply(newState);
                // A failed apply leaves state, last edge and last flange at their previous values.
                if (applied.Fault != null)
                {
                    newFaults.Add(applied.Fault);
                    continue;
                }
                newState = applied.State;
                newLastEdge = resolvedEdge;
                if (feature is FlangeFeature flange)
                {
                    newLastFlange = new FlangeHandle(flange.Id, flange.Name, newState, resolvedEdge);
                }
            }

            // Globals and the tie-break flag are shared unchanged with the new builder.
            return new SheetBuilder(
                _globals,
                newFeatures,
                newState,
                newLastEdge,
                newFaults,
                _tieBreak,
                newLastFlange);
        }

        private SheetBuilder WithPendingFault(FeatureFault fault)
        {
            // A copy of the fault list with the fault appended; everything else is shared.
            var newFaults = _pendingFaults.ToList();
            newFaults.Add(fault);
            return new SheetBuilder(
                _globals,
                _features,
                _state,
                _lastUsedEdge,
                newFaults,
                _tieBreak,
                _lastFlange);
        }

        private SheetBuilder WithGlobals(Action<BuildGlobals> mutate)
        {
            // The clone is changed rather than the shared globals, so earlier builders keep their
            // values.
            BuildGlobals newGlobals = CloneGlobals(_globals);
            mutate(newGlobals);
            return new SheetBuilder(
                newGlobals,
                _features,
                _state,
                _lastUsedEdge,
                _pendingFaults,
                _tieBreak,
                _lastFlange);
        }

        private int CountOf(SheetFeatureKind kind)
        {
            // Counts features of the kind regardless of suppression or faults.
            return _features.Count(f => f.Kind == kind);
        }

        private static BuildGlobals CloneGlobals(BuildGlobals g)
        {
            // Copies every global this builder reads into a new instance, including the relief
            // options and hem detection widths.
            return new BuildGlobals(g.Thickness, g.BendRadius)
            {
                FlipOffset = g.FlipOffset,
                FlipBendDirection = g.FlipBendDirection,
                EdgeReliefOptions = g.EdgeReliefOptions,
                CornerReliefOptions = g.CornerReliefOptions,
                HemDetectionWidths = g.HemDetectionWidths,
            };
        }
    }
}
