using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Common;
using Flattening;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.Contracts.Creation;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;

namespace GalneVio.PluginGrasshopper.Components.Analysis
{
	/// <summary>
	/// Does not build the model. It runs classification and relief planning only, and shows
	/// every corner with its class, its problem if it has one, and the cuts planned for it.
	/// </summary>
	public class GH_CornerPreview : GH_Component
	{
		/// <summary> The corner dots, kept for a persistent viewport display. </summary>
		private readonly List<(Point3d point, string tag, Color color)> _dots = new List<(Point3d, string, Color)>();

		public GH_CornerPreview()
		  : base("Corner Preview", "CP",
				"Shows every corner of the surface model with its class and the relief cuts "
					+ "planned for it, without converting. Use it to find the corner that "
					+ "stops Non-Manifold To Sheet, and to check the reliefs before converting. "
					+ "Takes the same inputs, and plans the cuts whether or not Corner Relief "
					+ "Options is wired in.",
				"GalneVio", "Analysis")
		{
		}

		/// <summary>
		/// Grasshopper identifies the component in saved definitions by this Guid, so it must not
		/// change.
		/// </summary>
		public override Guid ComponentGuid => new Guid("8E2F6C41-3B7D-4A95-9C18-5D0E7B2A6F43");
		protected override Bitmap Icon => Icons.Icon03();
		public override GH_Exposure Exposure => GH_Exposure.hidden;

		/// <summary>
		/// Extended with the dots, which lie outside the surface, so the preview region
		/// cannot hide them.
		/// </summary>
		public override BoundingBox ClippingBox
		{
			get
			{
				// BoundingBox is a struct. Union grows this local copy, not the base box.
				var box = base.ClippingBox;
				foreach (var dot in _dots)
				{
					box.Union(dot.point);
				}
				return box;
			}
		}

		protected override void RegisterInputParams(GH_InputParamManager pManager)
		{
			pManager.AddBrepParameter("Brep", "B", "Joined surfaces, as given to Non-Manifold To Sheet.", GH_ParamAccess.item);
			pManager.AddNumberParameter("Thickness", "T", "Material thickness, in document units.", GH_ParamAccess.item, 1.0);
			pManager.AddNumberParameter("Bend Radius", "BR", "Inner bend radius, in document units.", GH_ParamAccess.item, 1.0);
			pManager.AddBooleanParameter("Flip Offset", "FO", "Same as on Non-Manifold To Sheet. It changes which side of each bend is inside, and so the relief size.", GH_ParamAccess.item, false);
			pManager.AddGenericParameter("Corner Relief Options", "CRO", "Seams, margin, seam gap and corner radius. Empty uses the defaults with no seams.", GH_ParamAccess.item);
			// Index 4 is Corner Relief Options. When it is empty, the defaults are used below.
			pManager[4].Optional = true;
		}

		protected override void RegisterOutputParams(GH_OutputParamManager pManager)
		{
			pManager.AddPointParameter("Corners", "C", "The corner points.", GH_ParamAccess.list);
			pManager.AddTextParameter("Class", "Cl", "Per corner: Open, Seam, Flat, Overlap or Unsupported.", GH_ParamAccess.list);
			pManager.AddTextParameter("Problem", "P", "Per corner: why it cannot be cut, starting with its error code. Empty when it can.", GH_ParamAccess.list);
			pManager.AddCurveParameter("Reliefs", "R", "The relief cuts, one branch per corner, one closed curve per face cut.", GH_ParamAccess.tree);
			pManager.AddLineParameter("Seams", "S", "The seam line of each seam corner.", GH_ParamAccess.list);
		}

		/// <summary>
		/// The dots are drawn persistently, so clear the previous solution's before the new
		/// one adds its own, or stale dots would pile up.
		/// </summary>
		protected override void BeforeSolveInstance()
		{
			_dots.Clear();
			base.BeforeSolveInstance();
		}

		protected override void SolveInstance(IGH_DataAccess DA)
		{
			Brep brep = null;
			double thickness = 1;
			double radius = 1;
			bool flipOffset = false;
			GH_ObjectWrapper wrapper = null;
			// Thickness and radius have defaults, so in practice only a missing Brep stops here.
			// All outputs then stay empty, and no dots are drawn.
			if (!DA.GetData(0, ref brep) || !DA.GetData(1, ref thickness) || !DA.GetData(2, ref radius))
			{
				return;
			}
			// The return values are ignored. When nothing is read, false and null remain.
			DA.GetData(3, ref flipOffset);
			DA.GetData(4, ref wrapper);

			//Classification needs seam and margin even when reliefs are not being built.
			var options = new NonManifoldOptions
			{
				EdgeReliefOptions = new EdgeReliefOptions(),
				CornerReliefOptions = (wrapper?.ScriptVariable() as CornerReliefOptions) ?? new CornerReliefOptions()
			};

			// A Corner Relief Options input of any other type is silently replaced by the defaults
			// above.
			List<ReliefInput> plans;
			try
			{
				options.RootFace = 0;
				options.FlipOffset = flipOffset;
				plans = new BrepFlattener(brep, thickness, radius, options).BuildContourResults();
			}
			catch (Exception e)
			{
				// A failure leaves every output empty. With _dots already cleared, no dots are
				// drawn either.
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e.Message);
				return;
			}

			var reliefTree = new DataTree<Curve>();
			// Branches hang under the Reliefs target path. Element i matches the i-th corner in
			// the lists.
			var reliefPath = DA.ParameterTargetPath(3);
			for (var i = 0; i < plans.Count; i++)
			{
				reliefTree.AddRange(plans[i].Curves, reliefPath.AppendElement(i));
			}

			// Outputs 0 to 2 keep plan order, so index i refers to the same corner in each. Seams
			// is filtered and does not line up with them.
			var rows = plans.Select(c => c.Context).ToList();
			DA.SetDataList(0, rows.Select(c => c.Point()));
			DA.SetDataList(1, rows.Select(c => c.Class().ToString()));
			//Empty unless the corner cannot be cut, so the error is readable in place.
			DA.SetDataList(2, rows.Select(c => c.Problem() == null ? "" : c.Problem() + ": " + c.ProblemDetail()));
			DA.SetDataTree(3, reliefTree);
			DA.SetDataList(4, rows.Where(c => c.SeamLine() != null).Select(c => c.SeamLine().Value));

			//Colour by whether the corner can be cut: red where it cannot, green where it can.
			//The label is the error first when there is one, so the printed dot already says why.
			foreach (var c in rows)
			{
				var color = c.Problem() != null ? Color.Firebrick : Color.SeaGreen;
				// The dot shows the problem code alone, without the detail.
				_dots.Add((c.Point(), c.Problem() ?? c.Class().ToString(), color));
			}

			// Corners are counted by Problem, not by Class.
			var unsupported = rows.Count(c => c.Problem() != null);
			if (unsupported > 0)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
					unsupported + " of " + rows.Count + " corner(s) cannot be cut. See Problem.");
			}
		}

		/// <summary>
		/// Dots drawn into the Rhino viewport while the preview is enabled, one per corner:
		/// red where the corner cannot be cut, green where it can.
		/// </summary>
		/// <param name="args">Context for this method.</param>
		public override void DrawViewportWires(IGH_PreviewArgs args)
		{
			// The base draw runs even when the dots are skipped.
			base.DrawViewportWires(args);

			//Only draw if the component is visible and not locked.
			if (Hidden || Locked)
				return;

			foreach (var (point, tag, color) in _dots)
			{
				args.Display.DrawDot(point, tag, color, Color.White);
			}
		}
	}
}
