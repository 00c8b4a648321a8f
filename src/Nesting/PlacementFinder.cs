/*
 * Searches positions for part shapes on opened sheets in integer-scaled coordinates, and records
 * the chosen ones. PlacementAttempt holds one opened sheet: its usable rectangle inside the
 * spacing, the shapes already placed with their offsets, and the shapes known not to fit.
 * FindBestCandidate checks every shape variant, builds the region of offsets that keeps the
 * variant inside the rectangle, and subtracts the regions blocked by placed shapes. It keeps the
 * lowest, then leftmost, result. A candidate only takes effect once passed to CommitPlacement,
 * which adds it as an obstacle for later searches.
 */
using Clipper2Lib;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nesting
{
    internal class PlacementFinder
    {
        public class PlacementAttempt
        {
            private readonly NestPart _stock;
            private readonly NestedSheet _sheet;
            private readonly long _minX;
            private readonly long _minY;
            private readonly long _maxX;
            private readonly long _maxY;
            /// <summary>
            /// Each placed shape with the offset it was moved by; later searches translate their
            /// obstacle paths by these offsets.
            /// </summary>
            private readonly List<(RotatedShape Nestable, long Left, long Top)> _placedShapes = new List<(RotatedShape, long, long)>();
            /// <summary>
            /// Shapes found to have no room on this sheet; placements only add obstacles, so these
            /// are skipped in every later search here.
            /// </summary>
            private readonly HashSet<RotatedShape> _occupiedShapes = new HashSet<RotatedShape>();

            public PlacementAttempt(NestPart sheet, string runId, double spacing)
            {
                _stock = sheet;
                _sheet = new NestedSheet(sheet, runId);
                // The usable rectangle is the sheet inset by spacing on every side, in scaled
                // units; a sheet 100 wide with spacing 5 gives X from 50000 to 950000.
                _minX = PathConverter.ToScaledLong(spacing);
                _minY = PathConverter.ToScaledLong(spacing);
                _maxX = PathConverter.ToScaledLong(sheet.Width() - spacing);
                _maxY = PathConverter.ToScaledLong(sheet.Height() - spacing);
            }

            public NestPart Stock() => _stock;

            public NestedSheet Sheet() => _sheet;

            public long MinX() => _minX;

            public long MinY() => _minY;

            public long MaxX() => _maxX;

            public long MaxY() => _maxY;

            public List<(RotatedShape Nestable, long Left, long Top)> PlacedShapes => _placedShapes;

            public HashSet<RotatedShape> OccupiedShapes() => _occupiedShapes;

            /// <summary>
            /// False when spacing leaves no room; for example, spacing 60 on a sheet 100 wide puts
            /// MaxX at 400000, below MinX at 600000.
            /// </summary>
            public bool HasUsableArea() => MaxX() > MinX() && MaxY() > MinY();
        }

        public readonly struct PlacementCandidate
        {
            private readonly RotatedShape _shape;
            private readonly long _offsetX;
            private readonly long _offsetY;
            private readonly long _minX;
            private readonly long _minY;

            /// <summary>
            /// left and top are the translation applied to the shape's own coordinates; the min
            /// fields hold where the lower corner of its bounding box lands on the sheet.
            /// </summary>
            public PlacementCandidate(RotatedShape nestable, long left, long top)
            {
                _shape = nestable;
                _offsetX = left;
                _offsetY = top;
                Rect64 rect = nestable.Bounds();
                _minX = left + rect.left;
                // top and bottom are compared because either one may hold the smaller Y.
                _minY = top + ((rect.top < rect.bottom) ? rect.top : rect.bottom);
            }

            public RotatedShape Shape() => _shape;

            public long OffsetX() => _offsetX;

            public long OffsetY() => _offsetY;

            public long MinX() => _minX;

            public long MinY() => _minY;

            /// <summary>
            /// Bottom-left rule: the lower MinY wins and MinX breaks ties; an exact tie returns
            /// false, so the candidate found first is kept.
            /// </summary>
            public bool IsBetterThan(PlacementCandidate other)
            {
                if (MinY() == other.MinY())
                {
                    return MinX() < other.MinX();
                }

                return MinY() < other.MinY();
            }
        }

        private readonly IClipperOperations _nfpCalculator;

        private readonly PathCache _pathCache;

        public PlacementFinder(IClipperOperations minkowskiCalculator, PathCache nestingPathBuilder)
        {
            _nfpCalculator = minkowskiCalculator;
            _pathCache = nestingPathBuilder;
        }

        /// <summary>
        /// Returns the best candidate over all variants, or null. As a side effect, it records
        /// variants that cannot fit in OccupiedShapes, even when a candidate is returned.
        /// </summary>
        public PlacementCandidate? FindBestCandidate(PlacementAttempt placedSheet, IReadOnlyList<RotatedShape> sortedNestables)
        {
            if (!placedSheet.HasUsableArea())
            {
                return null;
            }

            PlacementCandidate? result = null;
            foreach (RotatedShape nestable in sortedNestables)
            {
                if (placedSheet.OccupiedShapes().Contains(nestable))
                {
                    continue;
                }

                Rect64 rect = nestable.Bounds();
                long boundsMinY = ((rect.top >= rect.bottom) ? rect.bottom : rect.top);
                long boundsMaxY = ((rect.top >= rect.bottom) ? rect.top : rect.bottom);
                // Offset ranges that keep the bounds inside the usable rectangle; with MinX at
                // 50000 and a left bound of −20000, the smallest X offset is 70000.
                long minOffsetX = placedSheet.MinX() - rect.left;
                long maxOffsetX = placedSheet.MaxX() - rect.right;
                long minOffsetY = placedSheet.MinY() - boundsMinY;
                long maxOffsetY = placedSheet.MaxY() - boundsMaxY;
                // The variant is larger than the rectangle, which never changes, so it is marked
                // and skipped.
                if (maxOffsetX < minOffsetX || maxOffsetY < minOffsetY)
                {
                    placedSheet.OccupiedShapes().Add(nestable);
                    continue;
                }

                // On an empty sheet nothing blocks, so the corner offset is the only candidate
                // needed.
                if (placedSheet.PlacedShapes.Count == 0)
                {
                    PlacementCandidate value = new PlacementCandidate(nestable, minOffsetX, minOffsetY);
                    if (!result.HasValue || value.IsBetterThan(result.Value))
                    {
                        result = value;
                    }

                    continue;
                }

                // The allowed offsets form a rectangle in offset space; the obstacles below are
                // subtracted from it.
                Path64 clip = new Path64
                {
                    new Point64(minOffsetX, minOffsetY),
                    new Point64(maxOffsetX, minOffsetY),
                    new Point64(maxOffsetX, maxOffsetY),
                    new Point64(minOffsetX, maxOffsetY)
                };
                Paths64 obstacles = new Paths64();
                foreach (var item in placedSheet.PlacedShapes)
                {
                    RotatedShape placedShape = item.Nestable;
                    long left = item.Left;
                    long top = item.Top;
                    // The cache's combined paths for the placed variant and the new one act as
                    // forbidden offsets once moved by the placed shape's offset.
                    foreach (Path64 path in _pathCache.GetCombinedPaths(placedShape, nestable))
                    {
                        obstacles.Add(PathConverter.TranslatePath(path, left, top));
                    }
                }

                // The NonZero difference leaves the offsets that stay inside the sheet and avoid
                // every obstacle region.
                Paths64 freeRegions = _nfpCalculator.SubtractPaths(new Paths64 { clip }, obstacles);
                bool found = false;
                foreach (Path64 region in freeRegions)
                {
                    // Only region vertices are tried, since the lowest, then leftmost, point of a
                    // polygon is one of its vertices.
                    foreach (Point64 point in region)
                    {
                        found = true;
                        PlacementCandidate candidate = new PlacementCandidate(nestable, point.X, point.Y);
                        if (!result.HasValue || candidate.IsBetterThan(result.Value))
                        {
                            result = candidate;
                        }
                    }
                }

                // No free region means the sheet is too full for this variant, and since
                // placements only add obstacles, it cannot become free later.
                if (!found)
                {
                    placedSheet.OccupiedShapes().Add(nestable);
                }
            }

            return result;
        }

        /// <summary>
        /// Records the candidate on the attempt so it blocks later searches, adds a NestPlacement
        /// with the offset converted back to drawing units, and grows the sheet's used area by the
        /// shape's net area. The variant is not marked occupied, so it can be placed again.
        /// </summary>
        public void CommitPlacement(PlacementAttempt placedSheet, PlacementCandidate placement, NestItem part, int copyIndex)
        {
            placedSheet.PlacedShapes.Add((placement.Shape(), placement.OffsetX(), placement.OffsetY()));
            placedSheet.Sheet().GetPlacements().Add(new NestPlacement(part, copyIndex, placement.Shape().Rotation(), placement.Shape().IsMirrored(), new Point2d(PathConverter.ScaleToDouble(placement.OffsetX()), PathConverter.ScaleToDouble(placement.OffsetY())), placement.Shape().Orientation()));
            NestedSheet nestedSheet = placedSheet.Sheet();
            nestedSheet.SetUsedArea(nestedSheet.UsedArea + placement.Shape().NetArea());
        }
    }
}
