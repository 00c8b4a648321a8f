/*
 * Reads one UnrollerResult from a generic input and fans its unrolled faces out into six parallel
 * output lists. Every face supplies a brep and a transform. Only faces whose node is a
 * BendableFace add an angle, a direction, an edge midpoint and a letter label. Letters are handed
 * out in the order bend ids are first met, through a dictionary keyed by bend id, so faces sharing
 * a bend id share one letter. The bend lists run parallel to each other but not to the face and
 * transform lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.FaceNodes.Enums;
using GalneVio.Core.Unroller;
using Common;


namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    public class OBSOLETE_GH_UnrollResult_UntilV0_4 : GH_Component
    {
        private GH_Exposure _exposure;

        public OBSOLETE_GH_UnrollResult_UntilV0_4()
          : base("Unroll Result", "UR", "Analyzes the result of the unrolling process and provides detailed information about the bends and unrolled faces.", "GalneVio", "Unroller")
        {
        }

        /// <summary>
        /// Hidden exposure keeps the component off the Grasshopper toolbar, while existing
        /// definitions that contain it still load and run.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override System.Drawing.Bitmap Icon => Icons.Icon12();

        /// <summary>
        /// Grasshopper matches saved definitions to this component by this GUID, so changing it
        /// orphans existing instances.
        /// </summary>
        public override Guid ComponentGuid => new Guid("951D7D96-2810-4DAC-ACBF-95166C70E4EE");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Generic access is used because UnrollerResult is not a Grasshopper type;
            // SolveInstance unwraps it through ScriptVariable.
            pManager.AddGenericParameter("Unroll Result", "UR", "Unroll Result", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // SolveInstance writes outputs by position, so the order registered here must match
            // the SetDataList indices 0 to 5.
            pManager.AddTextParameter("Bend Angles", "BA", "Bend Angles", GH_ParamAccess.list);
            pManager.AddTextParameter("Bend Directions", "BD", "Bend Directions", GH_ParamAccess.list);
            pManager.AddPointParameter("Bend Centers", "BCL", "Centers of bend faces", GH_ParamAccess.list);
            pManager.AddTextParameter("Bend Labels", "BL", "Labels for bend centers", GH_ParamAccess.list);
            pManager.AddBrepParameter("Faces", "F", "Unrolled Faces", GH_ParamAccess.list);
            pManager.AddTransformParameter("Face Transforms", "FT", "Face Transforms", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var obj = new GH_ObjectWrapper();
            if (!DA.GetData(0, ref obj)) return;
            // Any wrapped value that is not an UnrollerResult becomes null here and ends the solve
            // with an error, leaving all outputs empty.
            var unrollResult = obj.ScriptVariable() as UnrollerResult;
            if (unrollResult == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid Unroll Result");
                return;
            }
            List<string> bendAngles = new List<string>();
            List<Point3d> bendCenters = new List<Point3d>();
            List<string> bendLabels = new List<string>();
            List<string> bendDirections = new List<string>();
            // The breps and transforms below are built from this one list, so index i of the Faces
            // output pairs with index i of Face Transforms.
            List<UnrolledFace> unrolledFaceInfos = unrollResult.Faces.Values.ToList();
            List<Brep> breps = unrolledFaceInfos.Select((UnrolledFace f) => f.Brep).ToList();
            List<Transform> transforms = unrolledFaceInfos.Select((UnrolledFace f) => f.Transform).ToList();
            List<UnrolledFace> bendableFaces = unrolledFaceInfos.Where((UnrolledFace f) => f.Face is BendableFace).ToList();
            Dictionary<Guid, string> unrollableBendableFaceLetters = new Dictionary<Guid, string>();
            int faceLetterCounter = 0;
            for (int i = 0; i < bendableFaces.Count; i++)
            {
                UnrolledFace face = bendableFaces[i];
                if (face.Face is BendableFace bendableFace)
                {
                    double bendAngle = bendableFace.GetBendAngle();
                    BendDirection bendDirection = bendableFace.GetBendDirection();
                    string letter;
                    // A second face carrying an already-seen bend id reuses that id's letter, so
                    // two faces of one bend both appear as, for example, "A".
                    if (unrollableBendableFaceLetters.ContainsKey(bendableFace.GetBendId()))
                    {
                        letter = unrollableBendableFaceLetters[bendableFace.GetBendId()];
                    }
                    else
                    {
                        letter = GetDisplayLetter(faceLetterCounter);
                        faceLetterCounter++;
                        unrollableBendableFaceLetters.Add(bendableFace.GetBendId(), letter);
                    }
                    // Radians are converted to degrees and rounded to three decimals, e.g. an
                    // angle of π/2 with letter A gives "A: 90".
                    string angleInDegrees = $"{letter}: {Math.Round(bendAngle * 180.0 / Math.PI, 3)}";
                    bendAngles.Add(angleInDegrees);
                    bendDirections.Add($"{letter}: {bendDirection}");
                    Point3d center = default(Point3d);
                    // The bend center is the midpoint of the face's edge line, found at half its
                    // length.
                    center = (face.EdgeLine).PointAtLength(face.EdgeLine.Length / 2.0);
                    bendCenters.Add(center);
                    bendLabels.Add(letter);
                }
            }
            DA.SetDataList(0, bendAngles);
            DA.SetDataList(1, bendDirections);
            DA.SetDataList(2, bendCenters);
            DA.SetDataList(3, bendLabels);
            DA.SetDataList(4, breps);
            DA.SetDataList(5, transforms);
        }

        /// <summary>
        /// Maps a zero-based counter to a spreadsheet-style label: 0 to 25 give "A" to "Z"; 26
        /// gives rootIndex 0 and subIndex 0, so "AA"; 27 gives "AB"; and 52 gives rootIndex 1 and
        /// subIndex 0, so "BA".
        /// </summary>
        private string GetDisplayLetter(int index)
        {
            if (index < 26)
            {
                return ((char)(65 + index)).ToString();
            }
            int rootIndex = index / 26 - 1;
            int subIndex = index % 26;
            return ((char)(65 + rootIndex)).ToString() + ((char)(65 + subIndex)).ToString();
        }
    }
}
