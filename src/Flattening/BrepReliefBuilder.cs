using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Nesting;
using Rhino.Geometry;
using GalneVio.Contracts.Creation;

namespace Flattening
{
    /// <summary>
    /// Internal class responsible for creating relief cuts on the faces of a Brep.
    /// </summary>
    internal class BrepReliefBuilder
    {
        private readonly FaceGraph _subDAnalyzer;
        private readonly double _toleranceVal;
        private readonly Brep _workingBrep;
        private readonly BendCurveBuilder _edgeSplitter;
        private readonly double _angularTol;

        /// <summary>
        /// Initializes a new instance of the <see cref="BrepReliefBuilder"/> class.
        /// </summary>
        /// <param name="brep">The Brep to be modified.</param>
        /// <param name="tabWidth">The material thickness used for the relief geometry.</param>
        /// <param name="releifDepth">The clearance used for the relief geometry.</param>
        /// <param name="reliefOptions">Configuration options for edge relief geometry.</param>
        public BrepReliefBuilder(Brep brep, double tabWidth, double releifDepth, NonManifoldOptions reliefOptions)
        {
            _workingBrep = brep ?? throw new ArgumentNullException(nameof(brep));
            // The face graph here is rooted at face 0, not at the flattener's root face.
            _subDAnalyzer = new FaceGraph(_workingBrep, 0);
            _edgeSplitter = new BendCurveBuilder(_subDAnalyzer, _workingBrep, new ReliefGeometry(tabWidth, releifDepth, reliefOptions.EdgeReliefOptions), reliefOptions.HemDetectionWidths?.ToList() ?? new List<double>());
            _toleranceVal = UnitSettings.AbsoluteTolerance();
            _angularTol = UnitSettings.AngleTolerance();
        }

        /// <summary>
        /// Creates separate faces for non-manifold edges.
        /// </summary>
        /// <returns>A new Brep with non-manifold edges split into separate faces.</returns>
        public Brep BuildBrep()
        {
            var cuttingSurfs = _edgeSplitter.BuildBendCurves();
            return SplitNonManifoldEdgeIntoFaces(cuttingSurfs);
        }

        /// <summary>
        /// Splits non-manifold edges into separate faces based on provided cutting surfaces.
        /// </summary>
        /// <param name="cuttingSurfs">Dictionaries of cutting curves for boundary and non-boundary faces.</param>
        /// <returns>A new Brep with non-manifold edges split into separate faces.</returns>
        private Brep SplitNonManifoldEdgeIntoFaces((Dictionary<int, List<Curve>> Boundary, Dictionary<int, List<Curve>> NonBoundary) cuttingSurfs)
        {
            // Only faces with curves in either dictionary are recut. Recut faces are added first
            // and untouched faces after, each group in face-graph key order.
            var processedFaceIndices = new HashSet<int>(_subDAnalyzer.GetFaceNodes().Keys.Where(faceIdx => cuttingSurfs.Boundary.ContainsKey(faceIdx) || cuttingSurfs.NonBoundary.ContainsKey(faceIdx)));
            var modifiedFaces = new List<Brep>(_subDAnalyzer.GetFaceNodes().Count);
            foreach (int faceIndex in _subDAnalyzer.GetFaceNodes().Keys)
            {
                if (processedFaceIndices.Contains(faceIndex))
                {
                    modifiedFaces.Add(ProcessFace(faceIndex, cuttingSurfs));
                }
            }

            foreach (int faceIndex in _subDAnalyzer.GetFaceNodes().Keys)
            {
                if (!processedFaceIndices.Contains(faceIndex))
                {
                    modifiedFaces.Add(GetOriginalFace(faceIndex));
                }
            }

            // Pieces that fail to join are appended into the first brep, so one brep is returned
            // even when it is disconnected. Null is returned when nothing joins.
            var joinedBreps = Brep.JoinBreps(modifiedFaces, _toleranceVal);
            Brep? mergedBrep = null;
            if (joinedBreps != null && joinedBreps.Length > 0)
            {
                mergedBrep = joinedBreps[0];
                for (int i = 1; i < joinedBreps.Length; i++)
                {
                    mergedBrep.Append(joinedBreps[i]);
                }
            }

            return FinalizeBrep(mergedBrep);
        }

