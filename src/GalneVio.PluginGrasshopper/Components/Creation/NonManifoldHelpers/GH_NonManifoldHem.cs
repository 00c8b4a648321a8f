/*
 * Builds hem surfaces from one edge of an input BREP. SolveInstance reads seven inputs in index
 * order and stops silently at the first that yields no data. It finds the edge with
 * FlangeBuilder.GetEdge and passes it with height, gap, insets and flip to
 * FlangeBuilder.CreateHem. Any exception from either call is shown as an error on the component,
 * and no output is set.
 */
using System;
using Common;
using Flattening;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace GalneVio.PluginGrasshopper.Components.Creation.NonManifoldHelpers
{
	public class GH_NonManifoldHem : GH_Component
	{
		public GH_NonManifoldHem()
			: base("Non-Manifold Hem", "NMH",
				"Makes a hem for a surface BREP: an edge folded back on itself to stiffen "
					+ "or round it off. Pick the edge by index and set the fold height and "
					+ "the gap between the two layers. The output is the hem alone: join it "
					+ "with the input BREP before Non-Manifold To Sheet, and add the Hem Gap "
					+ "to its Hem Detection Widths.",
				"GalneVio", "Creation") { }

		/// <summary>
		/// Grasshopper identifies the component by this GUID in saved definitions, so it must stay
		/// fixed.
		/// </summary>
		public override Guid ComponentGuid => new Guid("5138B75C-C638-4B4F-B029-157FAA1342CB");
		protected override System.Drawing.Bitmap Icon => Icons.Icon07();
		public override GH_Exposure Exposure => GH_Exposure.secondary;

		protected override void RegisterInputParams(GH_InputParamManager pManager)
		{
			pManager.AddBrepParameter("Brep", "B", "The surface BREP to add the hem to.", GH_ParamAccess.item);
			pManager.AddIntegerParameter("Edge Index", "EI", "Index of the edge to fold into a hem. It must be a straight, open edge, and the face next to it must be flat.", GH_ParamAccess.item);
			pManager.AddNumberParameter("Hem Height", "HH", "How far the hem folds back, in document units.", GH_ParamAccess.item);
			pManager.AddNumberParameter("Hem Gap", "HG", "Distance between the base surface and the folded-back surface, in document units. When the thickness grows into the hem, Non-Manifold To Sheet needs it to be more than twice the thickness.", GH_ParamAccess.item);
			pManager.AddNumberParameter("Inset Start", "IS", "Inset of the hem from the edge's start, in document units. Negative extends it past the edge.", GH_ParamAccess.item, 0);
			pManager.AddNumberParameter("Inset End", "IE", "Inset of the hem from the edge's end, in document units. Negative extends it past the edge.", GH_ParamAccess.item, 0);
			pManager.AddBooleanParameter("Flip", "F", "If true, the hem folds to the opposite side of the edge.", GH_ParamAccess.item, false);
		}

		protected override void RegisterOutputParams(GH_OutputParamManager pManager)
		{
			pManager.AddBrepParameter("Brep", "B", "The hem surfaces on their own. Join them with the input BREP to feed Non-Manifold To Sheet.", GH_ParamAccess.item);
		}

		protected override void SolveInstance(IGH_DataAccess DA)
		{
			Brep brep = null;
			int edgeIndex = -1;
			double height = 0;
			double gap = 0;
			double insetStart = 0;
			double insetEnd = 0;
			bool flip = false;

			// A false return means that input produced no data. Inputs 4 to 6 have defaults, so
			// they fail only when wired to an empty source.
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
			if (!DA.GetData(3, ref gap))
			{
				return;
			}
			if (!DA.GetData(4, ref insetStart))
			{
				return;
			}
			if (!DA.GetData(5, ref insetEnd))
			{
				return;
			}
			if (!DA.GetData(6, ref flip))
			{
				return;
			}

			try
			{
				// GetEdge runs inside the try so an edge-index failure is reported like a build
				// failure. Here the arguments follow the input order, indexes 2 to 6, with flip
				// last.
				Brep outBrep = FlangeBuilder.CreateHem(FlangeBuilder.GetEdge(brep, edgeIndex), height, gap, insetStart, insetEnd, flip);
				DA.SetData(0, outBrep);
			}
			catch (Exception e)
			{
				// The message is shown as the component's error, and the Brep output is left
				// unset.
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e.Message);
			}
		}
	}
}
