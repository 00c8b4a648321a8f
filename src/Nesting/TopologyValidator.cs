/*
 * Checks a face topology for cases the code does not handle, throwing a TopologyException at the
 * first face that fails. The validator keeps the FaceTopology given at construction and does all
 * its work in ValidateFaces. A first pass checks every face node for neighbours, edges, a Brep
 * face, a known type and the flange count on bends and hems. Only when no node is a BendableFace
 * does a second pass check the first Flange face's neighbour normals and its thickness faces
 * against its bend partner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Model;
using Rhino;
using Rhino.Geometry;
using GalneVio.Core.Exceptions;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.FaceNodes.Enums;

namespace Nesting
{
    internal class TopologyValidator
    {
        private readonly FaceTopology _topology;
        public TopologyValidator(FaceTopology input)
        {
            _topology = input;
        }
        /// <summary>
        /// Returns normally when every check passes; for a face with several faults, the order of
        /// the checks decides which exception is thrown.
        /// </summary>
        public void ValidateFaces()
        {
            // True when no node is a BendableFace; it lifts the no-parent check in the loop and,
            // after the loop, decides whether the flange checks run at all.
            bool flag = !_topology.GetFaceNodes().Values.Any((FaceNode fn) => fn is BendableFace);
            foreach (KeyValuePair<int, FaceNode> item in _topology.GetFaceNodes())
            {
                FaceNode value = item.Value;
                // A face with no adjacent faces is allowed only when the topology has no bendable
                // faces, as with a flat outline.
                if (value.GetAdjacentFaces().Count == 0 && !flag)
                {
                    throw new TopologyException("Unhandled topological exception", $"Found a fold {value.GetIndex()} with no parents. This currently isn't supported. If this a flat DXF, leave it as false.");
                }
                if (value.GetEdges().Count == 0)
                {
                    throw new TopologyException("Unhandled topological exception", $"Found a fold {value.GetIndex()} with no children. This currently isn\u0027t supported.");
                }
                if (value.GetBrepFace() == null)
                {
                    throw new TopologyException("Unhandled topological exception", $"Found a fold {value.GetIndex()} with no bend line. This currently isn\u0027t supported.");
                }
                if (value.GetFaceType() == FaceType.Undetermined)
                {
                    throw new TopologyException("Unhandled topological exception", $"Found a fold {value.GetIndex()} with type {FaceType.Undetermined}. This currently isn\u0027t supported.");
                }
                // A bend or hem may touch zero, one or two flanges, and a third flange neighbour
                // throws; neighbours of other types are not counted.
                if (value.GetFaceType() == FaceType.Bend || value.GetFaceType() == FaceType.Hem)
                {
                    List<FaceNode> list = value.GetAdjacentFaces().FindAll((FaceNode fn) => fn.GetFaceType() == FaceType.Flange);
                    if (list.Count > 2)
                    {
                        throw new TopologyException("Unhandled topological type - Universal", $"Bend/Hem {value.GetIndex()} should have at most 2 Flange parents, but has {list.Count}.");
                    }
                }
                foreach (FaceNode parent in value.GetAdjacentFaces())
                {
                    if (parent.GetFaceType() == FaceType.Flange && value.GetFaceType() == FaceType.Flange)
                    {
                        value.GetEdge(parent);
                    }
                }
            }
            // When bendable faces are present, validation ends here, so the checks below run only
            // when flag is true.
            if (!flag)
            {
                return;
            }
            // Only the first Flange face in the dictionary's enumeration order is checked; if
            // there is no flange at all, nothing more is tested.
            FaceNode flangeFace = _topology.GetFaceNodes().Values.FirstOrDefault((FaceNode fn) => fn.GetFaceType() == FaceType.Flange);
            if (flangeFace != null)
            {
                Vector3d vector3d = flangeFace.GetNormal();
                foreach (FaceNode parent2 in flangeFace.GetAdjacentFaces())
                {
                    // Neighbours without a Brep face, and hole faces, are skipped.
                    if (parent2.GetBrepFace() == null || parent2 is HoleFace)
                    {
                        continue;
                    }
                    Vector3d vector3d2 = parent2.GetNormal();
                    // The absolute dot product is near zero for perpendicular normals. The message
                    // turns it into degrees: for example, 0.05 gives acos of 87.13 degrees,
                    // reported as 2.9.
                    double num3 = Math.Abs(vector3d * vector3d2);
                    if (num3 > 0.01745)
                    {
                        throw new TopologyException("Unhandled topological exception", $"{parent2.GetIndex()} should be the parent of {flangeFace.GetIndex()}, but their normals are too parallel. Normal parallelity ~ {Math.Round(90.0 - RhinoMath.ToDegrees(Math.Acos(num3)), 1)} degrees." + Environment.NewLine + "Check for inconsistent chamfering or bends with ridiculous/blend radii.");
                    }
                }
                List<FaceNode> list3 = flangeFace.GetAdjacentFaces().FindAll((FaceNode bf) => bf.GetFaceType() == FaceType.Thickness);
                // Without thickness neighbours the partner check is not needed, and validation
                // succeeds.
                if (list3.Count <= 0)
                {
                    return;
                }
                // The bend partner must exist and be a Flange, and each thickness face must then
                // list it, matched by index, among its adjacent faces.
                FaceNode faceNode = _topology.FindBendPartner(flangeFace);
                if (faceNode == null || faceNode.GetFaceType() != FaceType.Flange)
                {
                    throw new TopologyException("Thickness faces registered adjacent to unexpected face type",
                        $"Thickness faces {flangeFace.GetIndex()} is registered as being adjacent to a fold" + " that is suspected to be a flange when this should not be the case.");
                }
                {
                    foreach (FaceNode item3 in list3)
                    {
                        if (item3.GetAdjacentFaces().Any((FaceNode bf) => bf.GetIndex() == faceNode.GetIndex()))
                        {
                            continue;
                        }
                        throw new TopologyException("Thickness faces registered adjacent to unexpected face type", $"Thickness faces {item3.GetIndex()} is registered as being adjacent to Flange fold." + $" However, this flange fold is suspected to not be adjacent to {faceNode.GetIndex()}," + " that is suspected to be a flange when this should not be the case.");
                    }
                    return;
                }
            }
        }
    }
}