        /// <summary>
        /// Finalizes a Brep by ensuring validity and cleaning up.
        /// </summary>
        /// <param name="brep">The Brep to finalize.</param>
        /// <returns>The processed Brep, or null if input is null.</returns>
        private Brep? FinalizeBrep(Brep? brep)
        {
            // A null brep passes through, and the caller treats null as a failed relief.
            if (brep == null)
            {
                return null;
            }

            // Repair runs only on invalid breps. Compact runs before edge merging so that merging
            // works on the trimmed tables.
            if (!brep.IsValid)
            {
                brep.Repair(_toleranceVal);
            }

            brep.Compact();
            brep.Edges.MergeAllEdges(UnitSettings.AbsoluteTolerance());
            return brep;
        }

        /// <summary>
        /// Processes a face, adding tabs by trimming boundaries and intersecting non-boundaries.
        /// </summary>
        /// <param name="faceIndex">The face index.</param>
        /// <param name="cuttingSurfs">Cutting curves for boundary and non-boundary edges.</param>
        /// <returns>The processed Brep face.</returns>
        private Brep ProcessFace(int faceIndex, (Dictionary<int, List<Curve>> Boundary, Dictionary<int, List<Curve>> NonBoundary) cuttingSurfs)
        {
            Brep face = GetOriginalFace(faceIndex);
            var (sliceCrvs, aSliceCrvs) = GetFaceBoundaries(face, faceIndex, cuttingSurfs);
            // With no curves at all, the duplicated face is returned unchanged.
            if (!sliceCrvs.Any() && !aSliceCrvs.Any())
            {
                return face;
            }

            return CreateModifiedFace(face, sliceCrvs, aSliceCrvs);
        }

        /// <summary>
        /// Extracts the original Brep face at the specified index.
        /// </summary>
        /// <param name="faceIndex">The face index.</param>
        /// <returns>The extracted Brep face.</returns>
        private Brep GetOriginalFace(int faceIndex)
        {
            // Copies one face of _workingBrep as a standalone single-face brep.
            return _workingBrep.Faces[faceIndex].DuplicateFace(false).Faces[0].Brep;
        }

        /// <summary>
        /// Gets boundary curves for trimming and non-boundary curves for intersecting a face.
        /// </summary>
        /// <param name="face">The Brep face.</param>
        /// <param name="faceIndex">The face index.</param>
        /// <param name="cuttingSurfs">Cutting curves dictionaries.</param>
        /// <returns>Tuple of (boundary curves, non-boundary curves).</returns>
        private (List<Curve>? boundaryCurves, List<Curve>? nonBoundaryCurves) GetFaceBoundaries(Brep face, int faceIndex, (Dictionary<int, List<Curve>> Boundary, Dictionary<int, List<Curve>> NonBoundary) cuttingSurfs)
        {
            // Outer and inner naked loops are kept apart: the outer loop gets slices subtracted,
            // and the inner loops are unioned with interior cuts.
            var naked0 = DuplicateAndJoinNakedEdges(face, true, false);
            var naked1 = DuplicateAndJoinNakedEdges(face, false, true);

            cuttingSurfs.Boundary.TryGetValue(faceIndex, out var sliceCrvs);
            cuttingSurfs.NonBoundary.TryGetValue(faceIndex, out var aSliceCrvs);

            var boundaryCurves = ProcessBoundaryCurves(naked0, sliceCrvs);
            var nonBoundaryCurves = ProcessNonBoundaryCurves(naked1, aSliceCrvs);

            return (boundaryCurves, nonBoundaryCurves);
        }

