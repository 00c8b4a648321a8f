/*
 * Implements the public API by checking arguments and handing the work to core builders. Sheets
 * come from a solid-sheet factory or a non-manifold flattener. Unroll turns caller options into
 * unroll settings and builds a chain of bend compensation strategies. It then runs a flattening
 * service, writes the result back onto the sheet, and wraps it in a flat pattern with any notices.
 * Both version properties are computed once per instance from the assembly's attributes.
 */
using System;
using System.Reflection;
using Common;
using Flattening;
using Nesting;
using Rhino.Geometry;
using GalneVio.Contracts;
using GalneVio.Contracts.Creation;
using GalneVio.Contracts.Domain;
using GalneVio.Core.Exceptions;
using GalneVio.Contracts.Unrolling;
using GalneVio.Core.Unroller.CompensationStrategies;

namespace GalneVio.Core.Api
{
    internal sealed class GalneVioApiImpl : IGalneVioApi
    {
        /// <summary>
        /// Numeric version: the label below with any '-' suffix removed, or 0.0 when that text
        /// cannot be parsed.
        /// </summary>
        public Version PluginVersion { get; } = ParseVersion(typeof(GalneVioApiImpl).Assembly);
        /// <summary>
        /// Display label: the informational version with any '+' build metadata removed.
        /// </summary>
        public string PluginVersionLabel { get; } = ReadInformationalVersion(typeof(GalneVioApiImpl).Assembly);

        public ISheet CreateSheet(Brep brep, CreateSheetOptions? options = null)
        {
            if (brep == null)
            {
                throw new ArgumentNullException(nameof(brep));
            }

            // A null options object becomes defaults, and its root face and merge flag are passed
            // straight to the factory.
            options ??= new CreateSheetOptions();

            return SolidSheetFactory.BuildSheet(brep, options.RootFace, options.MergeCoplanarFaces);
        }

        /// <inheritdoc/>
        public ISheet ConvertNonManifold(Brep brep, double thickness, double innerBendRadius,
            NonManifoldOptions? options = null)
        {
            if (brep == null)
            {
                throw new ArgumentNullException(nameof(brep));
            }

            var flattener = new BrepFlattener(brep, thickness, innerBendRadius,
                options ?? new NonManifoldOptions());
            return flattener.Build();
        }

