using System;
using System.Diagnostics;

namespace GalneVio.Core.Unroller.Engines;

/// <summary>
/// Lightweight per-thread profiling accumulator for the bend unroll path.
/// A <see cref="ThreadStaticAttribute"/> slot gives per-thread counters
/// without any cross-thread locking cost.
///
/// Call <see cref="Reset"/> at the top of a rebuild, run the pipeline,
/// then <see cref="Format"/> to produce a human-readable breakdown that
/// can be logged.
/// </summary>
public static class BendUnrollProfile
{
    /// <summary>
    /// Each thread sees its own zeroed copy of these fields. Counts made on one thread never appear
    /// in Format called from another.
    /// </summary>
    [ThreadStatic] private static long _samplingTicks;
    [ThreadStatic] private static long _consensusTicks;
    [ThreadStatic] private static long _fitTicks;
    [ThreadStatic] private static long _planarBrepTicks;
    [ThreadStatic] private static long _joinBrepsTicks;
    [ThreadStatic] private static long _verifyPlanarTicks;
    [ThreadStatic] private static int _bendCount;
    [ThreadStatic] private static int _lineFitCount;
    [ThreadStatic] private static int _nurbsFitCount;
    [ThreadStatic] private static int _trimmedPlaneOk;
    [ThreadStatic] private static int _trimmedPlaneFallbacks;
    [ThreadStatic] private static int _joinBrepsAttempts;
    [ThreadStatic] private static int _joinBrepsRuns;

    /// <summary>Clear every counter. Call at the start of a rebuild.</summary>
    public static void Reset()
    {
        _samplingTicks = 0;
        _consensusTicks = 0;
        _fitTicks = 0;
        _planarBrepTicks = 0;
        _joinBrepsTicks = 0;
        _verifyPlanarTicks = 0;
        _bendCount = 0;
        _lineFitCount = 0;
        _nurbsFitCount = 0;
        _trimmedPlaneOk = 0;
        _trimmedPlaneFallbacks = 0;
        _joinBrepsAttempts = 0;
        _joinBrepsRuns = 0;
    }

    public static void AddSampling(long ticks) => _samplingTicks += ticks;
    public static void AddConsensus(long ticks) => _consensusTicks += ticks;
    public static void AddFit(long ticks) => _fitTicks += ticks;
    public static void AddPlanarBrep(long ticks) => _planarBrepTicks += ticks;
    public static void AddJoinBreps(long ticks) => _joinBrepsTicks += ticks;
    public static void AddVerifyPlanar(long ticks) => _verifyPlanarTicks += ticks;

    public static void CountBend() => _bendCount++;
    public static void CountLineFit() => _lineFitCount++;
    public static void CountNurbsFit() => _nurbsFitCount++;
    public static void CountTrimmedPlaneOk() => _trimmedPlaneOk++;
    public static void CountTrimmedPlaneFallback() => _trimmedPlaneFallbacks++;
    public static void CountJoinBrepsRun() => _joinBrepsRuns++;
    public static void CountJoinBrepsAttempt() => _joinBrepsAttempts++;

    /// <summary>Human-readable breakdown of the current counters. Safe to log.</summary>
    public static string Format()
    {
        // Converts Stopwatch ticks to milliseconds. For example, 25,000 ticks at a Frequency of
        // 10,000,000 gives 2.5 ms.
        static double ToMs(long t) => (double)t * 1000.0 / Stopwatch.Frequency;

        // The short message appears only when neither bends nor join runs were counted. Timings
        // alone do not count.
        if (_bendCount == 0 && _joinBrepsRuns == 0)
            return "BendUnrollProfile: no bends recorded";

        return $"Bends={_bendCount} | " +
               $"Sample={ToMs(_samplingTicks):F1}ms " +
               $"Consensus={ToMs(_consensusTicks):F1}ms " +
               $"Fit={ToMs(_fitTicks):F1}ms (line={_lineFitCount} nurbs={_nurbsFitCount}) " +
               $"PlanarBrep={ToMs(_planarBrepTicks):F1}ms (trim-ok={_trimmedPlaneOk} fallbacks={_trimmedPlaneFallbacks}) " +
               $"JoinBreps={ToMs(_joinBrepsTicks):F1}ms ({_joinBrepsAttempts} attempts / {_joinBrepsRuns} run) " +
               $"VerifyPlanar={ToMs(_verifyPlanarTicks):F1}ms";
    }
}
