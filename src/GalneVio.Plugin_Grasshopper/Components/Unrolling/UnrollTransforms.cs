using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace GalneVio.Plugin_Grasshopper.Components.Unrolling
{
    /// <summary>
    /// Hidden component that splits an unroller result into unrolled face breps and their
    /// transforms.
    /// </summary>
    public class UnrollTransforms : GH_Component
    {
        /// <summary>
        /// Initializes a new instance of the UnrollTransforms class.
        /// </summary>
        public UnrollTransforms()
          : base("UnrollTransforms", "Nickname",
              "Description",
              "GalneVio", "Subcategory")
        {
        }


        public override System.Guid ComponentGuid => new System.Guid("0447FEA6-4421-4759-A240-190D2013C2E7");

        protected override Bitmap Icon => null;
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Unroll Result", "UR", "Unroll Result", GH_ParamAccess.item);

        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Face", "F", "Unrolled Faces", GH_ParamAccess.list);
            pManager.AddTransformParameter("Face Transform", "FT", "Face Transforms", GH_ParamAccess.list);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA"> The DA object can be used to retrieve data from input parameters and 
        /// to store data in output parameters.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_ObjectWrapper unrollResultWrapper = new();
            // With no input the component stops silently and both outputs stay empty.
            if (!DA.GetData(0, ref unrollResultWrapper))
                return;
            // The input is generic, so any value that is not an UnrollerResult, including wrapped
            // data of another type, is reported as an error.
            var unrollData = unrollResultWrapper.ScriptVariable() as Core.Unroller.UnrollerResult;
            if (unrollData == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid Unroll Result");
                return;
            }
            List<global::Common.UnrolledFace> faceResults = unrollData.Faces.Values.Select(f => f).ToList();
            // Both outputs are taken from the same list in the same order, so item i of Face
            // belongs with item i of Face Transform.
            List<Rhino.Geometry.Transform> transforms = faceResults.Select(f =>
            {
                return f.Transform;
            }).ToList();
            List<Rhino.Geometry.Brep> unrolledSurfaces = faceResults.Select(f => f.Brep).ToList();
            DA.SetDataList(0, unrolledSurfaces);
            DA.SetDataList(1, transforms);
        }
    }
}