        public IFlatPattern Unroll(ISheet sheet, UnrollOptions? options = null)
        {
            if (sheet == null)
            {
                throw new ArgumentNullException(nameof(sheet));
            }

            // Only the core Sheet type can continue, because the flattening service and
            // ApplyUnrolling work on that concrete type; any other ISheet implementation is
            // rejected.
            if (sheet is not Sheet coreSheet)
            {
                throw new UnrollException(
                    "IFlatPattern produced by CreateSheet (Contracts.Domain.ISheet) cannot be unrolled; CreateSheet always returns a GalneVio-owned mutable Sheet.",
                    "Call GalneVio.CreateSheet(brep, …) without configuring ExtendSurfaceMode and pass the returned sheet (ISheet) straight to Unroll in the same Grasshopper solve.");
            }

            var settings = new UnrollSettings();
            // Both a null options object and an unset orientation end up as None.
            settings.Orientation = MapOrientation(options?.Orientation ?? FlatOrientation.None);

            var bendCorrectionFunction = options?.BendCompensationFunction;
            var bendCorrectionTable = options?.BendCorrection;

            // The property pattern matches only a non-null table that reports itself invalid; a
            // null table skips this check.
            if (bendCorrectionTable is { IsValid: false })
            {
                throw new ArgumentException(
                    "BendCorrection parallel arrays must have the same Normalize grid: each index must refer to the same (thickness, innerRadius, angle) triple, must not be empty, and radii must be non-negative. Inconsistent arrays are rejected here instead of being silently filtered.",
                    nameof(options));
            }
            // This throws only when both values are set and differ: 0.4 with 0.4 passes, but 0.4
            // with 0.33 is rejected.
            if (options?.FallbackKFactor is not null
                && bendCorrectionTable?.FallbackKFactor is not null
                && options.FallbackKFactor != bendCorrectionTable.FallbackKFactor)
            {
                throw new ArgumentException(
                    $"UnrollOptions.FallbackKFactor ({options.FallbackKFactor}) and BendCorrection.FallbackKFactor ({bendCorrectionTable.FallbackKFactor}) are both set but disagree — pass the value on exactly one of those properties; the second value would otherwise be discarded silently.",
                    nameof(options));
            }
            // The options value wins over the table value. If neither is set the result stays null
            // and is passed to the strategies as null.
            var resolvedFallbackKFactor = options?.FallbackKFactor ?? bendCorrectionTable?.FallbackKFactor;
            // K is the dimensionless neutral-axis fraction; values outside [0, 1] are rejected.
            if (resolvedFallbackKFactor is not null
                && (resolvedFallbackKFactor.Value < 0.0 || resolvedFallbackKFactor.Value > 1.0))
            {
                // Both bounds are inclusive, so 0.0 and 1.0 pass while 1.2 or -0.1 throw.
                throw new ArgumentException(
                    $"UnrollOptions/BendCorrection.FallbackKFactor is {resolvedFallbackKFactor}, but should be in [0.0, 1.0].",
                    nameof(options));
            }

            if (bendCorrectionFunction is not null || bendCorrectionTable is not null)
            {
                // A flange measure is needed only when a function or table is given; the
                // null-forgiving accesses below rely on this check.
                if (options?.FlangeMeasure is null)
                {
                    throw new ArgumentException(
                        "UnrollOptions.FlangeMeasure is required when BendCompensationFunction or BendCorrection is set — a function/table K must be converted back to a neutral-axis bend allowance via the flange measure, and there is no neutral-axis legacy path to derive a correct measure from. Set UnrollOptions.FlangeMeasure = FlangeMeasure.Outer or FlangeMeasure.Inner to match what your correction model was fitted/derived for.",
                        nameof(options));
                }
            }

            // If both a function and a table are set, the function is used and the table is only
            // validated. If neither is set, BendCompensation keeps whatever UnrollSettings starts
            // with.
            if (bendCorrectionFunction is not null)
            {
                settings.BendCompensation = new BendCorrectionFunctionStrategy(bendCorrectionFunction,
                    options!.FlangeMeasure!.Value, resolvedFallbackKFactor, options.BendCompensationName);
            }
            else if (bendCorrectionTable is not null)
            {
                settings.BendCompensation = new BendCorrectionTableStrategy(
                    bendCorrectionTable.Thicknesses, bendCorrectionTable.InnerRadii, bendCorrectionTable.AnglesDegrees,
                    bendCorrectionTable.Corrections, options!.FlangeMeasure!.Value,
                    resolvedFallbackKFactor);
            }

            // Produces a single informational issue, using the constant K-factor strategy's
            // description as its text, only when no function or table was supplied.
            static GalneVio.Contracts.Domain.SheetIssue? KFactorFallbackNotice(bool hasSpecificCompensation)
                => hasSpecificCompensation
                    ? null
                    : new GalneVio.Contracts.Domain.SheetIssue(
                        "Unroll.UsingDefaultKFactorRule",
                        ConstantKFactorStrategy.Description,
                        null);

            var compensationNotice = KFactorFallbackNotice(
                bendCorrectionFunction is not null || bendCorrectionTable is not null);

            // Checked before any wrapping, so a conflicting pair never builds a partial chain.
            if (options?.HemAllowanceFunction is not null && options.HemCorrectionFunction is not null)
            {
                throw new ArgumentException(
                    "Options.HemAllowanceFunction and Options.HemCorrectionFunction are mutually exclusive — HemCorrectionFunction already sees the nominal default allowance and returns the bespoke result; use one or the other.",
                    nameof(options));
            }

            // A hem correction function wraps the current strategy.
            if (options?.HemCorrectionFunction is not null)
            {
                // The resulting order from inside out is the base strategy, then the hem
                // correction, then the hem allowance as the outermost wrapper.
                settings.BendCompensation = new HemCorrectionFunctionStrategy(
                    settings.BendCompensation,
                    options.HemCorrectionFunction);
            }

            // The hem allowance wraps the chain last, using the caller's function when one is given.
            settings.BendCompensation = 
                options?.HemAllowanceFunction is not null
                    ? new HemAllowanceFunctionStrategy(settings.BendCompensation, options.HemAllowanceFunction)
                    : HemAllowance.WrapWithHemAllowance(settings.BendCompensation);

            // The back side is false unless the caller asks for it.
            var unrolledSheet = new FlatteningService(coreSheet,
                    settings, options?.BackSide ?? false)
                .Unroll();
            // The unrolled result is written back onto the caller's mutable sheet, so Unroll
            // changes the sheet it receives as well as returning a pattern.
            coreSheet.ApplyUnrolling(unrolledSheet);
            // The issue list holds either nothing or the single K-factor notice.
            var issues = compensationNotice is null
                ? Array.Empty<GalneVio.Contracts.Domain.SheetIssue>()
                : new[] { compensationNotice };
            // Both the unrolled sheet and the original interface reference are passed to the
            // pattern.
            return FlatPattern.Create(unrolledSheet, sheet, issues);
        }

        /// <summary>
        /// Any value not listed, including None, maps to the core None orientation.
        /// </summary>
        private static GalneVio.Core.Unroller.FlatOrientation MapOrientation(FlatOrientation orientation)
            => orientation switch
            {
                FlatOrientation.BendAxes => GalneVio.Core.Unroller.FlatOrientation.BendAxes,
                FlatOrientation.MinBoundingBox => GalneVio.Core.Unroller.FlatOrientation.MinBoundingBox,
                FlatOrientation.LongestEdge => GalneVio.Core.Unroller.FlatOrientation.LongestEdge,
                _ => GalneVio.Core.Unroller.FlatOrientation.None
            };

        private static string ReadInformationalVersion(Assembly assembly)
        {
            // Fallback order is the informational attribute, then the assembly name's version,
            // then "?".
            var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                                 ?? assembly.GetName().Version?.ToString()
                                 ?? "?";

            // For example, "2.1.0-beta+abc" becomes "2.1.0-beta"; text without '+' is returned
            // unchanged.
            var plusIndex = informational.IndexOf('+');
            return plusIndex >= 0 ? informational.Substring(0, plusIndex) : informational;
        }

        private static Version ParseVersion(Assembly assembly)
        {
            var label = ReadInformationalVersion(assembly);
            // For example, "2.1.0-beta" is cut to "2.1.0" and parsed to Version 2.1.0, while "?"
            // fails parsing and yields 0.0.
            var dashIndex = label.IndexOf('-');
            var core = dashIndex < 0 ? label : label.Substring(0, dashIndex);
            return System.Version.TryParse(core, out var parsed) ? parsed : new Version(0, 0);
        }
    }
}
