/*
 * Holds a face graph built from a brep and derives new graphs from it: deep copies, filtered
 * subsets, and a graph without thickness and hole faces. Faces live in a dictionary keyed by face
 * index, and edges and adjacency lists hold node objects. Any replacement of a node, as
 * ConvertFace and ConvertFaces do, must therefore be followed by RefreshFaceReferences. Clone
 * builds fresh nodes and edges, whereas SelectFaces and WithoutThicknessAndHoleFaces reuse this
 * graph's node and edge objects. FindBendPartner pairs a face with a counterpart: bendable faces
 * through nearby intermediate faces and a per-topology cache, flanges and other planar faces by
 * opposite normals, area and anchor distance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Resources;
using Common;
using Nesting;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.FaceNodes.Enums;
using Rhino.Geometry;

namespace Model
{
    public class FaceTopology : FaceGraph
    {
        // Caches the resolved partner per bendable face so repeated
        // FindBendPartner calls return a stable answer and avoid
        // rescanning. Nulls are cached too (no partner found).
        private readonly Dictionary<int, BendableFace> partnerCache = new Dictionary<int, BendableFace>();

        public FaceTopology(Brep brep, int rootFace) : base(brep, rootFace)
        {
        }

        public Brep GetBrep()
        {
            // Returns the same brep object that clones and selections of this topology also hold.
            return SourceBrep;
        }

        public FaceTopology Clone()
        {
            // The constructor gets the same brep and root face, then every collection it filled is
            // emptied so the copy holds only the nodes and edges copied below.
            FaceTopology copy = new FaceTopology(SourceBrep, base.GetRootFace());
            copy.GetFaceNodes().Clear();
            copy.GetEdges().Clear();
            copy.EdgesByFacePair.Clear();
            copy.EdgesByIndex.Clear();

            // Maps each face index to its new node; edges and neighbors are rewired through it so
            // the copy never points at this topology's nodes.
            Dictionary<int, FaceNode> faceNodeMapping = new Dictionary<int, FaceNode>();
            foreach (var pair in base.GetFaceNodes())
            {
                int key = pair.Key;
                // Each known face type is copied through its own copy constructor; Unknown and any
                // other value become an UnknownFace built only from the index and brep face.
                var originalFaceNode = pair.Value;

                // Create new face with same brep and face index
                FaceNode newFace = originalFaceNode.GetFaceType() switch
                {
                    FaceType.Flange => new FlangeFace(originalFaceNode),
                    FaceType.Bend => new BendFace(originalFaceNode),
                    FaceType.Hem => new HemFace(originalFaceNode),
                    FaceType.Thickness => new ThicknessFace(originalFaceNode),
                    FaceType.IsolatedHole => new IsolatedHoleFace(originalFaceNode),
                    FaceType.CounterSinkHole => new CounterSinkHoleFace(originalFaceNode),
                    FaceType.NoneIsolatedHole => new NonIsolatedHoleFace(originalFaceNode),
                    _ => new UnknownFace(originalFaceNode.GetIndex(), originalFaceNode.GetBrepFace())
                };

                // Clear adjacent faces for now, will be rebuilt
                newFace.GetAdjacentFaces().Clear();
                // Edges are emptied too because the edge pass below adds each rebuilt edge to both
                // of its new faces.
                newFace.GetEdges().Clear();

                faceNodeMapping[key] = newFace;
                copy.GetFaceNodes()[key] = newFace;
            }

            // Rebuild edge and adjacency nodes
            foreach (var templateEdge in base.GetEdges())
            {
                // Edge endpoints are looked up by GetIndex in a map keyed by the dictionary keys,
                // so every endpoint must be stored under its own index, or this throws
                // KeyNotFoundException.
                var newFaceA = faceNodeMapping[templateEdge.GetFirstFace().GetIndex()];
                var newFaceB = faceNodeMapping[templateEdge.GetSecondFace().GetIndex()];

                var newEdge = new EdgeLink(newFaceA, newFaceB, templateEdge.GetCurve(), templateEdge.GetEdgeIndex());
                newEdge.SetRelationship(templateEdge.GetRelationship());
                newEdge.SetMidpoint(templateEdge.GetMidpoint());

                copy.GetEdges().Add(newEdge);

                var key = new FacePair(newFaceA.GetIndex(), newFaceB.GetIndex());
                // Only the first edge met for a face pair goes into EdgesByFacePair; further edges
                // between the same two faces stay reachable through the edge list and
                // EdgesByIndex.
                if (!copy.EdgesByFacePair.ContainsKey(key)) copy.EdgesByFacePair[key] = newEdge;
                copy.EdgesByIndex[templateEdge.GetEdgeIndex()] = newEdge;
                newFaceA.GetEdges().Add(newEdge);
                newFaceB.GetEdges().Add(newEdge);
            }

            // Rebuild neighbors
            foreach (var pair in base.GetFaceNodes())
            {
                var originalFaceNode = pair.Value;
                var newFace = faceNodeMapping[pair.Key];

                // Neighbors are rebuilt from the original adjacency lists rather than from edges,
                // keeping their order; a neighbor whose index is not in the mapping is dropped.
                foreach (var originalNeighbor in originalFaceNode.GetAdjacentFaces())
                {
                    if (faceNodeMapping.TryGetValue(originalNeighbor.GetIndex(), out var newNeighbor))
                    {
                        newFace.GetAdjacentFaces().Add(newNeighbor);
                    }
                }
            }

            return copy;
        }

        /// <summary>
        /// Rebuilds the adjacent-face list of every face from the current edge set.
        /// </summary>
        private void RebuildNeighbors()
        {
            // Lists are cleared first so neighbors left over from faces or edges removed by a
            // filter disappear.
            foreach (var face in base.GetFaceNodes().Values)
                face.GetAdjacentFaces().Clear();

            // One HashSet per face keeps the neighbor lists free of duplicates.
            var neighborSets = new Dictionary<int, HashSet<int>>(base.GetFaceNodes().Count);
            foreach (var edge in base.GetEdges())
            {
                var first = edge.GetFirstFace();
                var second = edge.GetSecondFace();
                // Edges touching a face not in this dictionary are skipped, and the neighbors
                // added are the dictionary's own nodes rather than the edge's endpoint objects.
                if (!base.GetFaceNodes().TryGetValue(first.GetIndex(), out var fa) || !base.GetFaceNodes().TryGetValue(second.GetIndex(), out var fb))
                    continue;

                if (!neighborSets.TryGetValue(fa.GetIndex(), out var setA))
                {
                    setA = new HashSet<int>();
                    neighborSets[fa.GetIndex()] = setA;
                }
                // Example: two edges joining faces 3 and 7 add 7 to face 3's list and 3 to face
                // 7's list once each; the second edge finds both indices already in the sets.
                if (setA.Add(fb.GetIndex()))
                    fa.GetAdjacentFaces().Add(fb);

                if (!neighborSets.TryGetValue(fb.GetIndex(), out var setB))
                {
                    setB = new HashSet<int>();
                    neighborSets[fb.GetIndex()] = setB;
                }
                if (setB.Add(fa.GetIndex()))
                    fb.GetAdjacentFaces().Add(fa);
            }
        }

        /// <summary>
        /// Builds a topology holding only faces that pass both filters and the edges whose two
        /// faces both survive. edgeFilter 0 or below ignores edge counts, 1 keeps faces with more
        /// than two edges, 2 keeps faces with two or fewer, any other positive value keeps none; an
        /// empty faceTypes list accepts every type. Example: a face with three edges and edgeFilter
        /// 2 is dropped. Nodes and edges are the same objects as here and adjacency lists are not
        /// rebuilt, so a kept node can still list neighbors outside the selection.
        /// </summary>
        public FaceTopology SelectFaces(int edgeFilter, List<FaceType> faceTypes)
        {
            if (faceTypes == null)
            {
                throw new ArgumentNullException(nameof(faceTypes));
            }
            FaceTopology selection = new FaceTopology(SourceBrep, base.GetRootFace());
            selection.GetFaceNodes().Clear();
            selection.GetEdges().Clear();
            selection.EdgesByFacePair.Clear();
            selection.EdgesByIndex.Clear();
            foreach (KeyValuePair<int, FaceNode> keyValuePair in base.GetFaceNodes())
            {
                int key = keyValuePair.Key;
                FaceNode value = keyValuePair.Value;
                bool keep = true;
                if (edgeFilter > 0)
                {
                    bool hasManyEdges = value.GetEdges().Count > 2;
                    keep = ((edgeFilter == 1 && hasManyEdges) || (edgeFilter == 2 && !hasManyEdges));
                }
                if (faceTypes.Count > 0)
                {
                    FaceType item = value.GetFaceType();
                    if (!faceTypes.Contains(item))
                    {
                        keep = false;
                    }
                }
                if (keep)
                {
                    selection.GetFaceNodes().Add(key, value);
                }
            }
            foreach (EdgeLink edge in base.GetEdges())
            {
                if (selection.GetFaceNodes().ContainsKey(edge.GetFirstFace().GetIndex()) && selection.GetFaceNodes().ContainsKey(edge.GetSecondFace().GetIndex()))
                {
                    selection.GetEdges().Add(edge);
                    FacePair key2 = new FacePair(edge.GetFirstFace().GetIndex(), edge.GetSecondFace().GetIndex());
                    if (!selection.EdgesByFacePair.ContainsKey(key2)) selection.EdgesByFacePair[key2] = edge;
                    selection.EdgesByIndex[edge.GetEdgeIndex()] = edge;
                }
            }
            return selection;
        }

        /// <summary>
        /// Splits faces into connected groups by breadth-first search over adjacency lists, leaving
        /// out thickness and hole faces both as seeds and as links, so two regions joined only
        /// through such a face form separate groups. The visited set is shared across seeds, so
        /// each face lands in at most one group; groups come out in the dictionary's enumeration
        /// order.
        /// </summary>
        public static List<List<FaceNode>> GroupConnectedFaces(FaceTopology topology)
        {
            HashSet<int> visited = new HashSet<int>();
            List<List<FaceNode>> groups = new List<List<FaceNode>>();
            foreach (FaceNode faceNode in topology.GetFaceNodes().Values)
            {
                if (!(faceNode is ThicknessFace) && !(faceNode is HoleFace) && !visited.Contains(faceNode.GetIndex()))
                {
                    List<FaceNode> group = new List<FaceNode>();
                    Queue<FaceNode> queue = new Queue<FaceNode>();
                    queue.Enqueue(faceNode);
                    visited.Add(faceNode.GetIndex());
                    while (queue.Count > 0)
                    {
                        FaceNode current = queue.Dequeue();
                        group.Add(current);
                        foreach (FaceNode neighbor in current.GetAdjacentFaces())
                        {
                            // visited.Add both tests and marks, so a face reachable from two
                            // dequeued faces is queued only once.
                            if (!(neighbor is ThicknessFace) && !(neighbor is HoleFace) && visited.Add(neighbor.GetIndex()))
                            {
                                queue.Enqueue(neighbor);
                            }
                        }
                    }
                    groups.Add(group);
                }
            }
            return groups;
        }

        /// <summary>
        /// Replaces a face node with one of the requested type and rewires references to it. A
        /// missing index throws ArgumentException; a face already of that type is returned as is.
        /// ArgumentException and ArgumentOutOfRangeException from CreateFace pass through
        /// unchanged; any other failure is wrapped in InvalidOperationException and leaves the
        /// dictionary untouched, since the assignment follows CreateFace.
        /// </summary>
        public FaceNode ConvertFace(int faceIndex, FaceType faceType)
        {
            if (!base.GetFaceNodes().TryGetValue(faceIndex, out var face))
            {
                throw new ArgumentException($"Face {faceIndex} not found in bend table");
            }
            if (IsFaceOfType(face, faceType))
            {
                return face;
            }
            try
            {
                FaceNode converted = this.CreateFace(face, faceType);
                base.GetFaceNodes()[faceIndex] = converted;
                // Without this, edges and neighbor lists would still hold the old node object
                // under the same index.
                this.RefreshFaceReferences();
                return converted;
            }
            catch (Exception ex) when (!(ex is ArgumentOutOfRangeException) && !(ex is ArgumentException))
            {
                throw new InvalidOperationException($"Failed to convert face {faceIndex} to type {faceType}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Batch form of ConvertFace. Unknown indices, faces already of the wanted type and faces
        /// whose conversion throws anything but ArgumentException or ArgumentOutOfRangeException
        /// are skipped silently; those two exceptions propagate and end the loop. References are
        /// refreshed once at the end, only if at least one face was replaced. A null or empty map
        /// does nothing.
        /// </summary>
        public void ConvertFaces(Dictionary<int, FaceType> faceTypes)
        {
            if (faceTypes == null || faceTypes.Count == 0)
            {
                return;
            }
            List<int> list = new List<int>();
            foreach (KeyValuePair<int, FaceType> keyValuePair in faceTypes)
            {
                int key = keyValuePair.Key;
                FaceType value = keyValuePair.Value;
                if (base.GetFaceNodes().TryGetValue(key, out var face))
                {
                    if (!IsFaceOfType(face, value))
                    {
                        try
                        {
                            FaceNode converted = this.CreateFace(face, value);
                            base.GetFaceNodes()[key] = converted;
                            list.Add(key);
                        }
                        catch (Exception ex) when (!(ex is ArgumentOutOfRangeException) && !(ex is ArgumentException))
                        {
                        }
                    }
                }
            }
            if (list.Count > 0)
            {
                this.RefreshFaceReferences();
            }
        }

        /// <summary>
        /// True only when the node's runtime type matches one of the seven type and enum pairs, and
        /// `is` also accepts subclasses. FaceType.Unknown never matches, so asking for Unknown
        /// always reaches CreateFace, which hands back the same node.
        /// </summary>
        private bool IsFaceOfType(FaceNode face, FaceType faceType)
        {
            if (!(face is FlangeFace) || faceType != FaceType.Flange)
            {
                if (!(face is BendFace) || faceType != FaceType.Bend)
                {
                    if (!(face is HemFace) || faceType != FaceType.Hem)
                    {
                        if (!(face is ThicknessFace) || faceType != FaceType.Thickness)
                        {
                            if (!(face is IsolatedHoleFace) || faceType != FaceType.IsolatedHole)
                            {
                                if (!(face is CounterSinkHoleFace) || faceType != FaceType.CounterSinkHole)
                                {
                                    return face is NonIsolatedHoleFace && faceType == FaceType.NoneIsolatedHole;
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Builds a new node of the requested type from the existing node through that type's
        /// constructor. Unknown returns the input itself. Any value not handled here throws
        /// ArgumentOutOfRangeException, which the callers' exception filters let through.
        /// </summary>
        private FaceNode CreateFace(FaceNode face, FaceType faceType)
        {
            FaceNode result;
            switch (faceType)
            {
                case FaceType.Flange: result = new FlangeFace(face); break;
                case FaceType.Bend: result = new BendFace(face); break;
                case FaceType.Hem: result = new HemFace(face); break;
                case FaceType.Thickness: result = new ThicknessFace(face); break;
                case FaceType.IsolatedHole: result = new IsolatedHoleFace(face); break;
                case FaceType.CounterSinkHole: result = new CounterSinkHoleFace(face); break;
                case FaceType.Unknown: result = face; break;
                case FaceType.NoneIsolatedHole: result = new NonIsolatedHoleFace(face); break;
                default: throw new ArgumentOutOfRangeException("faceType", string.Format("Unsupported face type: {0}", faceType));
            }
            return result;
        }

        /// <summary>
        /// Repoints every adjacency entry and both endpoints of every edge to the node now stored
        /// under the same index; entries whose index is not in the dictionary keep their old
        /// object.
        /// </summary>
        private void RefreshFaceReferences()
        {
            foreach (FaceNode faceNode in base.GetFaceNodes().Values)
            {
                for (int i = 0; i < faceNode.GetAdjacentFaces().Count; i++)
                {
                    FaceNode neighbor = faceNode.GetAdjacentFaces()[i];
                    if (base.GetFaceNodes().TryGetValue(neighbor.GetIndex(), out var current))
                    {
                        faceNode.GetAdjacentFaces()[i] = current;
                    }
                }
            }
            foreach (EdgeLink edge in base.GetEdges())
            {
                if (base.GetFaceNodes().TryGetValue(edge.GetFirstFace().GetIndex(), out var first))
                {
                    edge.SetFirstFace(first);
                }
                if (base.GetFaceNodes().TryGetValue(edge.GetSecondFace().GetIndex(), out var second))
                {
                    edge.SetSecondFace(second);
                }
            }
        }

        /// <summary>
        /// Builds a topology without thickness and hole faces or any edge touching one, then
        /// rebuilds adjacency from the kept edges. Nodes and edges are shared with this topology,
        /// so RebuildNeighbors also rewrites the adjacency lists of those same node objects as seen
        /// from here.
        /// </summary>
        public FaceTopology WithoutThicknessAndHoleFaces()
        {
            FaceTopology filtered = new FaceTopology(SourceBrep, base.GetRootFace());
            filtered.GetFaceNodes().Clear();
            filtered.GetEdges().Clear();
            filtered.EdgesByFacePair.Clear();
            filtered.EdgesByIndex.Clear();
            foreach (var pair in base.GetFaceNodes())
            {
                if (!(pair.Value is ThicknessFace) && !(pair.Value is HoleFace))
                {
                    filtered.GetFaceNodes().Add(pair.Key, pair.Value);
                }
            }
            foreach (var se in base.GetEdges())
            {
                // Edges are tested by their endpoint objects' types, while faces above are tested
                // by the dictionary values; both agree only while edges point at the current
                // nodes.
                if (!(se.GetFirstFace() is ThicknessFace) && !(se.GetFirstFace() is HoleFace) &&
                    !(se.GetSecondFace() is ThicknessFace) && !(se.GetSecondFace() is HoleFace))
                {
                    filtered.GetEdges().Add(se);
                    var key = new FacePair(se.GetFirstFace().GetIndex(), se.GetSecondFace().GetIndex());
                    if (!filtered.EdgesByFacePair.ContainsKey(key)) filtered.EdgesByFacePair[key] = se;
                    filtered.EdgesByIndex[se.GetEdgeIndex()] = se;
                }
            }

            filtered.RebuildNeighbors();
            return filtered;
        }

        /// <summary>
        /// Dispatches by face kind: bendable faces go through the cached search over nearby
        /// intermediate faces, and flanges to the closest opposite-facing flange of another group
        /// among all faces. Anything else goes to FindOpposingFace with no exclusions, which throws
        /// InvalidDataException for a non-planar face.
        /// </summary>
        public FaceNode FindBendPartner(FaceNode face)
        {
            if (face == null)
                throw new ArgumentNullException(nameof(face), StringTable.GetString861());

            if (face is BendableFace bf)
                return this.FindBendableFacePartner(bf);

            if (face is FlangeFace)
            {
                // Flanges are matched to an opposing flange of another group.
                var flangeCandidates = base.GetFaceNodes().Values;
                return this.FindOpposingFlange(flangeCandidates, face);
            }

            return this.FindOpposingFace(face, null);
        }

        /// <summary>
        /// Intermediate faces one step away count as same split and those two steps away as
        /// opposite split. Every bendable neighbor of an intermediate face, other than this face
        /// and faces in its own group, scores one point of that kind. Candidates coaxial with this
        /// face's bend cylinder are preferred over all others.
        /// </summary>
        private BendableFace FindBendableFacePartner(BendableFace face)
        {
            // A cached null is returned as well, since TryGetValue succeeds on the stored null.
            if (partnerCache.TryGetValue(face.GetIndex(), out var cached))
                return cached;

            var neighborIds = new HashSet<int>();
            var candidateIds = new HashSet<int>();
            CollectCandidates(face, neighborIds, candidateIds);

            if (candidateIds.Count == 0)
            {
                partnerCache[face.GetIndex()] = null;
                return null;
            }

            // Without a valid, non-zero axis no candidate is tested for coaxiality, so only the
            // orthogonal scores are used and the default line is never read.
            bool hasAxis = face.GetBendCylinder().IsValid && face.GetBendCylinder().Axis.IsZero == false;
            var line = hasAxis ? GetAxisLine(face.GetBendCylinder()) : default;

            var coaxialScores = new Dictionary<int, (BendableFace face, int sameSplit, int oppositeSplit)>();
            var orthogonalScores = new Dictionary<int, (BendableFace face, int sameSplit, int oppositeSplit)>();
            foreach (int id in candidateIds)
            {
                if (!base.GetFaceNodes().TryGetValue(id, out var node)) continue;
                bool sameSplit = neighborIds.Contains(id);
                foreach (var neighbor in node.GetAdjacentFaces())
                {
                    // A candidate reached through several intermediate faces is scored once per
                    // path; group id -1 marks an ungrouped face, which is never excluded by group.
                    if (!(neighbor is BendableFace cand) || cand.GetIndex() == face.GetIndex()) continue;
                    // Faces of the same group are never partners.
                    if (cand.GetGroupId() == face.GetGroupId() && face.GetGroupId() != -1) continue;
                    AddScore(orthogonalScores, cand, sameSplit);
                    if (hasAxis && IsCoaxial(line, cand))
                    {
                        AddScore(coaxialScores, cand, sameSplit);
                    }
                }
            }

            // Prefer a bendable face sharing the same axis.
            var scores = coaxialScores.Count > 0 ? coaxialScores : orthogonalScores;
            BendableFace best = null;
            int bestSameSplit = -1;
            int bestOppositeSplit = -1;
            double bestDiameterDiff = double.MaxValue;
            double targetDiameter = Math.Abs(face.GetBendAngle());

            foreach (var score in scores.Values)
            {
                var candidate = score.face;
                int sameSplit = score.sameSplit;
                int oppositeSplit = score.oppositeSplit;
                double diameterDiff = Math.Abs(targetDiameter - Math.Abs(candidate.GetBendAngle()));
                // Ranking: most same-split hits first, then most opposite-split hits, then the
                // smallest difference in absolute bend angle; a full tie keeps the earlier
                // candidate. Example: a candidate scored (2, 0) beats one scored (1, 3), since
                // same split is compared first. The best values start at -1, so the first
                // candidate is always taken.
                if (sameSplit > bestSameSplit ||
                    (sameSplit == bestSameSplit && oppositeSplit > bestOppositeSplit) ||
                    (sameSplit == bestSameSplit && oppositeSplit == bestOppositeSplit && diameterDiff < bestDiameterDiff))
                {
                    best = candidate;
                    bestSameSplit = sameSplit;
                    bestOppositeSplit = oppositeSplit;
                    bestDiameterDiff = diameterDiff;
                }
            }

            // The pairing is cached both ways, so a later call for the partner returns this face
            // without its own search, even if that search would rank another face first.
            partnerCache[face.GetIndex()] = best;
            if (best != null) partnerCache[best.GetIndex()] = face;
            return best;
        }

        /// <summary>
        /// Fills neighborIds with intermediate faces adjacent to face, and candidateIds with those
        /// plus the intermediate faces adjacent to them. A second-ring face that is also a direct
        /// neighbor stays in neighborIds and so counts as same split.
        /// </summary>
        private static void CollectCandidates(BendableFace face, HashSet<int> neighborIds, HashSet<int> candidateIds)
        {
            foreach (var nb in face.GetAdjacentFaces())
            {
                if (!IsIntermediateFace(nb)) continue;
                neighborIds.Add(nb.GetIndex());
                candidateIds.Add(nb.GetIndex());
                foreach (var next in nb.GetAdjacentFaces())
                {
                    if (!IsIntermediateFace(next)) continue;
                    candidateIds.Add(next.GetIndex());
                }
            }
        }

        /// <summary>
        /// Any face that is neither a flange nor bendable counts, including thickness, hole and
        /// unknown faces.
        /// </summary>
        private static bool IsIntermediateFace(FaceNode face)
        {
            if (face is FlangeFace) return false;
            if (face is BendableFace) return false;
            return true;
        }

        private static void AddScore(Dictionary<int, (BendableFace face, int sameSplit, int oppositeSplit)> scores,
            BendableFace face, bool sameSplit)
        {
            // On a miss TryGetValue yields the default tuple (null, 0, 0), so the first hit stores
            // the face. Example: one hit through a direct neighbor and one through a second-ring
            // face leave (face, 1, 1).
            scores.TryGetValue(face.GetIndex(), out var value);
            if (value.face == null) value.face = face;
            if (sameSplit) value.sameSplit++; else value.oppositeSplit++;
            scores[face.GetIndex()] = value;
        }

        /// <summary>
        /// Builds a 2000-unit line centred on the cylinder's center along its unitized axis;
        /// Vector3d is a struct, so Unitize changes only the local copy.
        /// </summary>
        private static Line GetAxisLine(Cylinder cylinder)
        {
            Vector3d axis = cylinder.Axis;
            axis.Unitize();
            Point3d center = cylinder.Center;
            const double halfLength = 1000.0;
            return new Line(center - axis * halfLength, center + axis * halfLength);
        }

        /// <summary>
        /// Coaxial means the axes are parallel or antiparallel within the angle tolerance
        /// (VectorAngle gives radians from 0 to π) and the two axis lines pass within 100 times the
        /// absolute tolerance of each other. A face without a valid, non-zero axis is never
        /// coaxial.
        /// </summary>
        private static bool IsCoaxial(Line axisLine, BendableFace face)
        {
            Cylinder cyl = face.GetBendCylinder();
            if (!cyl.IsValid || cyl.Axis.IsZero) return false;
            Line line = GetAxisLine(cyl);
            double angle = Vector3d.VectorAngle(axisLine.Direction, line.Direction);
            if (!(angle < UnitSettings.AngleTolerance() || Math.Abs(angle - Math.PI) < UnitSettings.AngleTolerance()))
            {
                return false;
            }
            double t0, t1;
            double distance = CurveUtilities.LineClosestDistance(axisLine, line, out t0, out t1);
            return distance < UnitSettings.AbsoluteTolerance() * 100.0;
        }

        /// <summary>
        /// Keeps only flanges other than face and outside its group (group -1 turns that check off)
        /// whose unit normal has a dot product below -0.9 with face's normal, that is, facing
        /// roughly opposite. Among them it tracks the nearest by anchor distance and, when face has
        /// a positive area, the nearest whose area is within the relative coincidence tolerance.
        /// The area match wins, else the nearest, else null.
        /// </summary>
        private FaceNode FindOpposingFlange(IEnumerable<FaceNode> candidates, FaceNode face)
        {
            int excludeComponent = face.GetGroupId();
            double areaToMatch = face.GetAreaMass()?.Area ?? 0.0;
            Vector3d normal = face.GetNormal();
            normal.Unitize();
            Point3d anchor = face.GetAnchor();
            double tolerance = UnitSettings.CoincidenceTolerance();
            bool matchArea = areaToMatch > 0.0;
            FaceNode areaMatch = null;
            double areaMatchDistance = double.MaxValue;
            FaceNode nearest = null;
            double nearestDistance = double.MaxValue;
            foreach (FaceNode current in candidates)
            {
                if (!(current is FlangeFace))
                {
                    continue;
                }
                if (current.GetIndex() == face.GetIndex() || (excludeComponent != -1 && current.GetGroupId() == excludeComponent))
                {
                    continue;
                }
                Vector3d candidateNormal = current.GetNormal();
                candidateNormal.Unitize();
                if (normal * candidateNormal >= -0.9)
                {
                    continue;
                }
                double distance = current.GetAnchor().DistanceTo(anchor);
                if (distance < nearestDistance)
                {
                    nearest = current;
                    nearestDistance = distance;
                }
                if (matchArea)
                {
                    double candidateArea = current.GetAreaMass()?.Area ?? 0.0;
                    // Example: with a reference area of 100 and a tolerance of 0.01, candidate
                    // areas from 99 to 101 match.
                    if (candidateArea > 0.0 && Math.Abs(candidateArea - areaToMatch) / areaToMatch <= tolerance && distance < areaMatchDistance)
                    {
                        areaMatch = current;
                        areaMatchDistance = distance;
                    }
                }
            }
            return areaMatch ?? nearest;
        }

        /// <summary>
        /// Finds a planar face, other than face and any excluded index, whose unit normal has a dot
        /// product below -0.96 with face's normal, a tighter cone than the flange search uses;
        /// group ids are not checked here. With several candidates it keeps those within the
        /// relative area tolerance, but only when that leaves at least one, then returns the one
        /// whose anchor is closest.
        /// </summary>
        public FaceNode FindOpposingFace(FaceNode face, HashSet<int> excludedIds = null)
        {
            Vector3d normal = face.GetNormal();
            normal.Unitize();
            // A curved starting face throws InvalidDataException rather than returning null.
            if (!face.GetBrepFace().IsPlanar(base.GetMetric()))
            {
                throw new InvalidDataException(string.Format("Face {0} is not flat; FindComplementaryFlatFace requires a planar starting face.", face.GetIndex()) +
                    " Internal geometry defect from panel assignment - please report with the source brep.");
            }
            var list = new List<FaceNode>();
            foreach (FaceNode faceNode in base.GetFaceNodes().Values)
            {
                if (faceNode.GetIndex() != face.GetIndex() && (excludedIds == null || !excludedIds.Contains(faceNode.GetIndex())))
                {
                    if (faceNode.GetBrepFace().IsPlanar(base.GetMetric()))
                    {
                        Vector3d candidateNormal = faceNode.GetNormal();
                        candidateNormal.Unitize();
                        if (normal * candidateNormal < -0.96)
                        {
                            list.Add(faceNode);
                        }
                    }
                }
            }
            // No candidate gives null, and a single candidate is returned without any area or
            // distance check.
            if (list.Count == 0)
            {
                return null;
            }
            if (list.Count == 1)
            {
                return list[0];
            }
            double referenceArea = face.GetAreaMass()?.Area ?? 0.0;
            // A zero or missing reference area skips area filtering, which also avoids dividing by
            // zero.
            if (referenceArea > 0.0)
            {
                double areaTolerance = UnitSettings.CoincidenceTolerance();
                var areaMatched = list.Where(f => (f.GetAreaMass()?.Area ?? 0.0) is var fa
                                   && fa > 0.0
                                   && Math.Abs(fa - referenceArea) / referenceArea <= areaTolerance).ToList();
                if (areaMatched.Count >= 1)
                {
                    list = areaMatched;
                }
            }
            if (list.Count == 1)
            {
                return list[0];
            }
            // Sorting by anchor distance to face puts the closest first; List.Sort is not stable,
            // so among equal distances the pick is not fixed.
            list.Sort((FaceNode aNode, FaceNode bNode) =>
            {
                Point3d aCentroid = aNode.GetAnchor();
                double aDist = aCentroid.DistanceTo(face.GetAnchor());
                return aDist.CompareTo(bNode.GetAnchor().DistanceTo(face.GetAnchor()));
            });
            return list[0];
        }

    }
}
