/*
 * Nests flat parts onto stock sheets in one of two ways. During the parallel pre-solve pass it
 * snapshots every input on the calling thread and queues Compute on a worker task; otherwise it
 * computes inline. Compute turns each part into a NestItem and each rectangle into a stock
 * NestPart, builds the rotation angles and settings, and runs NestingEngine. SetOutputs then lays
 * the used sheets side by side for preview. As it does so it fills _labels, the material and
 * thickness captions shared with ClippingBox and DrawViewportWires. BeforeSolveInstance clears
 * _labels so that each solution starts empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Nesting;
using Rhino.Display;
using Rhino.Geometry;
using GalneVio.Core.Nesting.Model;
using GalneVio.Core.Unroller;
using NestPart = Nesting.NestPart;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    /// <summary>
    /// Nests flat parts onto stock sheets: true outlines, a gap that follows
    /// material thickness, fixed rotation steps, and multiple sheet sizes.
    /// Quick greedy mode, or opt in to deep optimization of part order and
    /// rotation within a time budget.
    /// </summary>
    public class OBSOLETE_GhNester_UntilV1_0_Outputs
        : GH_TaskCapableComponent<OBSOLETE_GhNester_UntilV1_0_Outputs.NestSolveResult>
    {
        /// <summary>
        /// Holds one caption per labelled sheet as anchor plane, text and text height. SetOutputs
        /// adds to it, ClippingBox and DrawViewportWires read it, and BeforeSolveInstance empties
        /// it.
        /// </summary>
        private readonly List<(Plane, string, double)> _labels =
            new List<(Plane Plane, string Text, double Height)>();

        public OBSOLETE_GhNester_UntilV1_0_Outputs()
            : base("Nest Parts", "Nest",
                "Nests flat parts onto stock sheets with minimal waste. " +
                "Parts pack against their true outlines (concave shapes interlock), " +
                "honor a spacing gap derived from the material thickness (or an " +
                "override), and rotate in fixed steps. Parts of different thickness " +
                "are automatically nested onto separate sheets. When parts don't fit " +
                "on one sheet, additional sheets are opened; parts that fit on no " +
                "sheet are reported as unplaced.",
                "GalneVio", "Nesting")
        {
        }

        public override Guid ComponentGuid => new Guid("2F7C1A64-9D3E-4B85-A0C6-5E42B98D7F10");
        protected override Bitmap Icon => Icons.Icon13Alt();
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        /// <summary>
        /// Text is not part of the base preview geometry, so each label's rough extent is added to
        /// the box to keep it from being clipped.
        /// </summary>
        public override BoundingBox ClippingBox
        {
            get
            {
                var box = base.ClippingBox;
                foreach (var (pl, text, height) in _labels)
                {
                    box.Union(pl.Origin);
                    // Estimates the text extent as 0.8 × height per character wide and 1.5 ×
                    // height downward. For example, a 12-character label at height 75 reaches 720
                    // units right and 112.5 units below its anchor.
                    box.Union(pl.Origin + new Vector3d(text.Length * height * 0.8, -height * 1.5, 0));
                }

                return box;
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Parts", "P",
                "Parts to nest: Unroll Results (from the Unroller component) or " +
                "closed planar curves in the XY plane.",
                GH_ParamAccess.list);
            pManager.AddIntegerParameter("Quantities", "Q",
                "How many copies of each part to place. One value per part, or a " +
                "single value for all (default 1).",
                GH_ParamAccess.list);
            pManager.AddRectangleParameter("Sheets", "S",
                "Available stock sheet sizes as rectangles. Multiple sizes allowed. " +
                "When a new sheet is opened, remnants come first (see R), then the " +
                "smallest size that fits.",
                GH_ParamAccess.list);
            pManager.AddIntegerParameter("Sheet Quantities", "SQ",
                "Sheets available per stock size. One value per sheet rectangle; 0 " +
                "or negative means unlimited (default unlimited).",
                GH_ParamAccess.list);
            pManager.AddBooleanParameter("Remnants", "R",
                "Marks a sheet size as leftover scrap you already have, rather than " +
                "fresh stock you would buy. Sheets marked true get used up before " +
                "any standard stock, so odd offcuts leave the rack instead of " +
                "sitting there. Useful when an offcut is larger than a standard " +
                "size, since otherwise the smaller standard sheet gets opened " +
                "first. One value per sheet rectangle (default false).",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Gap", "G",
                "Gap between part outlines, in document units. Leave unset to " +
                "derive it automatically from the material thickness (thicker " +
                "material → wider gap).",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("Margin", "M",
                "Usable-area inset from the sheet edge, in document units. " +
                "Defaults to the Gap value.",
                GH_ParamAccess.item);
            pManager.AddIntegerParameter("Rotation Steps", "RS",
                "Number of rotation steps to try per part: 8 = 45° steps (default), " +
                "4 = 90° steps, 1 = no rotation.",
                GH_ParamAccess.item, 8);
            pManager.AddNumberParameter("Rotation Offset", "RO",
                "Angle in degrees added to every rotation step, so parts sit the " +
                "way you want them rather than however the nester found them. Set " +
                "Rotation Steps to 1 and this to 90 to pin every part at 90°. " +
                "Angles are measured from the part's straightened pose, not from " +
                "its incoming orientation (default 0).",
                GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Min Hole Area", "MHA",
                "Holes smaller than this area are ignored by the nesting logic " +
                "(they are still cut). Larger values speed up nesting of parts " +
                "with many small holes (default 100).",
                GH_ParamAccess.item, 100.0);
            pManager.AddBooleanParameter("Optimize", "Opt",
                "Deep optimize: searches part order and rotations with a genetic " +
                "algorithm for the given time budget. Better yield, slower. " +
                "Off = quick greedy mode (default).",
                GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Time Budget", "TB",
                "Time budget for deep optimization in seconds, per material/" +
                "thickness group (default 10). Ignored in quick mode.",
                GH_ParamAccess.item, 10.0);
            pManager.AddBooleanParameter("Separate Parts", "Sep",
                "Keep each part type on its own sheets: copies of a part may " +
                "share a sheet, but two different parts never do. Easier " +
                "sorting at the machine, lower yield (default false).",
                GH_ParamAccess.item, false);

            // Quantities, sheet quantities, remnants, gap and margin may be left empty. Parts and
            // sheets stay required, and the other inputs fall back to their registered defaults.
            pManager[1].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
            pManager[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Outlines", "O",
                "Placed part outlines (incl. holes), one branch per sheet. Sheets " +
                "are laid out side by side for preview.",
                GH_ParamAccess.tree);
            pManager.AddRectangleParameter("Sheet Frames", "F",
                "The outline of every sheet used, in the same preview layout.",
                GH_ParamAccess.list);
            pManager.AddPlaneParameter("Placements", "PL",
                "Placement plane per placed part, one branch per sheet. Orient the " +
                "source geometry from World XY onto this plane.",
                GH_ParamAccess.tree);
            pManager.AddTextParameter("Info", "I",
                "Job summary: sheets used, yield, unplaced parts.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Unplaced", "U",
                "Parts that could not be placed, with the reason. Empty when " +
                "everything fits.",
                GH_ParamAccess.list);
            pManager.AddGenericParameter("Result", "Res",
                "The full nesting result object (sheets, placements, source curves, " +
                "sheet size/gauge) in true sheet-local coordinates, for downstream " +
                "CNC/machine-file tooling.",
                GH_ParamAccess.item);
        }

        /// <summary>
        /// Follows the task-capable two-pass pattern. The pre-solve pass queues one task per
        /// iteration, and the second pass collects its result. If no queued result exists, the same
        /// work runs synchronously.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (InPreSolve)
            {
                var inputs = GatherInputs(DA);
                if (inputs == null)
                {
                    // A null entry keeps the task list aligned with solve iterations when inputs
                    // are missing, so later iterations still pick up their own results.
                    TaskList.Add(null);
                    return;
                }

                TaskList.Add(Task.Run(() => Compute(inputs, CancelToken), CancelToken));
                return;
            }

            // GetSolveResults returns false when the component is not running tasks. Inputs are
            // then read again and computed without cancellation.
            if (!GetSolveResults(DA, out NestSolveResult result))
            {
                var inputs = GatherInputs(DA);
                if (inputs == null)
                    return;

                result = Compute(inputs, CancellationToken.None);
            }

            if (result?.Result == null)
                return;

            // Warnings are collected in the result and raised here, on the solve thread, rather
            // than from inside the worker task.
            foreach (var warning in result.Warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);

            SetOutputs(DA, result.Result);
        }

        /// <summary>
        /// Returns null after adding a warning when parts or sheets are missing, and that null
        /// stops the solve.
        /// </summary>
        private Inputs GatherInputs(IGH_DataAccess DA)
        {
            var parts = new List<IGH_Goo>();
            if (!DA.GetDataList(0, parts) || parts.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No parts provided.");
                return null;
            }

            var sheets = new List<Rectangle3d>();
            if (!DA.GetDataList(2, sheets) || sheets.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No stock sheets provided.");
                return null;
            }

            var quantities = new List<int>();
            DA.GetDataList(1, quantities);
            var sheetQuantities = new List<int>();
            DA.GetDataList(3, sheetQuantities);
            var remnants = new List<bool>();
            DA.GetDataList(4, remnants);

            // NaN marks gap and margin as unset. A gap or margin that is unset or NaN becomes
            // null, which leaves the settings to derive the value.
            double spacingIn = double.NaN;
            bool spacingSet = DA.GetData(5, ref spacingIn);
            double marginIn = double.NaN;
            bool marginSet = DA.GetData(6, ref marginIn);
            int rotationSteps = 8;
            DA.GetData(7, ref rotationSteps);
            double rotationOffsetDeg = 0.0;
            DA.GetData(8, ref rotationOffsetDeg);
            double minHoleAreaIn = 100.0;
            DA.GetData(9, ref minHoleAreaIn);
            bool optimize = false;
            DA.GetData(10, ref optimize);
            double budgetSecondsIn = 10.0;
            DA.GetData(11, ref budgetSecondsIn);
            bool separateParts = false;
            DA.GetData(12, ref separateParts);

            // Grasshopper curve wrappers are unwrapped to Rhino curves, and other goo is passed on
            // as its script value. Null items are dropped, so Quantities is matched by position in
            // this filtered list.
            var partObjects = new List<object>();
            foreach (var goo in parts)
            {
                if (goo is GH_Curve ghCurve)
                    partObjects.Add(ghCurve.Value);
                else if (goo != null)
                    partObjects.Add(goo.ScriptVariable());
            }

            // Clamps the inputs: rotation steps to at least 1, minimum hole area to at least 0 and
            // the time budget to at least 0.5 s. A NaN rotation offset becomes 0.
            return new Inputs
            {
                Parts = partObjects,
                Quantities = quantities,
                Sheets = sheets,
                SheetQuantities = sheetQuantities,
                Remnants = remnants,
                Spacing = spacingSet && !double.IsNaN(spacingIn) ? spacingIn : (double?)null,
                Margin = marginSet && !double.IsNaN(marginIn) ? marginIn : (double?)null,
                RotationSteps = Math.Max(1, rotationSteps),
                RotationOffsetDeg = double.IsNaN(rotationOffsetDeg) ? 0.0 : rotationOffsetDeg,
                PolygonTolerance = NestSettings.DefaultPolygonTolerance(),
                MinHoleArea = Math.Max(0, minHoleAreaIn),
                Optimize = optimize,
                BudgetSeconds = Math.Max(0.5, budgetSecondsIn),
                SeparateParts = separateParts,
            };
        }

        /// <summary>
        /// Static and free of component state, so it can run on a worker task. Each part is named
        /// P{i} by its position in the input list. An input that is neither an unroll result nor a
        /// curve throws.
        /// </summary>
        private static NestSolveResult Compute(Inputs inputs, CancellationToken cancellation)
        {
            var solveResult = new NestSolveResult();

            var parts = new List<NestItem>();
            for (int i = 0; i < inputs.Parts.Count; i++)
            {
                int qty = ResolveQuantity(inputs.Quantities, i);
                NestItem part;
                switch (inputs.Parts[i])
                {
                    case UnrollerResult unrollResult:
                        part = PartFactory.FromUnrollerResult(unrollResult, $"P{i}",
                            inputs.PolygonTolerance, inputs.MinHoleArea);
                        break;
                    case Curve curve:
                        part = PartFactory.FromOuterCurves(new[] { curve }, $"P{i}",
                            inputs.PolygonTolerance, inputs.MinHoleArea);
                        break;
                    default:
                        throw new ArgumentException($"Part {i}: expected an Unroll Result or a closed curve, got " +
                            (inputs.Parts[i]?.GetType().Name ?? "null") + ".");
                }

                part.Quantity = qty;
                parts.Add(part);
            }

            var sheets = new List<NestPart>();
            for (int i = 0; i < inputs.Sheets.Count; i++)
            {
                var size = inputs.Sheets[i];
                var sheet = new NestPart(size.Width, size.Height);
                sheet.Quantity(ResolveSheetQuantity(inputs.SheetQuantities, i));
                // A sheet with no matching Remnants entry counts as standard stock.
                sheet.IsRemnant(i < inputs.Remnants.Count && inputs.Remnants[i]);
                sheets.Add(sheet);
            }

            // Step i is rotationOffset + 360·i/steps.
            double[] angles = new double[inputs.RotationSteps];
            // For example, 4 steps with a 10° offset give 10°, 100°, 190° and 280°, while 1 step
            // gives the offset alone.
            for (int i = 0; i < inputs.RotationSteps; i++)
                angles[i] = inputs.RotationOffsetDeg + 360.0 * i / inputs.RotationSteps;

            var options = new NestSettings();
            options.DefaultSpacing = inputs.Spacing;
            options.SheetMargin = inputs.Margin;
            options.RotationAngles = angles;
            options.PolygonTolerance = inputs.PolygonTolerance;
            options.MinHoleArea = inputs.MinHoleArea;
            options.Mode = inputs.Optimize ? NestMode.Deep : NestMode.Quick;
            // Seconds are turned into whole milliseconds. The default 10 s gives 10000 ms, and the
            // 0.5 s floor gives 500 ms.
            options.TimeBudgetMs = (int)(inputs.BudgetSeconds * 1000.0);
            options.SeparateParts = inputs.SeparateParts;

            solveResult.Result = new NestingEngine(null).Nest(parts, sheets, options, cancellation);

            // The warning counts copies, not entries. Unplaced entries with counts 3 and 1 report
            // "4 part(s)".
            if (solveResult.Result.UnplacedList().Count > 0)
            {
                solveResult.Warnings.Add(
                    $"{solveResult.Result.UnplacedList().Sum(unplaced => unplaced.Count)} part(s) could not be " +
                    "placed. See the Unplaced output.");
            }

            return solveResult;
        }

        /// <summary>
        /// An empty list gives 1 for every part, and a single value applies to all parts. A list
        /// shorter than the parts repeats its last value: with [2, 5], part 3 gets 5. Results below
        /// 1 are raised to 1.
        /// </summary>
        private static int ResolveQuantity(List<int> quantities, int index)
        {
            if (quantities == null || quantities.Count == 0)
                return 1;

            int qty = quantities.Count == 1 ? quantities[0] : quantities[Math.Min(index, quantities.Count - 1)];
            return Math.Max(1, qty);
        }

        /// <summary>
        /// Null means unlimited. It is returned when the index has no entry or the entry is 0 or
        /// negative, and is never padded from other entries.
        /// </summary>
        private static int? ResolveSheetQuantity(List<int> quantities, int index)
        {
            if (quantities == null || index >= quantities.Count || quantities[index] <= 0)
                return null;

            return quantities[index];
        }

        /// <summary>
        /// Sheet-local placements are moved along X so that each used sheet sits beside the
        /// previous one with a gap of 10% of its width. The Result output stays in the untouched
        /// sheet-local coordinates.
        /// </summary>
        private void SetOutputs(IGH_DataAccess DA, NestingResult result)
        {
            var outlineTree = new GH_Structure<GH_Curve>();
            var placementTree = new GH_Structure<GH_Plane>();
            var frames = new List<Rectangle3d>();

            double cursorX = 0.0;
            for (int s = 0; s < result.SheetList().Count; s++)
            {
                var sheet = result.SheetList()[s];
                var path = new GH_Path(s);
                // Composed as offset * sheet transform, so the placement's own transform applies
                // first and the preview shift second.
                var offset = Transform.Translation(cursorX, 0, 0);

                frames.Add(new Rectangle3d(new Plane(new Point3d(cursorX, 0, 0), Vector3d.ZAxis),
                    sheet.GetStock().Width(), sheet.GetStock().Height()));

                var label = SheetLabel(sheet);
                if (label != null)
                {
                    // The text height is 2.5% of the sheet's longer side, and the anchor sits 0.6
                    // heights below the frame. A 3000 × 1500 sheet gets height 75, anchored at y =
                    // -45.
                    double height = Math.Max(sheet.GetStock().Width(), sheet.GetStock().Height()) * 0.025;
                    var point = new Point3d(cursorX, -height * 0.6, 0);
                    _labels.Add((new Plane(point, Vector3d.XAxis, Vector3d.YAxis), label, height));
                }

                foreach (var placement in sheet.GetPlacements())
                {
                    var transform = offset * placement.GetSheetTransform();

                    foreach (var curve in placement.GetPart().Curves)
                    {
                        // Each curve is duplicated before it is transformed, so the part curves
                        // held in the result keep their original coordinates.
                        var copy = curve.DuplicateCurve();
                        copy.Transform(transform);
                        outlineTree.Append(new GH_Curve(copy), path);
                    }

                    // World XY carried through the same transform gives the plane that maps source
                    // geometry onto its preview placement.
                    var plane = Plane.WorldXY;
                    plane.Transform(transform);
                    placementTree.Append(new GH_Plane(plane), path);
                }

                // With widths 2000 and 1000, sheets start at x = 0, 2200 and 3300.
                cursorX += sheet.GetStock().Width() * 1.1;
            }

            DA.SetDataTree(0, outlineTree);
            DA.SetDataList(1, frames);
            DA.SetDataTree(2, placementTree);
            DA.SetData(3, result.BuildReport());
            DA.SetDataList(4, result.UnplacedList().Select(unplaced => unplaced.ToString()));
            DA.SetData(5, result);
        }

        /// <summary>
        /// Reads the label from the first placed part only, and returns null for an empty sheet.
        /// Material is trimmed, and thickness is shown only when positive, with up to two decimals.
        /// Results look like "Steel  t = 1.5", "Steel" or "t = 2".
        /// </summary>
        private static string SheetLabel(NestedSheet sheet)
        {
            if (sheet.GetPlacements().Count == 0)
                return null;

            var part = sheet.GetPlacements()[0].GetPart();
            string material = string.IsNullOrWhiteSpace(part.Material) ? null : part.Material.Trim();
            string thicknessText = part.Thickness > 0 ? string.Format("t = {0:0.##}", part.Thickness) : null;

            if (material != null && thicknessText != null)
                return material + "  " + thicknessText;

            return material ?? thicknessText;
        }

        /// <summary>
        /// Clearing here, before any iteration runs, stops labels from earlier solutions from
        /// piling up. It also means each iteration within one solution adds its own labels.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            _labels.Clear();
            base.BeforeSolveInstance();
        }

        /// <summary>
        /// Labels are skipped when the component is hidden or locked. Each Text3d is disposed right
        /// after drawing.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);

            if (Hidden || Locked)
                return;

            foreach (var (pl, text, height) in _labels)
            {
                var label = new Text3d(text, pl, height)
                {
                    HorizontalAlignment = Rhino.DocObjects.TextHorizontalAlignment.Left,
                    VerticalAlignment = Rhino.DocObjects.TextVerticalAlignment.Top
                };

                using (label)
                {
                    args.Display.Draw3dText(label, args.WireColour);
                }
            }
        }

        /// <summary>
        /// Carries the nesting result and its warnings from the worker task back to SolveInstance.
        /// </summary>
        public class NestSolveResult
        {
            public NestingResult Result;
            public List<string> Warnings = new List<string>();
        }

        /// <summary>
        /// Holds a snapshot of already validated and clamped inputs, so Compute never touches
        /// IGH_DataAccess.
        /// </summary>
        private sealed class Inputs
        {
            public List<Rectangle3d> Sheets;
            public List<int> SheetQuantities;
            public List<int> Quantities;
            public List<object> Parts;
            public List<bool> Remnants;
            public double? Spacing;
            public double? Margin;
            public int RotationSteps;
            public double RotationOffsetDeg;
            public double PolygonTolerance;
            public double MinHoleArea;
            public bool Optimize;
            public double BudgetSeconds;
            public bool SeparateParts;
        }
    }
}
