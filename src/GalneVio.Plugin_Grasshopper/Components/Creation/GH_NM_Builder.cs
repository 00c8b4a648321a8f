/*
 * Declares a hidden Grasshopper component whose inputs are a base Brep, a thickness and a bend
 * radius (both defaulting to 1.0), two independent flip flags, relief options and a list of
 * features.
 */
using Grasshopper.Kernel;
using System;
using Grasshopper.Kernel.Types;

namespace GalneVio.Plugin_Grasshopper.Components.Creation
{
    public class GH_NM_Builder : GH_Component
    {
        /// <summary>
        /// Hidden exposure keeps the component off the toolbar panels.
        /// </summary>
        public override GH_Exposure Exposure { get; } = GH_Exposure.hidden;

        public GH_NM_Builder() : base("GH_NM_Builder", "NICKNAME", "DESCRIPTION", "GalneVio", "SUBCATEGORY") { }
        protected override System.Drawing.Bitmap Icon => null;
        public override Guid ComponentGuid => new Guid("A40F34ED-C76F-4BE7-949E-2E500ACC2D24");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Base", "B", "The base brep to create the sheet from", GH_ParamAccess.item);
            // Thickness and bend radius each fall back to 1.0 when unconnected, so only the base
            // Brep must be supplied among the typed inputs.
            pManager.AddNumberParameter("Thickness", "ST", "Sheet thickness to be used for the conversion. This value is used to determine the sheet  properties and is essential for accurate topology graph generation.", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Bend Radius", "BR", "Bend radius to be used for the conversion. This value is used to determine the bend properties and is essential for accurate topology graph generation.", GH_ParamAccess.item, 1.0);
            // Flip Offset and Flip Bend Direction are separate flags, so each direction can be
            // reversed without touching the other.
            pManager.AddBooleanParameter("Flip Offset", "FO", "If true, reverses the offset direction when generating the sheet. It does not affect the bend direction", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Flip Bend Direction", "FBD", "If true, reverses the bend direction when generating the sheet. It does not affect the offset direction", GH_ParamAccess.item, false);
            // Relief Options and Features are generic parameters, so objects of any type are
            // accepted at this level.
            pManager.AddGenericParameter("Relief Options", "RO", "Options for creating bend relief slots. This parameter allows you to specify the type of relief slot to be created during the conversion process.", GH_ParamAccess.item);
            pManager.AddGenericParameter("Features", "F", "Sheet Features", GH_ParamAccess.list);
            // Indices 5 and 6 are Relief Options and Features, the only inputs allowed to stay
            // unconnected; the number and boolean inputs use their defaults instead.
            pManager[5].Optional = true;
            pManager[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
        }
    }
}
