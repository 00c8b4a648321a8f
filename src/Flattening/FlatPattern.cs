/*
 * Turns an unroll result into a flat-pattern description. Create validates the result, then reads
 * the outer and inner loops from the flattened brep's naked edges, along with per-bend edge lines
 * and outlines, the bounding size and the area, and sets the private-set properties in one object
 * initializer. After that it sets Issues, IsComplete and BendAllowances, since these need the
 * sheet as well as the result. BendCurves and ReliefCurves follow the bend order of the result's
 * own spec, while BendAllowances follows the given sheet's bend order. Grain direction is worked
 * out lazily from the stored result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Common;
using GalneVio.Contracts.Domain;
using GalneVio.Core.Exceptions;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Unroller;
using Rhino.Geometry;

namespace Flattening;

/// <summary>
/// Concrete <see cref="IFlatPattern"/> wrapping an <see cref="UnrollerResult"/>. Created via
/// <see cref="Create"/>.
/// </summary>
internal sealed class FlatPattern : IFlatPattern
{
    /// <summary>
    /// Kept so that Overlaps and the lazy grain direction can read from the result after
    /// construction.
    /// </summary>
    private readonly UnrollerResult _res;

    /// <summary>
    /// Stays null until Grain is first read, then holds the cached value.
    /// </summary>
    private Common.GrainDirection? _grain;

    private FlatPattern(UnrollerResult res, ISheet sheet, Brep flat, Curve outline)
    {
        // Every list starts empty so no property is ever null; Create replaces them through the
        // initializer.
        Holes = [];
        BendCurves = [];
        ReliefCurves = [];
        Issues = [];
        BendAllowances = [];
        _res = res;
        Sheet = sheet;
        Flat = flat;
        Outline = outline;
    }

    /// <summary>
    /// FromResult runs on the first read only, and later reads return the cached value.
    /// </summary>
    private Common.GrainDirection Grain => _grain ??= Common.GrainDirection.FromResult(_res);

    public ISheet Sheet { get; }

    public Brep Flat { get; }

    public Curve? Outline { get; }

    public IReadOnlyList<Curve> Holes { get; private set; }

    public IReadOnlyList<Curve> BendCurves { get; private set; }

    public IReadOnlyList<Curve> ReliefCurves { get; private set; }

    public double Width { get; private set; }

    public double Height { get; private set; }

    public double Area { get; private set; }

    public bool IsBackSide { get; private set; }

    /// <summary>
    /// Rebuilt from Issues on every read, one message per issue in the same order.
    /// </summary>
    public IReadOnlyList<string> Warnings => [.. Issues.Select(i => i.Message)];

    public IReadOnlyList<SheetIssue> Issues { get; private set; }

    public IReadOnlyList<Point3d> Overlaps => _res.FlatResult.Points;

    public bool IsComplete { get; private set; }

    public IReadOnlyList<double> BendAllowances { get; private set; }

    public Vector3d GrainDirection => Grain.Direction;

    /// <summary>
    /// Throws UnrollException when the result has no flat brep or its edges give no outline;
    /// optional notices go first in Issues.
    /// </summary>
    internal static IFlatPattern Create(UnrollerResult res, ISheet sheet, IEnumerable<SheetIssue>? notices = null)
    {
        if (res == null)
        {
            throw new ArgumentNullException("result");
        }

        Brep flat = res.FlatResult?.Brep ?? throw new UnrollException(StringTable.GetCachedString699(), StringTable.GetCachedString700());

        (Curve? outerLoop, IReadOnlyList<Curve> innerLoops) loops = ExtractLoops(flat);
        Curve outline = loops.outerLoop ?? throw new UnrollException(StringTable.GetCachedString701(), StringTable.GetCachedString702());
        (IReadOnlyList<Curve> BendCurves, IReadOnlyList<Curve> ReliefCurves) bends = ExtractBendCurves(res);
        (double Width, double Height) size = MeasureSize(flat);
        // A failed area computation gives 0, which makes CheckFlatArea skip its comparison.
        double area = AreaMassProperties.Compute(flat)?.Area ?? 0.0;
        FlatPattern flatPattern = new FlatPattern(res, sheet, flat, outline)
        {
            Holes = loops.innerLoops,
            BendCurves = bends.BendCurves,
            ReliefCurves = bends.ReliefCurves,
            Width = size.Width,
            Height = size.Height,
            Area = area,
            IsBackSide = res.IsMirrored
        };
        // Issue order is caller notices, then result notes, then the area check, each group
        // keeping its own order.
        flatPattern.Issues = [.. (notices ?? Enumerable.Empty<SheetIssue>()).Concat(CollectNotes(res)).Concat(CheckFlatArea(sheet, flat, area, res.IsMirrored))];
        flatPattern.IsComplete = CheckComplete(sheet, res);
        flatPattern.BendAllowances = ComputeBendAllowances(sheet, res);
        return flatPattern;
    }

    private static IEnumerable<SheetIssue> CheckFlatArea(ISheet sheet, Brep flat, double area, bool isBackSide)
    {
        // Only a Nesting.Sheet exposes face nodes, and an area of zero or less cannot be compared.
        if (!(sheet is Nesting.Sheet part) || area <= 0.0)
        {
            yield break;
        }

        // The back side of a mirrored unroll is compared against flange faces in group 1, and the
        // front against group 0.
        int side = isBackSide ? 1 : 0;
        double flangeArea = part.GetFaceNodes().Values
            .OfType<FlangeFace>()
            .Where(f => f.GetGroupId() == side)
            .Sum(f => f.GetAreaMass()?.Area ?? 0.0);
        // A relative tolerance of 0.01 percent: with flange area 100 the limit is 99.99, so a flat
        // area of 99.95 raises an issue and 99.995 does not.
        if (area < flangeArea * 0.9999)
        {
            yield return new SheetIssue(StringTable.GetString916(), string.Format(StringTable.GetString917(), area, flangeArea) + StringTable.GetString918(), null);
        }
    }

    private static (Curve? outerLoop, IReadOnlyList<Curve> innerLoops) ExtractLoops(Brep flat)
    {
        // Naked outer and inner edges are joined into loops; a null join result becomes an empty
        // array.
        Curve[] joined = Curve.JoinCurves(flat.DuplicateNakedEdgeCurves(nakedOuter: true, nakedInner: true)) ?? [];
        List<Curve> closed = [.. joined.Where(c => c != null && c.IsClosed)];
        // When nothing closes, the first open joined curve serves as outline with no holes, and it
        // is null when there were no edges at all.
        if (closed.Count == 0)
        {
            return (joined.FirstOrDefault(), Array.Empty<Curve>());
        }

        // The longest closed loop is the outer boundary, and every other closed loop is a hole;
        // loops of length 400, 60 and 30 give one outline and two holes.
        Curve outer = closed.OrderByDescending(c => c.GetLength())
            .First();
        return (outer, closed.Where(c => !ReferenceEquals(c, outer)).ToList());
    }

    private static (IReadOnlyList<Curve> BendCurves, IReadOnlyList<Curve> ReliefCurves) ExtractBendCurves(UnrollerResult res)
    {
        List<Curve?> bendCurves = [];
        List<Curve?> reliefCurves = [];
        // Groups the unrolled bendable faces by bend group, keeping faces in index order within
        // each group.
        Dictionary<Guid, List<UnrolledFace>> facesByBend = res.Faces.Values
            .Where(f => f?.Face is BendableFace)
            .OrderBy(f => f.Face.GetIndex())
            .GroupBy(f => ((BendableFace)f.Face).GetBendGroupId())
            .ToDictionary(g => g.Key, g => g.ToList());
        Nesting.Sheet? spec = res.Spec;
        // Bend order comes from the spec's bendable faces by index, one entry per group; without a
        // spec, dictionary key order is used instead.
        List<Guid>? bendOrder = spec?.GetFaceNodes().Values.OfType<BendableFace>().OrderBy(b => b.GetIndex()).Select(b => b.GetBendGroupId())
            .Distinct()
            .ToList();
        foreach (Guid key in bendOrder ?? facesByBend.Keys.ToList())
        {
            if (!facesByBend.TryGetValue(key, out List<UnrolledFace> faces))
            {
                // A bend with no unrolled faces still gets null placeholders, which keeps
                // positions aligned with the bend order.
                bendCurves.Add(null);
                reliefCurves.Add(null);
                continue;
            }

            // A default Line is invalid, so when no face has a valid edge line the bend curve
            // becomes null.
            Line edgeLine = faces.Select(f => f.EdgeLine).Where(l => l.IsValid)
                .FirstOrDefault();
            bendCurves.Add(edgeLine.IsValid
                ? edgeLine.ToNurbsCurve()
                : null);
            reliefCurves.Add(BuildOutline(faces));
        }

        return (BendCurves: bendCurves, ReliefCurves: reliefCurves);
    }

    private static Curve? BuildOutline(IReadOnlyList<UnrolledFace> profiles)
    {
        List<Brep> breps = [.. profiles.Select(p => p.Brep).Where(b => b != null)];
        if (breps.Count == 0)
        {
            return null;
        }

        // Joining is tried only for several breps, at twice the absolute tolerance.
        Brep[]? joined = ((breps.Count > 1) ? Brep.JoinBreps(breps, UnitSettings.AbsoluteTolerance() * 2.0) : null);
        // The joined brep is used only if the join produced exactly one piece; otherwise the outer
        // edges of the first brep alone are used.
        Curve[] edges = Curve.JoinCurves((joined != null && joined.Length == 1 ? joined[0] : breps[0]).DuplicateNakedEdgeCurves(nakedOuter: true, nakedInner: false));
        if (edges == null)
        {
            return null;
        }

        // Gives the longest closed edge loop, or null when none closes.
        return (from curve in edges
            where curve.IsClosed
            orderby curve.GetLength() descending
            select curve).FirstOrDefault();
    }

    private static (double Width, double Height) MeasureSize(Brep flat)
    {
        // Width and height are the world X and Y extents; an invalid box gives zero for both.
        BoundingBox boundingBox = flat.GetBoundingBox(accurate: true);
        if (!boundingBox.IsValid)
        {
            return (Width: 0.0, Height: 0.0);
        }

        return (Width: boundingBox.Max.X - boundingBox.Min.X, Height: boundingBox.Max.Y - boundingBox.Min.Y);
    }

    private static IReadOnlyList<SheetIssue> CollectNotes(UnrollerResult res)
    {
        List<SheetIssue> issues = [];
        // The result's points, the same ones exposed as Overlaps, produce one issue.
        if (res.FlatResult?.HasPoints ?? false)
        {
            issues.Add(new SheetIssue(StringTable.GetCachedString703(), StringTable.GetCachedString704(), null));
        }

        // Each note and each analytic fallback adds one issue, and null collections count as
        // empty.
        foreach (ErrorRecord record in res.Notes ?? [])
        {
            issues.Add(new SheetIssue(StringTable.GetCachedString705(), string.Format(StringTable.GetCachedString706(), record.ErrorCode, record.Source), null));
        }

        foreach (AnalyticFallback fallback in res.AnalyticFallbacks ?? [])
        {
            issues.Add(new SheetIssue(StringTable.GetCachedString707(), string.Format(StringTable.GetCachedString708(), fallback.Index, fallback.Name) + fallback.Detail, null));
        }

        return issues;
    }

    private static bool CheckComplete(ISheet sheet, UnrollerResult res)
    {
        if (!(sheet is Nesting.Sheet part) || res.FlatResult?.Brep == null)
        {
            return false;
        }

        // A part already flat counts as complete once a flat brep exists.
        if (part.IsFlatPart)
        {
            return true;
        }

        // Every flange and bendable node on the unrolled side must appear among the result's face
        // indices; a side with no such nodes counts as complete.
        int actualParity = res.IsMirrored ? 1 : 0;
        HashSet<int> placedFootprintIds = new HashSet<int>(res.Faces.Keys.Select(n => n.GetIndex()));
        return part.GetFaceNodes().Values
            .Where(n => n.GetGroupId() == actualParity && (n is FlangeFace || n is BendableFace))
            .All(n => placedFootprintIds.Contains(n.GetIndex()));
    }

    private static IReadOnlyList<double> ComputeBendAllowances(ISheet sheet, UnrollerResult res)
    {
        if (!(sheet is Nesting.Sheet part))
        {
            return [];
        }

        // Each face adds |angle| × (radius + K × thickness), summed per bend group: angle π/2,
        // radius 2, K 0.4 and thickness 1.5 give π/2 × 2.6 ≈ 4.08.
        double thickness = part.Thickness;
        Dictionary<Guid, double> allowances = res.Faces.Values
            .Where(f => f?.Face is BendableFace)
            .GroupBy(f => ((BendableFace)f.Face).GetBendGroupId())
            .ToDictionary(g => g.Key, g => g.Sum(f =>
            {
                BendableFace bend = (BendableFace)f.Face;
                return Math.Abs(bend.GetBendAngle()) * (bend.GetLocalBendRadius() + f.KFactor * thickness);
            }));
        // One value per distinct bend group in the sheet's index order, with NaN for groups that
        // have no unrolled faces.
        return part.GetFaceNodes().Values.OfType<BendableFace>().OrderBy(b => b.GetIndex())
            .Select(b => b.GetBendGroupId())
            .Distinct()
            .Select(id => allowances.TryGetValue(id, out double value) ? value : double.NaN)
            .ToList();
    }
}
