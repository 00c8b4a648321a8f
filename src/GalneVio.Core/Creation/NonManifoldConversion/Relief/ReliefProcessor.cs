/*
 * Cuts relief slots into the faces of a Brep and rebuilds the solid. The collector, built over an
 * adjacency graph of the Brep and an edge relief creator, produces outer and inner relief curves
 * keyed by face index. Each face with relief curves is split out, and its boundary loops are
 * combined with those curves: the outer loop by boolean difference, holes by grouping and unioning
 * intersecting curves. The face is then rebuilt as a planar Brep. All faces are rejoined, merged
 * if the join leaves pieces, and then repaired, compacted and edge-merged.
 */
using Rhino.Geometry;
using System.Diagnostics;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge;
using GalneVio.Core.Graph;
using GalneVio.Core.Utils;

namespace GalneVio.Core.Creation.NonManifoldConversion.Relief;

  public class ReliefProcessor {

    private readonly AttributedAdjacencyGraph _aag;
    private readonly double _angleTol;
    private readonly Brep _brep;
    private readonly ReliefCollector _collector;
    private readonly double _tolerance;

    public ReliefProcessor(Brep brep, double sheetThickness, double bendRadius, NonManifoldPreprocessorOptions options) {

      _brep = brep ?? throw new ArgumentNullException(nameof(brep));

      _aag = new(_brep);
      _collector = new(_aag, _brep,
        new(sheetThickness, bendRadius, options.EdgeReliefOptions),
        options.HemDetectionWidth ?? new());

      _tolerance = Tolerances.AbsoluteTolerance;
      _angleTol = Tolerances.AngleToleranceRadians;
    }

    public Brep Process() {
      var cuttingSurfs = _collector.CreateReliefSlotSurfaces();
      return ApplyRelief(cuttingSurfs);
    }

    private Brep ApplyRelief(
      (Dictionary<int, List<Curve>> OuterCurves, Dictionary<int, List<Curve>> InnerCurves) cuttingSurfs) {

      // A face counts as modified when either dictionary has an entry for it, even an empty list.
      var modifiedSurfaces = new HashSet<int>(
        _aag.Faces.Keys.Where(i => cuttingSurfs.OuterCurves.ContainsKey(i) ||
                                   cuttingSurfs.InnerCurves.ContainsKey(i)));

      var newFaces = new List<Brep>(_aag.Faces.Count);

      // Process modified faces
      foreach (var index in _aag.Faces.Keys.Where(index => modifiedSurfaces.Contains(index))) {
        newFaces.Add(ProcessModifiedFace(index, cuttingSurfs));
      }

      // Process unchanged faces
      foreach (var index in _aag.Faces.Keys.Where(index => !modifiedSurfaces.Contains(index))) {
        newFaces.Add(DuplicateFaceBrep(index));
      }

      var joinedBreps = Brep.JoinBreps(newFaces, _tolerance);
      // An empty or null join gives null, which FinalizeBrep passes through; several joined pieces
      // are merged into one Brep instead of being dropped.
      var resultBrep = joinedBreps is not { Length: > 0 }
        ? null
        : joinedBreps.Length == 1 ? joinedBreps[0] : Brep.MergeBreps(joinedBreps, _tolerance);

      return FinalizeBrep(resultBrep);
    }

    private Brep FinalizeBrep(Brep brep) {
      if (brep == null) {
        return null;
      }

      // Repair runs only on an invalid Brep; compacting and edge merging always run.
      if (!brep.IsValid) {
        brep.Repair(_tolerance);
      }

      brep.Compact();
      brep.Edges.MergeAllEdges(Tolerances.AbsoluteTolerance);

      return brep;
    }

    private Brep ProcessModifiedFace(int faceIndex,
      (Dictionary<int, List<Curve>> OuterCurves, Dictionary<int, List<Curve>> InnerCurves)
      cuttingSurfs) {
      var faceBrep = DuplicateFaceBrep(faceIndex);
      var (outerCurves, innerCurves) = ExtractFaceBoundaries(faceBrep, faceIndex, cuttingSurfs);

      // A face whose boundary extraction yields nothing is kept as the plain duplicate rather than
      // passed to planar rebuilding.
      if (!outerCurves.Any() && !innerCurves.Any()) {
        return faceBrep;
      }

      return CreateReliefBrep(faceBrep, outerCurves, innerCurves);
    }

    private Brep DuplicateFaceBrep(int faceIndex) {
      // DuplicateFace(false) produces a one-face Brep, so Faces[0] refers back to that new Brep.
      return _brep.Faces[faceIndex].DuplicateFace(false).Faces[0].Brep;
    }

    private (List<Curve> outerCurves, List<Curve> innerCurves) ExtractFaceBoundaries(Brep faceBrep, int faceIndex,
      (Dictionary<int, List<Curve>> OuterCurves, Dictionary<int, List<Curve>> InnerCurves) cuttingSurfs) {
      var joinedOuter = GetJoinedCurves(faceBrep, true, false);
      var joinedInner = GetJoinedCurves(faceBrep, false, true);

      cuttingSurfs.OuterCurves.TryGetValue(faceIndex, out var outerRelief);
      cuttingSurfs.InnerCurves.TryGetValue(faceIndex, out var innerRelief);

      var outerCurves = BuildOuterCurves(joinedOuter, outerRelief);
      var innerCurves = BuildInnerCurves(joinedInner, innerRelief);

      return (outerCurves, innerCurves);
    }

    private Curve[] GetJoinedCurves(Brep faceBrep, bool nakedU, bool nakedV) {
      // The two flags of DuplicateNakedEdgeCurves select outer and inner naked edges, so callers
      // pass (true, false) for the outer loop and (false, true) for holes.
      var rawCurves = faceBrep.DuplicateNakedEdgeCurves(nakedU, nakedV);
      var curves = rawCurves.Length != 0 ? Curve.JoinCurves(rawCurves) : Array.Empty<Curve>();

      foreach (var curve in curves) {
        curve.Simplify(CurveSimplifyOptions.Merge, _tolerance, _angleTol);
      }

      return curves;
    }

    private List<Curve> BuildOuterCurves(Curve[] joinedOuter, List<Curve> relief) {
      var result = new List<Curve>();
      if (joinedOuter.Length == 0) {
        return result;
      }

      // Only the first joined outer curve is used, which assumes a face has a single outer loop.
      var outer = joinedOuter[0];

      if (relief is { Count: > 0 }) {
        // Filter out invalid relief curves before boolean
        var validRelief = FilterValidCurves(relief);

        if (validRelief.Count > 0) {
          // Relief slots are subtracted from the outer boundary; if the difference returns
          // nothing, the uncut outer curve is kept so the face still rebuilds.
          var booleanResult = Curve.CreateBooleanDifference(outer, validRelief, _tolerance);

          result.AddRange(booleanResult?.Length > 0
            ? FilterValidCurves(booleanResult)
            : [outer]);
        } else {
          // No valid relief curves, use outer as-is
          result.Add(outer);
        }
      } else {
        result.Add(outer);
      }

      return result;
    }

    private List<Curve> FilterValidCurves(IEnumerable<Curve> curves) {
      // Curves no longer than twice the tolerance are dropped as slivers, e.g. with tolerance
      // 0.001 anything of length 0.002 or less.
      var minLength = _tolerance * 2.0;
      return curves
        .Where(c => c is { IsValid: true } && c.GetLength() > minLength)
        .ToList();
    }

    /// <summary>
    /// Holes and inner relief curves are pooled so that overlapping ones become one opening. For
    /// example, hole A crossed by slots B and C gives the component {A, B, C}, which is unioned,
    /// while a separate slot D stays alone.
    /// </summary>
    private List<Curve> BuildInnerCurves(Curve[] joinedInner, List<Curve> relief) {
      var innerSegments = new List<Curve>();

      // Use joined inner boundaries if present
      if (joinedInner.Length > 0) {
        innerSegments.AddRange(joinedInner);
      }

      // Add relief curves if present
      if (relief is { Count: > 0 }) {
        innerSegments.AddRange(relief);
      }

      int n = innerSegments.Count;
      // Zero or one curve needs no grouping and is returned without the validity filter.
      if (n <= 1) {
        return innerSegments;
      }

      double tol = _tolerance;
      double angleTol = _angleTol;

      // 1) Build intersection graph
      var adj = new List<int>[n];
      for (int k = 0; k < n; ++k) {
        adj[k] = new List<int>();
      }

      // Pairs are tested once each (j > i) and the edges are recorded both ways. The inflated
      // bounding boxes reject distant pairs before the costlier curve-curve intersection.
      for (int i = 0; i < n; ++i) {
        var bbI = innerSegments[i].GetBoundingBox(accurate: true);
        // Inflate slightly for tolerance-based checks
        bbI.Inflate(tol);

        for (int j = i + 1; j < n; ++j) {
          var bbJ = innerSegments[j].GetBoundingBox(accurate: true);
          bbJ.Inflate(tol);

          // Quick bounding-box overlap test in X/Y/Z
          if (bbI.Min.X > bbJ.Max.X || bbI.Max.X < bbJ.Min.X) continue;
          if (bbI.Min.Y > bbJ.Max.Y || bbI.Max.Y < bbJ.Min.Y) continue;
          if (bbI.Min.Z > bbJ.Max.Z || bbI.Max.Z < bbJ.Min.Z) continue;

          var isct = Intersection.CurveCurve(innerSegments[i], innerSegments[j], tol, angleTol);
          if (isct != null && isct.Count > 0) {
            adj[i].Add(j);
            adj[j].Add(i);
          }
        }
      }

      // 2) Traverse connected components and union each component's curves
      var result = new List<Curve>();
      var visited = new bool[n];

      // Depth-first search marks nodes when pushed, so each curve lands in exactly one component.
      for (int start = 0; start < n; ++start) {
        if (visited[start]) continue;

        // simple DFS to collect component
        var stack = new Stack<int>();
        var compIndices = new List<Curve>();
        stack.Push(start);
        visited[start] = true;

        while (stack.Count > 0) {
          int u = stack.Pop();
          compIndices.Add(innerSegments[u]);
          foreach (var v in adj[u]) {
            if (visited[v]) continue;
            visited[v] = true;
            stack.Push(v);
          }
        }

        // If component contains multiple curves, attempt a boolean union
        if (compIndices.Count > 1) {
          // If the union fails, the raw curves are kept, so overlapping curves may reach planar
          // rebuilding unmerged.
          var unionResult = Curve.CreateBooleanUnion(compIndices, tol);
          if (unionResult != null && unionResult.Length > 0) {
            result.AddRange(FilterValidCurves(unionResult));
          } else {
            // If union fails, add the raw curves (best-effort)
            result.AddRange(FilterValidCurves(compIndices));
          }
        } else {
          var single = compIndices[0];
          // A lone curve is only checked for validity, not for the minimum length applied to
          // unioned curves.
          if (single is { IsValid: true }) result.Add(single);
        }
      }

      return result;
    }

    private Brep CreateReliefBrep(Brep baseFace, List<Curve> outer, List<Curve> inner) {
      var allCurves = new List<Curve>(outer);
      allCurves.AddRange(inner);

      try {
        foreach (var curve in allCurves) {
          curve.Simplify(CurveSimplifyOptions.Merge, _tolerance, _angleTol);
        }

        // CreatePlanarBreps treats enclosed curves as holes, so the outer boundary and inner
        // curves together give one trimmed face when the curves are consistent.
        var breps = Brep.CreatePlanarBreps(allCurves, _tolerance);

        // Analyze and return the largest brep
        if (breps is { Length: > 0 }) {
          // When several planar pieces result, the one with the largest area is kept and smaller
          // pieces are discarded; a failed area computation counts as 0.
          return breps.Length == 1
            ? breps[0]
            : breps.OrderByDescending(b => AreaMassProperties.Compute(b)?.Area ?? 0.0).First();
        }
      } catch (Exception ex) {
        throw new InvalidOperationException(
          $"Failed to process face curves into a valid brep. Outer curves: {outer.Count}, Inner curves: {inner.Count}. " +
          "This may indicate invalid relief geometry or curve topology issues.", ex);
      }

      // When planar rebuilding yields no Brep, the face is returned uncut instead of failing.
      return baseFace;
    }

}
