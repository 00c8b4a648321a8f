/*
 * Picks one bend line per qualifying corner of a sheet brep, and separately collects straight
 * seams between planar faces whose normals agree. FindBendLines visits only corners whose
 * Description equals a cached table string. For each one it tries three things in turn: skip the
 * corner if a chosen line already passes within tolerance, take a supplied proto line that starts
 * or ends there, or fall back to one of the corner's naked edges. The fallback ranks edges by BFS
 * levels from the start face, which are computed once on first need and reused for later corners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Common;
using App.Resources;
using GalneVio.Core.FaceNodes.Enums;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;

namespace Flattening
{
    internal static class BendLineFinder
    {
        public static List<Line> FindBendLines(Brep brep, IReadOnlyList<BrepCorner> corners, int startFaceIndex, IReadOnlyList<Line> protoLines)
        {
            var tolerance       = UnitSettings.AbsoluteTolerance();
            var bendLines = new List<Line>();
            Dictionary<int, int> bfsLevel = null;
            HashSet<int> usedEdgeSet = null;

            foreach(var corner in corners.Where(c => c.Description == StringTable.GetCachedString517()))
            {
                var position        = corner.Position;

                // ── Strategie 1: Proto-Line am Eckpunkt ──
                bool alreadyCovered = bendLines.Any(fl => fl.DistanceTo(position, true) <= tolerance);
                // Distance is measured to the finite segment, so a corner near only the infinite
                // extension of a chosen line is not covered.
                if (alreadyCovered) continue;

                var protoCandidates = protoLines
                    .Where(pl => pl.From.DistanceTo(position) <= tolerance || pl.To.DistanceTo(position) <= tolerance);

                // Line is a struct, so FirstOrDefault would give a default line on no match;
                // casting to Line? makes an empty result null. Only the first match in protoLines
                // order is used.
                var protoResult = protoCandidates.Cast<Line?>().FirstOrDefault();
                if(protoResult.HasValue)
                {
                    bendLines.Add(protoResult.Value);
                    continue;
                }

                // Computed lazily, so corners resolved by proto lines never trigger the traversal.
                if(bfsLevel == null || usedEdgeSet == null)
                {
                    (bfsLevel, usedEdgeSet) = ComputeBfsLevelsAndUsedEdges(brep, startFaceIndex);
                }

                // ── Strategie 2: Kante mit höchstem BFS-Level ──
                var edgeCandidates = corner.Edges
                    .Where(edge => edge.Kind == CornerEdgeKind.Naked)
                    .Where(edge => !usedEdgeSet.Contains(edge.Index))
                    .OrderByDescending(edge =>
                        brep.Edges[edge.Index].AdjacentFaces().Sum(fi =>
                            bfsLevel.TryGetValue(fi, out var bfs) ? bfs : 0))
                    .ThenBy(edge => edge.Index);

                // Example: naked edges 7 and 4 whose faces have BFS levels 3 and 1 score 3 and 1,
                // so edge 7 wins; at equal scores the lower index, 4, wins. Faces the traversal
                // never reached score 0. With no candidate the corner gets no line.
                var edgeResult = edgeCandidates.FirstOrDefault();

                if(edgeResult != null)
                {
                    BrepEdge sheetEdge = brep.Edges[edgeResult.Index];
                    bendLines.Add(new Line(sheetEdge.PointAtStart, sheetEdge.PointAtEnd));
                }

            }
            return bendLines;
        }

        public static List<Line> FindParallelEdgeLines(Brep brep)
        {
            var tolerance = UnitSettings.AbsoluteTolerance();
            var results   = new List<Line>();

            foreach(var edge in brep.Edges)
            {
                var adjFaces = edge.AdjacentFaces();
                // Only edges with exactly two adjacent faces that are straight within the absolute
                // tolerance are checked.
                if(adjFaces.Length != 2 || !edge.IsLinear(tolerance)) continue;

                var faceA = brep.Faces[adjFaces[0]];
                var faceB = brep.Faces[adjFaces[1]];

                if(!faceA.TryGetPlane(out var planeA, tolerance) || !faceB.TryGetPlane(out var planeB, tolerance))
                {
                    continue;
                }

                // Normals are flipped for reversed faces so they follow each face's orientation in
                // the brep; IsParallelTo returning 1 means same direction, so the two planes
                // continue each other without a fold, while -1 or 0 is rejected.
                var normalA = faceA.OrientationIsReversed ? -planeA.Normal : planeA.Normal;
                var normalB = faceB.OrientationIsReversed ? -planeB.Normal : planeB.Normal;
                if(normalA.IsParallelTo(normalB, UnitSettings.AngleTolerance()) == 1)
                {
                    results.Add(new Line(edge.PointAtStart, edge.PointAtEnd));
                }
            }

            return results;
        }

        /// <summary>
        /// Berechnet BFS-Levels und die Menge der während der Expansion markierten Kanten.
        /// </summary>
        private static (Dictionary<int, int> BfsLevel, HashSet<int> UsedEdges) ComputeBfsLevelsAndUsedEdges(
            Brep brep, int startFaceIndex)
        {
            var bfsLevel = new Dictionary<int, int>();
            var usedEdges = new HashSet<int>();

            if (brep.Faces.Count == 0) return (bfsLevel, usedEdges);

            // An out-of-range start index falls back to face 0.
            int startFace = startFaceIndex >= 0 && startFaceIndex < brep.Faces.Count ? startFaceIndex : 0;
            var queue = new Queue<int>();
            bfsLevel[startFace] = 0;
            queue.Enqueue(startFace);

            while(queue.Count > 0)
            {
                int currentFace = queue.Dequeue();
                // Edges are taken in ascending index order so levels and used edges do not depend
                // on enumeration order.
                var adjacentEdges = brep.Faces[currentFace].AdjacentEdges().OrderBy(e => e);
                foreach(var edgeIndex in adjacentEdges)
                {
                    foreach(int adjFace in brep.Edges[edgeIndex].AdjacentFaces())
                    {
                        // Only the first visit sets a level, which is the fewest edge steps from
                        // the start face, and records the edge it came through; faces not
                        // connected to the start face get no level.
                        if(!bfsLevel.ContainsKey(adjFace))
                        {
                            bfsLevel[adjFace] = bfsLevel[currentFace] + 1;
                            usedEdges.Add(edgeIndex);
                            queue.Enqueue(adjFace);
                        }
                    }
                }
            }

            return (bfsLevel, usedEdges);
        }

    }
}
