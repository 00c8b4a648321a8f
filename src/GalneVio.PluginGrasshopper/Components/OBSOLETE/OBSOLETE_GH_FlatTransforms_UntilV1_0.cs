using System;
using System.Collections.Generic;
using System.Drawing;
using Common;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Unroller;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    /// <summary>
    /// Exposes the per-flange flat-layout transform produced by the unroller.
    ///
    /// Each flange gets a rigid transform that takes 3D points on its source
    /// plane to their positions in the flat layout.
    ///
    /// Bend faces are not exposed here, because their map is non-linear and
    /// a single rigid transform per bend would be incorrect.
    /// </summary>
    public class OBSOLETE_GH_FlatTransforms_UntilV1_0 : GH_Component
    {
        public OBSOLETE_GH_FlatTransforms_UntilV1_0()
            : base("Flat Transforms", "FlatT",
                "OBSOLETE — use Unroll Mapper instead, which exposes the same transforms and source planes. " +
                "Outputs the per-flange rigid transform produced by the Unroller. Bend faces are excluded " +
                "(their map is non-linear).",
                "GalneVio", "Unroller")
        {
        }

        /// <summary>
        /// Saved definitions find this component by its GUID, so changing it would stop files that
        /// still use it from loading.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("b7e2d4f1-3a5c-4e9b-8d6a-2f9c1b4e7d3a"); }
        }

        protected override Bitmap Icon
        {
            get { return Icons.Icon11Alt(); }
        }

        /// <summary>
        /// Hidden from the Grasshopper panel. The Unroll Mapper component
        /// exposes the same data. Kept loadable so legacy definitions don't break.
        /// </summary>
        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.hidden; }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Unroll Result", "UR",
                "Wire from the Unroller component's UR output.",
                GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddIntegerParameter("Face Indices", "FI",
                "Source face index for each transform — matches FaceNode.FaceIndex on the input sheet.",
                GH_ParamAccess.list);
            pManager.AddTransformParameter("Transforms", "T",
                "Rigid transform per flange that takes 3D points on the flange to their flat-layout positions.",
                GH_ParamAccess.list);
            pManager.AddPlaneParameter("Source Planes", "SP",
                "The flange's source plane in 3D — the plane the transform maps from. Useful for visualising or composing further transforms.",
                GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Obsolete — nudge users toward the Unroll Mapper replacement.
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Remark,
                "Flat Transforms is obsolete. Use the Unroll Mapper component instead — its Face Indices, " +
                "Transforms and Source Planes outputs replace this component. It still works for now, but " +
                "will be removed in a future version.");

            // GH_ObjectWrapper accepts any wired value. The "as" cast below turns anything that is
            // not an UnrollerResult into null instead of throwing.
            var inputData = new GH_ObjectWrapper();
            if (!DA.GetData(0, ref inputData)) return;

            var result = inputData.ScriptVariable() as UnrollerResult;
            if (result == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input is not an Unroller Result. Wire from an Unroller component's UR output.");
                return;
            }

            FlatMap mapper = result.Source;
            if (mapper == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "This Unroller Result has no flat mapper. Wire from the Unroller component's UR output.");
                return;
            }

            // The three lists are filled together, one entry per flange, so index i in each output
            // refers to the same face. Their order follows the enumeration of FaceTransforms.
            var faceIndices = new List<int>();
            var transforms = new List<Transform>();
            var sourcePlanes = new List<Plane>();
            foreach (var kvp in mapper.FaceTransforms)
            {
                FaceNode face = kvp.Key;
                faceIndices.Add(face.GetIndex());
                transforms.Add(kvp.Value);
                // The flange's source plane in 3D — useful as a reference frame for the transform.
                Plane pl = Plane.Unset;
                Surface surface = face.GetBrepFace();
                surface?.TryGetPlane(out pl);
                sourcePlanes.Add(pl);
            }

            // This only flags the mirrored layout. All three outputs are still set after it.
            if (result.IsMirrored)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "These transforms come from a back-side unroll — geometry is mirrored.");

            DA.SetDataList(0, faceIndices);
            DA.SetDataList(1, transforms);
            DA.SetDataList(2, sourcePlanes);
        }
    }
}
