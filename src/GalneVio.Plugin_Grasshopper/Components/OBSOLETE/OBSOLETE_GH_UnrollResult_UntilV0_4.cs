/*
 * Unpacks an UnrollerResult into six output lists. Two of them hold the unrolled faces and their
 * placement transforms for every face result. The other four cover each face whose source is a
 * BendableFace: its angle in degrees, its direction, the midpoint of its bend axis and a letter
 * label. Bends that share a BendGroupId share one letter, handed out in the order the groups first
 * appear, so the angle, direction, center and label lists line up index by index. The component is
 * hidden and runs synchronously.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.Core.Unroller;


namespace GalneVio.Plugin_Grasshopper.Components.OBSOLETE
{
    public class OBSOLETE_GH_UnrollResult_UntilV0_4 : GH_Component
    {
        Grasshopper.Kernel.GH_Exposure _exposure;
        public OBSOLETE_GH_UnrollResult_UntilV0_4() : base("Unroll Result", "UR", "Analyzes the result of the unrolling process and provides detailed information about the bends and unrolled faces.", "GalneVio", "Unroller") { }
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.UnrollResult;
        public override Guid ComponentGuid => new Guid("951D7D96-2810-4DAC-ACBF-95166C70E4EE");
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Unroll Result", "UR", "Unroll Result", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Bend Angles", "BA", "Bend Angles", GH_ParamAccess.list);
            pManager.AddTextParameter("Bend Directions", "BD", "Bend Directions", GH_ParamAccess.list);
            pManager.AddPointParameter("Bend Centers", "BCL", "Centers of bend faces", GH_ParamAccess.list);
            pManager.AddTextParameter("Bend Labels", "BL", "Labels for bend centers", GH_ParamAccess.list);
            pManager.AddBrepParameter("Faces", "F", "Unrolled Faces", GH_ParamAccess.list);
            pManager.AddTransformParameter("Face Transforms", "FT", "Face Transforms", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_ObjectWrapper wrapper = new GH_ObjectWrapper();
            if (!DA.GetData(0, ref wrapper)) return;
            // The input is generic, so the wrapped object is cast; anything that is not an
            // UnrollerResult ends the iteration with an error.
            UnrollerResult result = wrapper.ScriptVariable() as UnrollerResult;
            if (result == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid Unroll Result"); return; }

            // Output lists
            List<string> bendAngles = new List<string>();
            List<Point3d> bendCenters = new List<Point3d>();
            List<string> labels = new List<string>();
            List<string> bendDescriptions = new List<string>();

            // Faces and transforms are taken from the same list, so face i pairs with transform i,
            // in the order of the dictionary's Values.
            var faceResults = result.FaceResults.Values.Select(f => f).ToList();
            var faces = faceResults.Select(f => f.UnrolledFace).ToList();
            var transforms = faceResults.Select(f => f.PlacementTransform).ToList();

            // Only faces whose source is a BendableFace produce bend data; flat faces appear only
            // in the face and transform outputs.
            var bendable = faceResults.Where(f => f.SourceFace3D is Core.FaceNodes.BendableFace).ToList();
            var groupLetters = new Dictionary<Guid, string>();
            int letterIndex = 0;

            for (int i = 0; i < bendable.Count; i++)
            {
                var f = bendable[i];
                var bendFace = f.SourceFace3D as Core.FaceNodes.BendableFace;

                if (bendFace == null) continue;

                double angle = bendFace.BendingAngleRad;
                var direction = bendFace.BendDirection;

                string displayLetter;
                // The first bend of a new group takes the next letter and later bends of that
                // group reuse it; for example, groups X, Y, X give A, B, A.
                if (groupLetters.ContainsKey(bendFace.BendGroupId))
                {
                    displayLetter = groupLetters[bendFace.BendGroupId];
                }
                else
                {
                    displayLetter = GetDisplayLetter(letterIndex);
                    letterIndex++;
                    groupLetters.Add(bendFace.BendGroupId, displayLetter);
                }

                // Radians are converted to degrees and rounded to three places, so an angle of
                // Pi/2 in the first group gives "A: 90".
                string angleText = $"{displayLetter}: {Math.Round(angle * 180 / Math.PI, 3)}";
                bendAngles.Add(angleText);
                bendDescriptions.Add($"{displayLetter}: {direction}");

                // Use stored bend axis
                var bendCenter = f.BendAxis.PointAtLength(f.BendAxis.Length / 2);
                bendCenters.Add(bendCenter);
                labels.Add(displayLetter);
            }

            // Set Outputs
            DA.SetDataList(0, bendAngles);
            DA.SetDataList(1, bendDescriptions);
            DA.SetDataList(2, bendCenters);
            DA.SetDataList(3, labels);
            DA.SetDataList(4, faces);
            DA.SetDataList(5, transforms);
        }

        /// <summary>
        /// Maps a zero-based index to a label: 0 to 25 give A to Z, and later indices give two
        /// letters, so 26 gives AA and 27 gives AB (first letter 27/26-1 = 0, second 27%26 = 1).
        /// </summary>
        private string GetDisplayLetter(int index)
        {
            if (index < 26) return ((char)('A' + index)).ToString();
            else
            {
                int firstChar = (index / 26) - 1;
                int secondChar = index % 26;
                return ((char)('A' + firstChar)).ToString() + ((char)('A' + secondChar)).ToString();
            }
        }
    }
}