        /// <summary>
        /// Duplicates and joins naked edge curves.
        /// </summary>
        /// <param name="face">The Brep face.</param>
        /// <param name="outer">Duplicate curves of outer loops.</param>
        /// <param name="inner">Duplicate curves of inner loops.</param>
        /// <returns>Joined naked edge curves.</returns>
        private Curve?[] DuplicateAndJoinNakedEdges(Brep face, bool outer, bool inner)
        {
            var dups = face.DuplicateNakedEdgeCurves(outer, inner);
            Curve?[] joined = dups.Length != 0 ? Curve.JoinCurves(dups) : Array.Empty<Curve>();
            foreach (var joinCrv in joined)
            {
                joinCrv.Simplify(CurveSimplifyOptions.Merge, _toleranceVal, _angularTol);
            }
            return joined;
        }

        /// <summary>
        /// Processes boundary curves by subtracting slice curves.
        /// </summary>
        /// <param name="naked0">Naked edge curves of the outer loop.</param>
        /// <param name="sliceCrvs">Boundary slice curves.</param>
        /// <returns>Processed boundary curves.</returns>
        private List<Curve>? ProcessBoundaryCurves(Curve?[] naked0, List<Curve>? sliceCrvs)
        {
            // Only the first joined outer curve is used. Without one, the result is an empty list,
            // never null.
            if (naked0.Length == 0)
            {
                return new List<Curve>();
            }

            var boundaryCurves = new List<Curve>();
            var firstBoundary = naked0[0];
            if (sliceCrvs != null && sliceCrvs.Any())
            {
                var cleanedSliceCrvs = FilterSmallCurves(sliceCrvs);
                if (cleanedSliceCrvs.Count > 0)
                {
                    // Slices shorter than the length threshold are dropped first. If the
                    // difference yields nothing, the unmodified boundary is kept.
                    var splitBoundary = Curve.CreateBooleanDifference(firstBoundary, cleanedSliceCrvs, _toleranceVal);
                    boundaryCurves.AddRange(splitBoundary?.Any() == true ? FilterSmallCurves(splitBoundary) : new[] { firstBoundary });
                }
                else
                {
                    boundaryCurves.Add(firstBoundary);
                }
            }
            else
            {
                boundaryCurves.Add(firstBoundary);
            }

            return boundaryCurves;
        }

        /// <summary>
        /// Filters out curves shorter than twice the tolerance.
        /// </summary>
        /// <param name="crvs">Input curves.</param>
        /// <returns>Filtered curves.</returns>
        private List<Curve> FilterSmallCurves(IEnumerable<Curve> crvs)
        {
            // The length must be strictly greater than twice the tolerance: with a tolerance of
            // 0.01, a 0.02 curve is dropped and a 0.021 curve is kept.
            double minLength = _toleranceVal * 2;
            return crvs.Where(c => c != null && c.IsValid && c.GetLength() > minLength).ToList();
        }

