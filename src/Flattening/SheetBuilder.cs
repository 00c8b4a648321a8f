/*
 * Builds an ordered list of sheet features, starting from one face of a Brep, and turns it into a
 * Sheet on demand. Every public call returns a new builder. Lists and settings are copied before a
 * change, so an older builder keeps its state. Adding a flange or hem runs the caller's edge
 * selector against the current working face and applies each created feature right away, recording
 * a fault instead of throwing. Edits by key rewrite the program through ProgramEditor, then replay
 * every non-skipped feature from the base surface. Build and TryBuild merge the recorded faults
 * with value checks and convert the program only when no fault exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Bending;
using Nesting;
using Rhino;
using Rhino.Geometry;
using GalneVio.Core.Building;
using GalneVio.Core.Building.Results;

namespace Flattening
{
    /// <summary>
    /// Fluent, immutable builder for an ordered sheet feature tree.
    /// </summary>
    internal sealed class SheetBuilder
    {
        /// <summary>
        /// Ordered feature list. Create puts the BaseSurfaceFeature at index 0 and Rebuild casts
        /// that entry and never applies it, so every added feature must come after it.
        /// </summary>
        private readonly IReadOnlyList<SheetFeature> _features;
        /// <summary>
        /// Sheet settings, shared unchanged between copies that do not touch them. This class does
        /// not mutate them in place; WithParameters and Rebuild work on a CopyParameters copy.
        /// </summary>
        private readonly ReliefSettings _parameters;
        /// <summary>
        /// Edge the last successfully applied flange or hem used, handed to each edge selector
        /// through EdgeReference; null until one succeeds.
        /// </summary>
        private readonly EdgeSignature _lastUsedEdge;
        /// <summary>
        /// Faults gathered while adding features, such as selector failures and failed applies;
        /// Evaluate reports them ahead of validation faults.
        /// </summary>
        private readonly IReadOnlyList<BuildFault> _errors;
        /// <summary>
        /// Working face after every successfully applied feature so far; edge selectors resolve
        /// against it, and a faulted feature leaves it unchanged.
        /// </summary>
        private readonly BrepFace2 _base;
        /// <summary>
        /// Flag passed to edge selectors through EdgeReference; WithClosed sets it and every other
        /// copy keeps it.
        /// </summary>
        private readonly bool _closed;
        /// <summary>
        /// Flange most recently added by AddFeatures whose apply succeeded; AddFlangeFromSource and
        /// AddHemFromSource place their feature on its Result.
        /// </summary>
        private readonly FlangeFeature _lastFlange;

        /// <summary>
        /// Single constructor every copy goes through; it stores the given references as they are,
        /// so callers hand in fresh lists whenever they change one.
        /// </summary>
        private SheetBuilder(ReliefSettings parameters, IReadOnlyList<SheetFeature> features, BrepFace2 baseState, EdgeSignature lastUsedEdge, IReadOnlyList<BuildFault> errors, bool closed, FlangeFeature lastFlange = null)
        {
            _parameters = parameters;
            _features = features;
            _base = baseState;
            _lastUsedEdge = lastUsedEdge;
            _errors = errors;
            _closed = closed;
            _lastFlange = lastFlange;
        }

        /// <summary>Flange most recently added, or <c>null</c> when none has been.</summary>
        public FlangeFeature LastFlange => _lastFlange;

        /// <summary>Create a fluent builder that starts from the given face of a Brep.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="brep"/> is null.</exception>
        public static SheetBuilder Create(Brep brep, int rootFaceIndex = 0)
        {
            // Only brep is checked; rootFaceIndex is passed on as given to both BaseSurfaceFeature
            // and BrepFace2.Create.
            if (brep == null)
            {
                throw new ArgumentNullException(StringTable.GetCachedString635());
            }

            // Default settings are Clearance 1 and Tolerance 1.5, the two values CopyParameters
            // reads back. They pass the ratio check in Validate because 1.5 is greater than 1.
            ReliefSettings parameters = new ReliefSettings(1d, 1.5d);
            // The root face becomes the only entry of the starting list, and the working state is
            // created from the same brep and index.
            BaseSurfaceFeature rootFaceFeature = new BaseSurfaceFeature(brep, rootFaceIndex, default, null, false);
            BrepFace2 initialState = BrepFace2.Create(brep, rootFaceIndex);

            // A new builder has no last-used edge, no faults, is not closed and has no last
            // flange.
            return new SheetBuilder(
                parameters,
                new SheetFeature[] { rootFaceFeature },
                initialState,
                lastUsedEdge: null,
                errors: new List<BuildFault>(),
                closed: false);
        }

        /// <summary>Return a copy with the closed flag set.</summary>
        public SheetBuilder WithClosed(bool closed = true)
        {
            // Only the flag changes; features, state and faults are shared with this builder
            // because none of them is mutated in place.
            return new SheetBuilder(_parameters, _features, _base, _lastUsedEdge, _errors, closed, this.LastFlange);
        }

        /// <summary>Return a copy with the given sheet thickness.</summary>
        public SheetBuilder WithThickness(double thickness)
        {
            // The thickness is stored in Clearance, which Validate requires to be above zero.
            return this.WithParameters(parameters => parameters.Clearance = thickness);
        }

        /// <summary>Return a copy with the given bend radius.</summary>
        public SheetBuilder WithRadius(double radius)
        {
            // The radius is stored in Tolerance. Validate requires it to be non-negative and, once
            // a flange or hem exists, greater than Clearance.
            return this.WithParameters(parameters => parameters.Tolerance = radius);
        }

        /// <summary>Return a copy with the given flip-offset setting.</summary>
        public SheetBuilder WithFlipOffset(bool flipOffset = true)
        {
            // Stored in AllowOpenEdges on a copied settings object.
            return this.WithParameters(parameters => parameters.AllowOpenEdges = flipOffset);
        }

        /// <summary>Return a copy with the given flip-bend-direction setting.</summary>
        public SheetBuilder WithFlipBendDirection(bool flipBendDirection = true)
        {
            // Stored in AllowOpenCorners on a copied settings object.
            return this.WithParameters(parameters => parameters.AllowOpenCorners = flipBendDirection);
        }

        /// <summary>Append a flange on every edge that the selector returns.</summary>
        public SheetBuilder AddFlange(Func<EdgeReference, EdgeMatchResult> edgeSelector, double length, double angle = 90d, double bendRadius = 0d, double kFactor = 0d, bool flip = false, double offset = 0d, double roundoff = 0d, string name = null)
        {
            // The key from AddFlangeOut is discarded; call AddFlangeOut directly to edit or remove
            // the flange later by key.
            SheetFeatureKey placeholder;
            return this.AddFlangeOut(edgeSelector, length, angle, bendRadius, kFactor, flip, offset, roundoff, name, out placeholder);
        }

        /// <summary>Append a flange on every edge that the selector returns and hand back the key of the first flange created.</summary>
        public SheetBuilder AddFlangeOut(Func<EdgeReference, EdgeMatchResult> edgeSelector, double length, double angle, double bendRadius, double kFactor, bool flip, double offset, double roundoff, string name, out SheetFeatureKey reference)
        {
            // Arguments are copied into locals that the factory lambda captures, so every matched
            // edge gets a flange built from the same values.
            double lengthWorking = length;
            double onCenterBendRadiusWorking = bendRadius;
            double offsetWorking = offset;
            double roundoffWorking = roundoff;
            bool flip_ = flip;
            double kFactor_ = kFactor;
            // The default name counts flanges already in the list, so with two present the format
            // receives 3. All flanges made by one multi-edge call share this one name.
            string name_ = name ?? string.Format(StringTable.GetCachedString636(), this.CountFeatures(SheetFeatureKind.Flange) + 1);

            // The angle is given in degrees and stored on the feature in radians; ModifyFeature
            // converts an edited angle the same way.
            double angleRadians = RhinoMath.ToRadians(angle);
            // AddFeatures calls the lambda once per matched edge, appends and applies each flange,
            // and sets reference to the key of the first one.
            return this.AddFeatures(
                edgeSelector,
                name_,
                out reference,
                edge => new Bending.FlangeFeature(
                    edge,
                    lengthWorking,
                    angleRadians,
                    onCenterBendRadiusWorking,
                    kFactor_,
                    flip_,
                    offsetWorking,
                    roundoffWorking,
                    default,
                    name_,
                    false));
        }

        /// <summary>Append a hem on every edge that the selector returns.</summary>
        public SheetBuilder AddHem(Func<EdgeReference, EdgeMatchResult> edgeSelector, double width, double gap = 0d, double bendRadius = 0d, double kFactor = 0d, bool rollIn = false, string name = null)
        {
            // The key from AddHemOut is discarded; call AddHemOut directly to edit or remove the
            // hem later by key.
            SheetFeatureKey placeholder;
            return this.AddHemOut(edgeSelector, width, gap, bendRadius, kFactor, rollIn, name, out placeholder);
        }

        /// <summary>Append a hem on every edge that the selector returns and hand back the key of the first hem created.</summary>
        public SheetBuilder AddHemOut(Func<EdgeReference, EdgeMatchResult> edgeSelector, double width, double gap, double bendRadius, double kFactor, bool rollIn, string name, out SheetFeatureKey reference)
        {
            // Locals captured by the factory lambda, so every hem made for a multi-edge match gets
            // the same width, gap, radius, kFactor and roll-in flag.
            double widthWorking = width;
            double gapWorking = gap;
            double bendRadiusWorking = bendRadius;
            double kFactorWorking = kFactor;
            bool rollIn_ = rollIn;
            // Hems are numbered separately from flanges, counting only hems already present; all
            // hems from one call share the name.
            string name_ = name ?? string.Format(StringTable.GetCachedString637(), this.CountFeatures(SheetFeatureKind.Hem) + 1);

            // No angle conversion is needed here; AddFeatures creates one HemFeature per matched
            // edge and returns the key of the first.
            return this.AddFeatures(
                edgeSelector,
                name_,
                out reference,
                edge => new HemFeature(
                    edge,
                    widthWorking,
                    gapWorking,
                    bendRadiusWorking,
                    kFactorWorking,
                    rollIn_,
                    default,
                    name_,
                    false));
        }

        /// <summary>Append a flange on the default edge of the most recently added flange.</summary>
        public SheetBuilder AddFlangeFromSource(double length, double angle = 90d, double bendRadius = 0d, double kFactor = 0d, bool flip = false, double offset = 0d, double roundoff = 0d, string name = null)
        {
            // The last flange is read once into a local so the selector lambda keeps it. The
            // lambda ignores the EdgeReference it receives and returns the stored Result as the
            // match.
            FlangeFeature lastFlange = this.LastFlange;
            // With no flange yet, a TargetNotFound fault is recorded and nothing is added; Build
            // then fails with that fault.
            return lastFlange == null
                ? this.WithFault(new BuildFault(FeatureFaultKind.TargetNotFound, StringTable.GetCachedString638(), default, null))
                : this.AddFlange(context => lastFlange.Result, length, angle, bendRadius, kFactor, flip, offset, roundoff, name);
        }

        /// <summary>Append a hem on the default edge of the most recently added flange.</summary>
        public SheetBuilder AddHemFromSource(double width, double gap = 0d, double bendRadius = 0d, double kFactor = 0d, bool rollIn = false, string name = null)
        {
            // Same pattern as AddFlangeFromSource: the hem goes on lastFlange.Result, or a
            // TargetNotFound fault is recorded when no flange exists.
            FlangeFeature lastFlange = this.LastFlange;
            return lastFlange == null
                ? this.WithFault(new BuildFault(FeatureFaultKind.TargetNotFound, StringTable.GetCachedString639(), default, null))
                : this.AddHem(context => lastFlange.Result, width, gap, bendRadius, kFactor, rollIn, name);
        }

        /// <summary>Build the feature tree into a flattened sheet, throwing when the build fails.</summary>
        public Sheet Build()
        {
            // Evaluate returns early, with faults and no context, when any recorded or validation
            // fault exists.
            BuildResult result = this.Evaluate();
            // A success without a context is also treated as a failure, so Build never returns
            // null.
            if (!result.IsSuccess || result.GetContext() == null)
            {
                throw BuildFaultException.FromResult(result);
            }

            return result.GetContext();
        }

        /// <summary>
        /// Attempts to convert the current sheet program into a <see cref="Sheet"/> result without throwing.
        /// </summary>
        /// <param name="result">The conversion result.</param>
        /// <returns><c>true</c> if the conversion succeeded; otherwise, <c>false</c>.</returns>
        public bool TryBuild(out BuildResult result)
        {
            // Runs the same evaluation as Build; the caller reads faults from result instead of
            // catching an exception.
            result = this.Evaluate();
            return result.IsSuccess;
        }

        /// <summary>The defining feature tree at the current state, independent of geometry validity.</summary>
        public SheetBuildProgram ToProgram()
        {
            // Both the settings and the feature list are copied, so edits made to the returned
            // program do not reach this builder.
            return new SheetBuildProgram(CopyParameters(_parameters), _features.ToList());
        }

        /// <summary>Return a copy of this builder with the referenced feature's values changed where given.</summary>
        public SheetBuilder ModifyFeature(SheetFeatureKey reference, double? length = null, double? angle = null, double? bendRadius = null, double? kFactor = null, bool? flip = null, double? offset = null, double? roundoff = null)
        {
            // FindFeature throws ArgumentException when the key's id is not in the list, before
            // anything is changed.
            SheetFeature existing = this.FindFeature(reference.FeatureId);
            // Only flanges and hems can be edited; any other kind, including the base surface,
            // throws InvalidOperationException naming the kind. A flange gets its angle converted
            // from degrees to radians. A hem receives length, bendRadius, kFactor and flip, so
            // angle, offset and roundoff have no effect on it.
            SheetFeature replacement = existing switch
            {
                Bending.FlangeFeature flange => (SheetFeature)flange.With(
                    length,
                    angle.HasValue ? RhinoMath.ToRadians(angle.Value) : (double?)null,
                    bendRadius,
                    kFactor,
                    flip,
                    offset,
                    roundoff,
                    null),
                HemFeature hem => hem.With(length, null, bendRadius, kFactor, flip, null),
                _ => throw new InvalidOperationException(string.Format(StringTable.GetCachedString640(), existing.Kind)),
            };

            // The replacement goes through ProgramEditor and a full Rebuild, so every later
            // feature is reapplied against the edited geometry and may now fault.
            return this.WithReplacedFeature(replacement);
        }

        /// <summary>Return a copy of this builder with the referenced feature removed.</summary>
        public SheetBuilder RemoveFeature(SheetFeatureKey reference)
        {
            // The program copy is edited and then rebuilt from the base surface. Faults this
            // builder recorded are dropped; only faults raised during the replay remain.
            SheetBuildProgram candidate = ProgramEditor.RemoveFeature(ToProgram(), reference.FeatureId);
            return Rebuild(_parameters, candidate.Features, _closed);
        }

        /// <summary>Return a copy of this builder with the referenced feature's flip flag set.</summary>
        public SheetBuilder RemoveFeatureWithFlag(SheetFeatureKey reference, bool flip)
        {
            // ProgramEditor.SetFeatureFlip sets the flag on the feature with the key's id, which
            // stays in the list, and the whole program is then replayed.
            SheetBuildProgram candidate = ProgramEditor.SetFeatureFlip(ToProgram(), reference.FeatureId, flip);
            return Rebuild(_parameters, candidate.Features, _closed);
        }

        private SheetBuilder WithReplacedFeature(SheetFeature feature)
        {
            // Used by ModifyFeature; ProgramEditor works on a copy from ToProgram, so this
            // builder's own list is left as it was.
            SheetBuildProgram candidate = ProgramEditor.ReplaceFeature(ToProgram(), feature);
            return Rebuild(_parameters, candidate.Features, _closed);
        }

        private SheetFeature FindFeature(Guid featureId)
        {
            // Linear search by id; the first match wins.
            SheetFeature found = _features.FirstOrDefault(f => f.Id == featureId);
            if (found == null)
            {
                throw new ArgumentException(string.Format(StringTable.GetCachedString641(), featureId));
            }

            return found;
        }

        // Replays every feature that is not skipped, starting from the base surface, to rebuild the builder state.
        private static SheetBuilder Rebuild(ReliefSettings parameters, IReadOnlyList<SheetFeature> features, bool closed)
        {
            // Index 0 must hold the BaseSurfaceFeature. The cast throws InvalidCastException
            // otherwise, and an empty list throws on the index.
            BaseSurfaceFeature rootFaceFeature = (BaseSurfaceFeature)features[0];
            // The working state is recreated from the root feature's Id and Name.
            BrepFace2 state = BrepFace2.Create(rootFaceFeature.Id, rootFaceFeature.Name);

            EdgeSignature lastUsed = null;
            List<BuildFault> errors = new List<BuildFault>();
            // Starts at 1 because the root feature is the seed state, not a step to apply.
            for (int i = 1; i < features.Count; i++)
            {
                SheetFeature feature = features[i];
                // Skipped features stay in the list but change neither the state nor the last-used
                // edge.
                if (feature.IsSkipped)
                {
                    continue;
                }

                // Each feature is applied to the state left by the last successful one. On a fault
                // the state is not advanced, so later features build on the geometry before the
                // failed one.
                StepResult step = feature.ApplyTo(state);
                if (step.Fault != null)
                {
                    errors.Add(step.Fault);
                }
                else
                {
                    state = step.Model;
                    // Only a successful feature sets the last-used edge, and any kind other than
                    // flange or hem sets it back to null through LastUsedEdgeOf.
                    lastUsed = LastUsedEdgeOf(feature);
                }
            }

            // Settings and the feature list are copied into the new builder together with the
            // replay's state, last edge and faults.
            return new SheetBuilder(CopyParameters(parameters), features.ToList(), state, lastUsed, errors, closed);
        }

        /// <summary>Edge a flange or hem was placed on, offered to the next feature as its preferred edge.</summary>
        private static EdgeSignature LastUsedEdgeOf(SheetFeature feature)
        {
            // Returns the signature the feature's Id() method reports; any other feature kind
            // gives null.
            switch (feature)
            {
                case Bending.FlangeFeature flange:
                    return flange.Id();
                case HemFeature hem:
                    return hem.Id();
                default:
                    return null;
            }
        }

        /// <summary>Conversion via <see cref="SheetBuildConverter"/>, accumulating faults instead of throwing.</summary>
        private BuildResult Evaluate()
        {
            // Recorded faults come first, then validation faults, so reports list them in that
            // order.
            List<BuildFault> errors = new List<BuildFault>();
            errors.AddRange(_errors);
            errors.AddRange(this.Validate());

            // Any fault stops evaluation here: the program is not converted and the result carries
            // no sheet.
            if (errors.Count > 0)
            {
                return new BuildResult(null, null, errors);
            }

            // Conversion works on a fresh copy of settings and features taken through ToProgram.
            SheetBuildProgram program = this.ToProgram();
            return new SheetBuildConverter().BuildFromProgram(program);
        }

        /// <summary>Per-feature value-domain checks, reported with the offending feature's name.</summary>
        private List<BuildFault> Validate()
        {
            List<BuildFault> errors = new List<BuildFault>();

            // Clearance is checked as the thickness set by WithThickness, and Tolerance as the
            // radius set by WithRadius.
            double length = _parameters.Clearance;
            double width = _parameters.Tolerance;
            // Zero is rejected as well as negative values.
            if (length <= 0)
            {
                errors.Add(new BuildFault(FeatureFaultKind.InvalidParameters,
                    string.Format(StringTable.GetCachedString642(), length), default, null));
            }

            // Unlike Clearance, a Tolerance of zero passes.
            if (width < 0)
            {
                errors.Add(new BuildFault(FeatureFaultKind.InvalidParameters,
                    string.Format(StringTable.GetCachedString643(), width), default, null));
            }

            // Checked only when a flange or hem exists and both values are positive. For example,
            // Clearance 2 with Tolerance 2 is rejected, and the message suggests 2 * 1.5 = 3.
            if (_features.Any(f => f.Kind == SheetFeatureKind.Flange || f.Kind == SheetFeatureKind.Hem) && length > 0d && width > 0d && width <= length)
            {
                errors.Add(new BuildFault(FeatureFaultKind.InvalidParameters,
                    string.Format(StringTable.GetCachedString644(), width, length) + string.Format(StringTable.GetCachedString645(), length * 1.5),
                    default,
                    null));
            }

            // Each feature is checked on its own, so one evaluation can report several faults for
            // different features.
            foreach (SheetFeature feature in _features)
            {
                Check(feature, errors);
            }

            return errors;
        }

        private static void Check(SheetFeature feature, List<BuildFault> errors)
        {
            switch (feature)
            {
                case Bending.FlangeFeature flange:
                    // The value from flange.Name() must be above zero. The fault carries the
                    // feature's Id and Name so callers can find it.
                    if (flange.Name() <= 0d)
                    {
                        errors.Add(new BuildFault(FeatureFaultKind.InvalidParameters,
                            string.Format(StringTable.GetCachedString646(), feature.Name, flange.Name()), feature.Id, feature.Name));
                    }

                    // Offset() and ExtraDistance() must both lie in the closed range 0 to 1; a
                    // single fault covers either value being out of range.
                    if (flange.Offset() < 0d || flange.Offset() > 1d || flange.ExtraDistance() < 0d || flange.ExtraDistance() > 1d)
                    {
                        errors.Add(new BuildFault(FeatureFaultKind.InvalidParameters,
                            string.Format(StringTable.GetCachedString647(), feature.Name, flange.Offset(), flange.ExtraDistance()), feature.Id, feature.Name));
                    }

                    break;
                case HemFeature hem:
                    // The same above-zero rule applies to the value from hem.Name().
                    if (hem.Name() <= 0d)
                    {
                        errors.Add(new BuildFault(FeatureFaultKind.InvalidParameters,
                            string.Format(StringTable.GetCachedString648(), feature.Name, hem.Name()), feature.Id, feature.Name));
                    }

                    // The value from hem.IsSkipped() may be zero but not negative.
                    if (hem.IsSkipped() < 0d)
                    {
                        errors.Add(new BuildFault(FeatureFaultKind.InvalidParameters,
                            string.Format(StringTable.GetCachedString649(), feature.Name, hem.IsSkipped()), feature.Id, feature.Name));
                    }

                    break;
            }
        }

        private SheetBuilder AddFeatures(Func<EdgeReference, EdgeMatchResult> edgeSelector, string featureName, out SheetFeatureKey reference, Func<EdgeSignature, SheetFeature> buildFeature)
        {
            // Set first so every early return leaves reference at its default.
            reference = default;

            // A null selector records an InvalidParameters fault under the feature name and adds
            // nothing.
            if (edgeSelector == null)
            {
                BuildFault invalid = new BuildFault(FeatureFaultKind.InvalidParameters, featureName + StringTable.GetCachedString650(), default, featureName);
                return this.WithFault(invalid);
            }

            // The selector sees the current working face, the last-used edge and the closed flag.
            EdgeReference context = new EdgeReference(_base, _lastUsedEdge, _closed);
            EdgeMatchResult edgeResult = edgeSelector(context);
            // With no matches, the fault is AcquisitionFailed when the result reports an error and
            // TargetNotFound otherwise. The selector's reason is used when given, else a fixed
            // message.
            if (!edgeResult.HasMatches)
            {
                BuildFault acquisitionFault = new BuildFault(
                    edgeResult.IsError ? FeatureFaultKind.AcquisitionFailed : FeatureFaultKind.TargetNotFound,
                    featureName + StringTable.aQ() + (edgeResult.FailureReason ?? StringTable.GetCachedString651()),
                    default,
                    featureName);
                return this.WithFault(acquisitionFault);
            }

            // Copies, so this builder's lists stay unchanged; the other locals are replaced per
            // step.
            List<SheetFeature> nextFeatures = _features.ToList();
            List<BuildFault> nextErrors = _errors.ToList();
            BrepFace2 nextBase = _base;
            EdgeSignature nextLastUsed = _lastUsedEdge;
            FlangeFeature nextLastFlange = _lastFlange;
            bool captured = false;
            // Matches are processed in the selector's order, and each feature is applied to the
            // state left by the previous match, so a second flange sees the first one's geometry.
            foreach (EdgeSignature center in edgeResult.Matches)
            {
                SheetFeature feature = buildFeature(center);
                // Only the first created feature's key is returned, whether or not its apply
                // succeeds.
                if (!captured)
                {
                    reference = SheetFeatureKey.FromFeatureInfo(feature);
                    captured = true;
                }

                // The feature is appended even if applying it fails; its fault then makes Evaluate
                // fail until the feature is edited or removed.
                nextFeatures.Add(feature);

                StepResult step = feature.ApplyTo(nextBase);
                if (step.Fault != null)
                {
                    nextErrors.Add(step.Fault);
                }
                else
                {
                    // Success advances the state and the last-used edge. A flange also becomes the
                    // new last flange, built from the state just after it.
                    nextBase = step.Model;
                    nextLastUsed = center;
                    if (feature is Bending.FlangeFeature)
                    {
                        nextLastFlange = new FlangeFeature(feature.Id, feature.Name, nextBase, center);
                    }
                }
            }

            // Settings and the closed flag are shared unchanged with the new builder.
            return new SheetBuilder(_parameters, nextFeatures, nextBase, nextLastUsed, nextErrors, _closed, nextLastFlange);
        }

        private SheetBuilder WithFault(BuildFault error)
        {
            // A copy of the fault list with the new fault appended; everything else is shared.
            List<BuildFault> newErrors = _errors.ToList();
            newErrors.Add(error);
            return new SheetBuilder(_parameters, _features, _base, _lastUsedEdge, newErrors, _closed, this.LastFlange);
        }

        private SheetBuilder WithParameters(System.Action<ReliefSettings> mutateParameters)
        {
            // The copy is mutated, not the shared instance, so earlier builders keep their
            // settings.
            ReliefSettings nextParameters = CopyParameters(_parameters);
            mutateParameters(nextParameters);
            return new SheetBuilder(nextParameters, _features, _base, _lastUsedEdge, _errors, _closed, this.LastFlange);
        }

        private int CountFeatures(SheetFeatureKind kind)
        {
            // Counts features of the kind whether or not they were applied or skipped.
            return _features.Count(f => f.Kind == kind);
        }

        private static ReliefSettings CopyParameters(ReliefSettings source)
        {
            // Copies Clearance, Tolerance, both flags, both relief settings and HemWidths into a
            // new instance.
            ReliefSettings copy = new ReliefSettings(source.Clearance, source.Tolerance);
            copy.AllowOpenEdges = source.AllowOpenEdges;
            copy.AllowOpenCorners = source.AllowOpenCorners;
            copy.EdgeRelief = source.EdgeRelief;
            copy.CornerRelief = source.CornerRelief;
            copy.HemWidths = source.HemWidths;
            return copy;
        }
    }
}
