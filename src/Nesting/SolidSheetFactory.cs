/*
 * Builds a classified sheet-metal topology from a solid Brep, in a strict variant and a lenient
 * timed variant. Both variants first run CloneAndRepair, which duplicates, repairs, reorients and
 * optionally merges the input. They then run ResolveThicknessFace, which replaces the caller's
 * face index with the index that FilletRepair.FindClosestFace returns for the original and
 * prepared Breps. BuildSheet throws on bad geometry, then classifies, validates and initializes a
 * Sheet. BuildTopologyTimed passes through invalid geometry, records stage timings, and returns
 * the topology even when classification fails, reporting problems through out parameters.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using App.Resources;
using Common;
using Flattening;
using Model;
using Rhino.Geometry;
using GalneVio.Core.Exceptions;

namespace Nesting;

/// <summary>
/// Wspólna logika budowania części z B-rep: przygotowanie bryły, rozpoznanie ścianki grubości,
/// budowa topologii, klasyfikacja ścianek i walidacja.
/// Diagnostyka: wariant z czasomierzami zwraca listę timingów poszczególnych etapów.
/// </summary>
internal static class SolidSheetFactory
{
    /// <summary>Domyślna ścieżka C#: rzuca wyjątki przy nieprawidłowej geometrii, nie zbiera timingów.</summary>
    public static Sheet BuildSheet(Brep brep, int rootFaceIndex = -1, bool allowCoplanarMerge = false)
    {
        Guard.RequireNotNull(brep, "SM_BREP_NOT_VALID", "Brep is null.");

        var prepared = CloneAndRepair(brep, allowCoplanarMerge, throwOnInvalid: true);
        // The original Brep is passed alongside the prepared one because the incoming index refers
        // to the original's faces.
        rootFaceIndex = ResolveThicknessFace(brep, rootFaceIndex, prepared, throwOnError: true);

        // KOLEJNOŚĆ: topologia → klasyfikacja ścianek → walidacja → arkusz.
        var topology = new FaceTopology(prepared, rootFaceIndex);
        var pipeline = new ClassifierPipeline(topology, null);
        pipeline.RunSteps();
        var analyzer = new BendAnalyzer(topology);
        var validator = new TopologyValidator(topology);
        validator.ValidateFaces();
        var sheet = new Sheet();
        sheet.Initialize(prepared, topology, rootFaceIndex, analyzer);
        return sheet;
    }

    /// <summary>Z czasomierzami: nie rzuca przy nieprawidłowej geometrii, błędy klasyfikacji trafiają do parametrów wyjściowych.</summary>
    public static FaceTopology BuildTopologyTimed(
        Brep brep, int rootFaceIndex, out string? warning, out Exception? exception,
        out List<(string, double)> timings, bool allowCoplanarMerge = false)
    {
        // All out parameters are assigned before the null guard, as the language requires before
        // any return.
        warning = null;
        exception = null;
        timings = new List<(string, double)>();

        Guard.RequireNotNull(brep, "SM_BREP_NOT_VALID", "Brep is null.");

        // The 0_Prepare timing covers both cloning/repair and face-index resolution.
        var sw = Stopwatch.StartNew();
        var prepared = CloneAndRepair(brep, allowCoplanarMerge, throwOnInvalid: false);
        rootFaceIndex = ResolveThicknessFace(brep, rootFaceIndex, prepared, throwOnError: false);
        sw.Stop();
        timings.Add(("0_Prepare", sw.Elapsed.TotalMilliseconds));

        sw = Stopwatch.StartNew();
        var topology = new FaceTopology(prepared, rootFaceIndex);
        sw.Stop();
        timings.Add(("FoldAnalysis", sw.Elapsed.TotalMilliseconds));

        var pipeline = new ClassifierPipeline(topology, null);
        // Classification failures land in warning and exception, and the topology is returned
        // either way.
        pipeline.TryRunSteps(out warning, out exception, out var stepTimings);
        timings.AddRange(stepTimings);
        return topology;
    }

    // ─── Pipeline steps ──────────────────────────────────────────

    private static int ResolveThicknessFace(Brep original, int thicknessFaceIndex, Brep prepared, bool throwOnError)
    {
        // A negative or out-of-range index, such as the -1 from ProfileBuilder, is returned
        // unchanged without any lookup. The range is checked against the original Brep's face
        // count.
        if (thicknessFaceIndex < 0 || thicknessFaceIndex >= original.Faces.Count) return thicknessFaceIndex;

        try
        {
            return FilletRepair.FindClosestFace(original, thicknessFaceIndex, prepared);
        }
        catch (InvalidOperationException ex)
        {
            if (throwOnError)
                throw new InvalidGeometryException("INVALID_3DM_GEOMETRY", ex.Message + " (V14: Enforce bottom face).");
            // In lenient mode the unchanged original index is then used against the prepared Brep.
            return thicknessFaceIndex;
        }
    }

    private static Brep CloneAndRepair(Brep input, bool allowCoplanarMerge, bool throwOnInvalid)
    {
        // Working on a duplicate keeps Repair, Flip and MergeCoplanarFaces from altering the
        // caller's Brep.
        input = input.DuplicateBrep();

        if (!input.IsValid)
        {
            // Repair runs on a second copy, so a failed repair leaves the first copy in place. In
            // lenient mode that invalid copy continues down the steps.
            var repaired = input.DuplicateBrep();
            if (repaired.Repair(UnitSettings.AbsoluteTolerance()) && repaired.IsValid)
                input = repaired;
            else if (throwOnInvalid)
                throw new InvalidGeometryException("SM_BREP_CORRUPT", "Brep is invalid even after repair.");
        }

        // A closed solid is required only in strict mode.
        if (throwOnInvalid && !input.IsSolid)
            throw new InvalidGeometryException("SM_NOT_A_SOLID", "Geometry must be a closed solid (Brep.IsSolid).");

        // The cylindrical-face repairs run only on solids, so a non-solid in lenient mode skips
        // them.
        if (input.IsSolid)
        {
            input = FilletRepair.RepairCylindricalFaces(input);
            input = FilletRepair.RepairCylindricalFacesStrict(input);
        }

        // An inward-oriented solid is flipped so the later steps see outward orientation.
        if (input.SolidOrientation == BrepSolidOrientation.Inward)
            input.Flip();

        if (allowCoplanarMerge)
        {
            input.MergeCoplanarFaces(UnitSettings.AbsoluteTolerance(), UnitSettings.AngleTolerance());

            // Passing -1 selects the default volume tolerance. In lenient mode the result is
            // computed but not acted on.
            var volResult = CreateValidator(input, -1);
            if (throwOnInvalid && !volResult.IsValid())
            {
                var reason = volResult.GetMessages();
                throw new InvalidGeometryException("SM_VOLUME_ZERO", StringTable.GetCachedString409() + reason);
            }
        }

        return input;
    }

    public static ValidationErrors CreateValidator(Brep? brep, double volumeTolerance = -1)
    {
        // Only a negative tolerance is replaced by the default; zero is kept as given.
        if (volumeTolerance < 0) volumeTolerance = 2.3283064365386963E-10;
        // Every check is evaluated and all failures are collected. Each Brep-dependent condition
        // is guarded by brep != null, so a null Brep yields only the null error and GetVolume is
        // never called on it.
        return new ValidationChain()
            .AddErrorIf(brep == null, "SM_BREP_NOT_VALID", "Brep is null.")
            .AddErrorIf(brep != null && !brep.IsValid, "SM_BREP_CORRUPT", "Brep is invalid after merge.")
            .AddErrorIf(brep != null && !brep.IsSolid, StringTable.GetCachedString411(), "Brep is not a closed solid after merge.")
            .AddErrorIf(brep != null && (brep.Faces == null || brep.Faces.Count == 0), "SM_FACES_EMPTY", "Brep has no faces after merge.")
            .AddErrorIf(brep != null && brep.GetVolume() <= volumeTolerance, StringTable.GetCachedString415(), StringTable.GetCachedString416())
            .Errors();
    }
}