        /// <summary>
        /// Processes non-boundary curves by combining naked edges and slices, then unioning overlapping curves.
        /// </summary>
        /// <param name="naked1">Naked edge curves of the inner loops.</param>
        /// <param name="aSliceCrvs">Non-boundary slice curves.</param>
        /// <returns>Processed non-boundary curves.</returns>
        private List<Curve> ProcessNonBoundaryCurves(Curve?[] naked1, List<Curve>? aSliceCrvs)
        {
            var combinedCurves = new List<Curve>();
            if (naked1.Length != 0)
            {
                combinedCurves.AddRange(naked1!);
            }

            if (aSliceCrvs?.Count > 0)
            {
                combinedCurves.AddRange(aSliceCrvs);
            }

            // With zero or one curve there is nothing to union, so the list is returned as is.
            int count = combinedCurves.Count;
            if (count <= 1)
            {
                return combinedCurves;
            }

            double tolerance = _toleranceVal;
            double angularTolerance = _angularTol;
            var connected = new List<int>[count];
            for (int i = 0; i < count; i++)
            {
                connected[i] = new List<int>();
            }

            for (int i = 0; i < count; i++)
            {
                // Bounding boxes inflated by the tolerance give a cheap rejection before the
                // costly CurveCurve intersection. Boxes that merely touch still go on to the exact
                // test.
                var bboxI = combinedCurves[i].GetBoundingBox(true);
                bboxI.Inflate(tolerance);
                for (int j = i + 1; j < count; j++)
                {
                    var bboxJ = combinedCurves[j].GetBoundingBox(true);
                    bboxJ.Inflate(tolerance);
                    if (bboxI.Min.X > bboxJ.Max.X || bboxI.Max.X < bboxJ.Min.X ||
                        bboxI.Min.Y > bboxJ.Max.Y || bboxI.Max.Y < bboxJ.Min.Y ||
                        bboxI.Min.Z > bboxJ.Max.Z || bboxI.Max.Z < bboxJ.Min.Z)
                    {
                        continue;
                    }

                    var intersections = Rhino.Geometry.Intersect.Intersection.CurveCurve(combinedCurves[i], combinedCurves[j], tolerance, angularTolerance);
                    if (intersections != null && intersections.Count > 0)
                    {
                        connected[i].Add(j);
                        connected[j].Add(i);
                    }
                }
            }

            // Depth-first search over the intersection graph groups curves that touch, directly or
            // through a chain, into one component.
            var finalCurves = new List<Curve>();
            var visited = new bool[count];
            for (int i = 0; i < count; i++)
            {
                if (visited[i])
                {
                    continue;
                }

                var stack = new Stack<int>();
                var component = new List<Curve>();
                stack.Push(i);
                visited[i] = true;
                while (stack.Count > 0)
                {
                    int idx = stack.Pop();
                    component.Add(combinedCurves[idx]);
                    foreach (int next in connected[idx])
                    {
                        if (!visited[next])
                        {
                            visited[next] = true;
                            stack.Push(next);
                        }
                    }
                }

                // Each component of two or more curves is unioned. If the union fails, its members
                // are kept after length filtering. A single curve is kept whenever it is valid,
                // with no length check.
                if (component.Count > 1)
                {
                    var unionResult = Curve.CreateBooleanUnion(component, tolerance);
                    if (unionResult != null && unionResult.Length > 0)
                    {
                        finalCurves.AddRange(FilterSmallCurves(unionResult));
                    }
                    else
                    {
                        finalCurves.AddRange(FilterSmallCurves(component));
                    }
                }
                else if (component[0] != null && component[0].IsValid)
                {
                    finalCurves.Add(component[0]);
                }
            }

            return finalCurves;
        }

        /// <summary>
        /// Creates a modified face by cutting with boundary curves and intersecting with non-boundary curves.
        /// </summary>
        /// <param name="face">The Brep face.</param>
        /// <param name="sliceCrvs">Boundary curves for trimming.</param>
        /// <param name="aSliceCrvs">Non-boundary curves for intersecting.</param>
        /// <returns>The modified Brep face.</returns>
        private Brep CreateModifiedFace(Brep face, List<Curve>? sliceCrvs, List<Curve>? aSliceCrvs)
        {
            var allCrvs = new List<Curve>(sliceCrvs);
            allCrvs.AddRange(aSliceCrvs);

            try
            {
                foreach (var crv in allCrvs)
                {
                    crv.Simplify(CurveSimplifyOptions.Merge, _toleranceVal, _angularTol);
                }

                // All curves go to the planar builder together. When several breps result, the one
                // with the largest area wins, and a failed area counts as zero.
                var cutted = Brep.CreatePlanarBreps(allCrvs, _toleranceVal);
                if (cutted != null && cutted.Any())
                {
                    if (cutted.Length == 1)
                    {
                        return cutted[0];
                    }
                    else
                    {
                        return cutted.OrderByDescending(b => AreaMassProperties.Compute(b)?.Area ?? 0).First();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to create modified face: The combined curves do not form a valid planar boundary", ex);
            }

            return face;
        }
    }
}
