using System;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using GalneVio.Core.Exceptions;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.FaceNodes.Enums;

namespace GalneVio.Core.Graph
{
    /// <summary>
    /// Performs integrity checks on the TopologyGraph to ensure it's logically sound and meets strict sheet metal constraints.
    /// </summary>
    public class TopologyValidator
    {
        private readonly TopologyGraph _graph;

        public TopologyValidator(TopologyGraph graph)
        {
            _graph = graph;
        }

        /// <summary>
        /// Runs all validation checks. If a critical error is found, it throws a TopologyException.
        /// </summary>
        public void Validate()
        {
            // Determine if this part requires special base flat rules
            // For b-rep input it will likely not have bends, so it is a flat sheet!
            bool isFlatPart = !_graph.Faces.Values.Any(f => f is BendableFace);

            // 1. Basic structural checks
            foreach (var kvp in _graph.Faces)
            {
                var face = kvp.Value;
                
                // An isolated face (doesn't connect to anything) in a sheet metal part is fatal
                // Exception: flat sheets can be arbitrary warped faces without adjacency
                if (face.AdjacentFaces.Count == 0 && !isFlatPart)
                {
                    // An isolated face is tolerated only when the graph holds no BendableFace.
                    throw new TopologyException("TOPO_020", $"Face {face.FaceIndex} has no adjacent faces. Every face in the sheet metal topology must connect to at least one other face through shared edges.");
                }

                // Unlike the adjacency check, this also applies to flat parts, and runs after it,
                // so a face failing both reports TOPO_020.
                if (face.SharedEdges.Count == 0)
                {
                    throw new TopologyException("TOPO_021", $"Face {face.FaceIndex} has no shared edges. Isolated faces are not valid in sheet metal topology.");
                }

                // Ensure the 3D Face exists
                if (face.Face3D == null)
                {
                    throw new TopologyException("TOPO_022", $"Face {face.FaceIndex} has no 3D face geometry. This indicates a critical topology construction error.");
                }

                // Ensure the face was correctly categorized
                if (face.FaceType == FaceType.Unknown)
                {
                    throw new TopologyException("TOPO_023", $"Face {face.FaceIndex} has an unknown face type. All faces must be classified as Flange, Bend, Hem, Thickness, or Hole.");
                }

                // Internal Bend geometric validation
                if (face.FaceType == FaceType.Bend || face.FaceType == FaceType.Hem)
                {
                    // Only flange neighbours count toward the limit of 2; hem or thickness
                    // neighbours are ignored.
                    var adjacentFlanges = face.AdjacentFaces.FindAll(ad => ad.FaceType == FaceType.Flange);
                    
                    // A typical bend (cylindrical) connects exactly 2 flanges. A hem might connect 1 flange and 1 hem.
                    if (adjacentFlanges.Count > 2)
                    {
                        throw new TopologyException("TOPO_024", $"Face {face.FaceIndex} is a bend/hem face but connects to {adjacentFlanges.Count} flange faces. Bends and hems can only connect to a maximum of 2 flanges.");
                    }
                }

                // Validity of shared edges
                foreach (var adjacentFace in face.AdjacentFaces)
                {
                    if (adjacentFace.FaceType == FaceType.Flange && face.FaceType == FaceType.Flange)
                    {
                        SharedEdge edge = face.GetSharedEdge(adjacentFace);
                    }
                }
            }
            
            // Strict Flat Check: is it truly a singular flat plane?
            if (isFlatPart)
            {
                // Only the first flange in dictionary enumeration order is checked; other flanges
                // are never compared.
                var rootFlange = _graph.Faces.Values.FirstOrDefault(f => f.FaceType == FaceType.Flange);
                if (rootFlange != null)
                {
                    Vector3d n0 = rootFlange.FaceNormal;
                    
                    // Adjacent faces MUST be orthogonal (+/- 90 degrees) to the main flange
                    foreach (var adj in rootFlange.AdjacentFaces)
                    {
                        // Adjacent faces without 3D geometry are skipped rather than rejected.
                        if (adj.Face3D != null)
                        {
                            Vector3d ni = adj.FaceNormal;
                            // With unit normals this is the cosine of the angle between them; Abs
                            // treats opposite-facing normals alike. The limit 0.01745 ≈ cos 89°,
                            // so anything under about 89° fails.
                            double dot = Math.Abs(n0 * ni);
                            // angle should be ~90 deg, meaning dot product is ~0
                            if (dot > 0.01745) // ~1 degree tolerance
                            {
                                throw new TopologyException("TOPO_027", 
                                    $"Flat part validation failed: Adjacent face {adj.FaceIndex} is not orthogonal to flange face {rootFlange.FaceIndex}. " +
                                    $"Detected angle is roughly {Math.Round(RhinoMath.ToDegrees(Math.Acos(dot)), 1)} degrees. " +
                                    "This implies a sharp fold was detected. Please make sure that the flange faces are all connected through filleted faces (bends).");
                            }
                        }
                    }

                    // Thin shells require an opposite flange connected through thickness faces
                    var thicknessFaces = rootFlange.AdjacentFaces.FindAll(f => f.FaceType == FaceType.Thickness);
                    // The opposite-flange check runs only when the root flange touches at least
                    // one thickness face.
                    if (thicknessFaces.Count > 0)
                    {
                        var oppositeFlange = _graph.GetOppositeNode(rootFlange);
                        if (oppositeFlange == null || oppositeFlange.FaceType != FaceType.Flange)
                        {
                             throw new TopologyException("TOPO_028", 
                                $"Flat part validation failed: Could not find an opposite flange face for root flange {rootFlange.FaceIndex}. " +
                                "The input geometry appears to be a generic BREP rather than a valid sheet metal part.");
                        }

                        // Further ensure the thickness faces actually distinctly link the two flanges
                        foreach (var thick in thicknessFaces)
                        {
                            // Faces are matched by FaceIndex, not by reference.
                            bool isConnectedToOpposite = thick.AdjacentFaces.Any(f => f.FaceIndex == oppositeFlange.FaceIndex);
                            if (!isConnectedToOpposite)
                            {
                                // Same code as the missing-opposite case, so the message is the
                                // only way to tell the two apart.
                                throw new TopologyException("TOPO_028", 
                                    $"Flat part validation failed: Thickness face {thick.FaceIndex} is not connected to " +
                                    $"the opposite flange face {oppositeFlange.FaceIndex}. " +
                                    "The input geometry appears to be a generic BREP rather than a valid sheet metal part.");
                            }
                        }
                    }
                }
            }
        }
    }
}
