/*
 * Turns nest items into cached RotatedShape candidates. Each item gets a sequential id the first
 * time it is seen. EnsurePartPolygon converts, simplifies and reorients an outline once per id,
 * and derives its inflated path and net area. GetPlacement then mirrors and rotates those cached
 * paths once for each id, angle and mirror key, so a part's base polygon is always built before
 * any of its placements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Clipper2Lib;
using Rhino;
using Rhino.Geometry;

namespace Nesting;

internal sealed class ShapeBuilder
{
    private readonly IClipperOperations _clipper;
    private readonly NestSettings _settings;
    private readonly Dictionary<int, (Path64 Outer, Path64 ManufacturingOuter, double PolygonArea, double OrientationOffset)> _polygonByPartId =
        new Dictionary<int, (Path64 Outer, Path64 ManufacturingOuter, double PolygonArea, double OrientationOffset)>();

    private readonly Dictionary<NestItem, int> _partIds = new Dictionary<NestItem, int>();
    private readonly Dictionary<(int PartId, double RotationDegrees, bool Flipped), RotatedShape> _candidateByPartRotationFlip =
        new Dictionary<(int PartId, double RotationDegrees, bool Flipped), RotatedShape>();

    public ShapeBuilder(IClipperOperations clipper, NestSettings settings)
    {
        _clipper = clipper;
        _settings = settings;
    }

    public int GetItemId(NestItem part)
    {
        if (!_partIds.TryGetValue(part, out int partId))
        {
            // Ids follow first-seen order, starting at 0, and use NestItem's own equality as the
            // dictionary key.
            partId = _partIds.Count;
            _partIds[part] = partId;
        }

        return partId;
    }

    public double GetOrientation(NestItem part)
    {
        return EnsurePartPolygon(part, GetItemId(part)).OrientationOffset;
    }

    public RotatedShape GetPlacement(NestItem part, double rotationDegrees, bool flipped)
    {
        int partId = GetItemId(part);
        // Rotation is compared exactly, so 0 and 360 degrees are cached as separate shapes.
        var key = (partId, rotationDegrees, flipped);
        if (_candidateByPartRotationFlip.TryGetValue(key, out RotatedShape cached))
        {
            return cached;
        }

        (Path64 outer, Path64 manufacturingOuter, double polygonArea, double orientationOffset) = EnsurePartPolygon(part, partId);
        Path64 candidateOuter = outer;
        Path64 candidateInclusionOuter = manufacturingOuter;

        // Mirroring happens before rotation, and both paths get the same transform.
        if (flipped)
        {
            candidateOuter = PathConverter.MirrorHorizontally(candidateOuter);
            candidateInclusionOuter = PathConverter.MirrorHorizontally(candidateInclusionOuter);
        }

        double radians = RhinoMath.ToRadians(rotationDegrees);
        candidateOuter = PathConverter.EnsurePositiveOrientation(PathConverter.RotatePath(candidateOuter, radians));
        candidateInclusionOuter = PathConverter.EnsurePositiveOrientation(PathConverter.RotatePath(candidateInclusionOuter, radians));

        // The outer path becomes Outline, and the inflated path becomes InnerOutline, which
        // PathCache feeds to the no-fit calculation.
        var candidate = new RotatedShape(partId, rotationDegrees, flipped, candidateOuter, candidateInclusionOuter, polygonArea, orientationOffset);
        _candidateByPartRotationFlip[key] = candidate;
        return candidate;
    }

    private (Path64 Outer, Path64 ManufacturingOuter, double PolygonArea, double OrientationOffset) EnsurePartPolygon(NestItem part, int partId)
    {
        if (_polygonByPartId.TryGetValue(partId, out var cached))
        {
            return cached;
        }

        if (part.Outline == null || part.Outline.Count < 3)
        {
            throw new ArgumentException(StringTable.NestingPartOutlineInvalid() + part.Name + StringTable.NestingPartOutlineRequiresVertices());
        }

        Path64 rawPath = PathConverter.EnsurePositiveOrientation(PathConverter.ToPath(part.Outline));
        long simplificationTolerance = PathConverter.ToScaledLong(_settings.PolygonTolerance);
        // Simplification runs only for a positive scaled tolerance. Its result is kept only if the
        // first path still has at least three points; otherwise the unsimplified path is used.
        if (simplificationTolerance > 0)
        {
            Paths64 simplifiedPaths = Clipper.SimplifyPaths(new Paths64 { rawPath }, simplificationTolerance, true);

            if (simplifiedPaths.Count > 0 && simplifiedPaths[0].Count >= 3)
            {
                rawPath = PathConverter.EnsurePositiveOrientation(simplifiedPaths[0]);
            }
        }

        double normalizeRadians = PathConverter.FindMinimumBoxRotation(rawPath);
        Path64 orientedOuter = rawPath;

        // This angle is applied to the outline and stored in degrees; NestingEngine adds it to the
        // grain angle.
        if (normalizeRadians != 0.0)
        {
            orientedOuter = PathConverter.EnsurePositiveOrientation(PathConverter.RotatePath(orientedOuter, normalizeRadians));
        }

        double orientationOffset = RhinoMath.ToDegrees(normalizeRadians);
        double spacing = _settings.GetItemSpacing(part);

        // Half the item spacing is passed to InflatePath. When several paths come back, the one
        // with the largest absolute area is kept, and an empty result raises an error.
        Paths64 offsetPart = _clipper.InflatePath(orientedOuter, PathConverter.ToScaledLong(spacing / 2.0));
        if (offsetPart.Count == 0)
        {
            throw new InvalidOperationException(string.Format(StringTable.NestingClearanceOffsetFailure(), part.Name, spacing));
        }

        var placementPath = offsetPart
            .OrderByDescending(path => Math.Abs(Clipper2Lib.Clipper.Area(path)))
            .First();

        // Net area is the oriented outer area minus each hole that has at least three points.
        // Holes are measured unrotated, which leaves their area unchanged, and the result is
        // clamped at zero.
        double netArea = Math.Abs(Clipper2Lib.Clipper.Area(orientedOuter));
        foreach (Polyline hole in part.Holes)
        {
            if (hole != null && hole.Count >= 3)
            {
                netArea -= Math.Abs(Clipper2Lib.Clipper.Area(PathConverter.ToPath(hole)));
            }
        }

        double polygonArea = Math.Max(0, netArea) / 100000000.0;
        var cachedPoly = (orientedOuter, placementPath, polygonArea, orientationOffset);
        _polygonByPartId[partId] = cachedPoly;
        return cachedPoly;
    }
}
