using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Grasshopper.Kernel;
using GalneVio.Contracts.Creation;
using GalneVio.PluginGrasshopper.Components.Creation;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    /// <summary>
    /// The pre-1.0 Non-Manifold to Sheet component, kept hidden under its original GUID. It reuses
    /// GH_NonManifoldToSheet with the shared inputs (indices 0-7), an ignored Unjoin Edges input at
    /// index 8 and the root face input at index 9.
    /// </summary>
    public class OBSOLETE_NonManifoldToSheet_UntilV1_0 : GH_NonManifoldToSheet
    {
        /// <summary>
        /// Grasshopper matches saved components by this GUID, so changing it would stop older
        /// definitions from loading this component.
        /// </summary>
        public override Guid ComponentGuid => new("3C9E1B24-7A56-4D8E-B3F1-5E7A9C2D4881");

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        /// <summary>
        /// Unjoin Edges takes index 8, so the root face moves to 9; this must match the
        /// registration order below.
        /// </summary>
        protected override int RootFaceInput => 9;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            RegisterSharedInputs(pManager);

            pManager.AddIntegerParameter("Unjoin Edges", "UE", "Removed in 1.0 and ignored. Draw these edges as Seams on Corner Relief Options.", GH_ParamAccess.list);
            pManager[8].Optional = true;

            RegisterRootFace(pManager);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var unjoinedEdges = new List<int>();
            // Warns only when edges were actually supplied; an empty or unconnected input stays
            // silent.
            if (DA.GetDataList(8, unjoinedEdges) && unjoinedEdges.Count > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Unjoin Edges is ignored since 1.0. Draw these edges as Seams on Corner Relief Options.");
            }

            // Solving continues without the edges, so index 8 has no effect on output.
            base.SolveInstance(DA);
        }
    }
}
