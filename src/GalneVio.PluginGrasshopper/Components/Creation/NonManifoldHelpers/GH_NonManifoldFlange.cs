/*
 * Builds a flange surface from one edge of an input BREP. SolveInstance reads the nine inputs in
 * index order, converts the bend angle to radians if the angle input is set to degrees, looks up
 * the edge with FlangeBuilder.GetEdge, and hands it with the other values to
 * FlangeBuilder.CreateFlangeWithOffsets. Any exception from the lookup or the build becomes an
 * error message on the component, and no output is set.
 */
using System;
using System.Linq;
using Common;
using Flattening;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;

namespace GalneVio.PluginGrasshopper.Components.Creation.NonManifoldHelpers
{
	public class GH_NonManifoldFlange : GH_Component
	{
		public GH_NonManifoldFlange()
			: base("Non-Manifold Flange", "NMF",
				"Makes a flange for a surface BREP: a flat strip bent off one of its edges. "
					+ "Pick the edge by index and give a height and bend angle. Use the insets "
					+ "to keep the flange back from the edge ends, and the tapers to slope "
					+ "its ends. The output is the flange alone: join it with the input BREP "
					+ "before Non-Manifold To Sheet.",
				"GalneVio", "Creation") { }

		/// <summary>
		/// Grasshopper identifies this component by this GUID in saved definitions, so changing it
		/// stops existing documents from finding the component.
		/// </summary>
		public override Guid ComponentGuid => new Guid("081159D2-3BFE-47BA-A6D1-199CEC1D6793");
		protected override System.Drawing.Bitmap Icon => Icons.Icon06Alt();
		public override GH_Exposure Exposure => GH_Exposure.secondary;

		protected override void RegisterInputParams(GH_InputParamManager pManager)
		{
			pManager.AddBrepParameter("Brep", "B", "The surface BREP to add the flange to.", GH_ParamAccess.item);
			pManager.AddIntegerParameter("Edge Index", "EI", "Index of the edge the flange is bent off. It must be a straight, open edge, and the face next to it must be flat.", GH_ParamAccess.item);
			pManager.AddNumberParameter("Flange Height", "FH", "Height of the flange, in document units.", GH_ParamAccess.item);
			pManager.AddAngleParameter("Angle", "A", "Bend angle of the flange: 0° continues flat, 90° stands square to the base surface (default 90°).", GH_ParamAccess.item, Math.PI / 2);
			pManager.AddBooleanParameter("Flip", "F", "If true, the flange bends to the opposite side of the edge.", GH_ParamAccess.item, false);
			pManager.AddNumberParameter("Inset Start", "IS", "Inset of the flange from the edge's start, in document units. Negative extends it past the edge.", GH_ParamAccess.item, 0);
			pManager.AddNumberParameter("Inset End", "IE", "Inset of the flange from the edge's end, in document units. Negative extends it past the edge.", GH_ParamAccess.item, 0);
			pManager.AddNumberParameter("Start Taper Ratio", "STR", "Shortens the top edge of the flange at its start by this length, in document units, so that end slopes. Negative lengthens it. 0 keeps it square.", GH_ParamAccess.item, 0);
			pManager.AddNumberParameter("End Taper Ratio", "ETR", "Shortens the top edge of the flange at its end by this length, in document units, so that end slopes. Negative lengthens it. 0 keeps it square.", GH_ParamAccess.item, 0);
		}

		protected override void RegisterOutputParams(GH_OutputParamManager pManager)
		{
			pManager.AddBrepParameter("Brep", "B", "The flange surface on its own. Join it with the input BREP to feed Non-Manifold To Sheet.", GH_ParamAccess.item);
		}

		protected override void SolveInstance(IGH_DataAccess DA)
		{
			Brep brep = null;
			int edgeIndex = -1;
			double height = 0;
			double angle = Math.PI / 2;
			double insetStart = 0;
			double insetEnd = 0;
			bool flip = false;
			double startTaper = 0;
			double endTaper = 0;

			// GetData returns false when its input yields no data. The solve then ends at the
			// first such input with no output and no message of its own. The later inputs have
			// defaults, so this mostly happens when a wired source carries nothing.
			if (!DA.GetData(0, ref brep))
			{
				return;
			}
			if (!DA.GetData(1, ref edgeIndex))
			{
				return;
			}
			if (!DA.GetData(2, ref height))
			{
				return;
			}
			if (!DA.GetData(3, ref angle))
			{
				return;
			}
			if (!DA.GetData(4, ref flip))
			{
				return;
			}
			if (!DA.GetData(5, ref insetStart))
			{
				return;
			}
			if (!DA.GetData(6, ref insetEnd))
			{
				return;
			}
			if (!DA.GetData(7, ref startTaper))
			{
				return;
			}
			if (!DA.GetData(8, ref endTaper))
			{
				return;
			}

			//Convert the angle to radians when the input is set to degrees.
			if ((Params.Input[3] as Param_Number).UseDegrees)
			{
				angle = Rhino.RhinoMath.ToRadians(angle);
			}

			try
			{
				// GetEdge is inside the try so a bad index is reported the same way as a failed
				// build. The argument order is not the input order: flip is input 4 but is passed
				// after both insets. Reordering the inputs must not reorder these arguments.
				Brep outBrep = FlangeBuilder.CreateFlangeWithOffsets(FlangeBuilder.GetEdge(brep, edgeIndex), height, angle, insetStart, insetEnd, flip, startTaper, endTaper);
				DA.SetData(0, outBrep);
			}
			catch (Exception e)
			{
				// The exception text becomes the component's error balloon, and output 0 stays
				// empty for this solution.
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e.Message);
			}
		}
	}
}
