/*
 * Turns Grasshopper part and stock trees into one nesting job, runs the nesting engine, and
 * publishes the layout on trees that follow each part's incoming branch path. GatherInputs reads
 * and checks every input on the UI thread and records the part paths in _partPaths. Compute is
 * static and touches no component state: it builds the parts, warnings, remarks and settings, so
 * it can run on a background task. SetOutputs turns the NestingResult into curves, frames,
 * transforms and sheet indices, and relies on _partPaths to rebuild the output paths. Sheet labels
 * are collected into _labels during SetOutputs, cleared in BeforeSolveInstance, and then bounded
 * and drawn by the viewport overrides.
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
using Grasshopper.Kernel.Types;
using Nesting;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using GalneVio.Core.Nesting.Model;
using GalneVio.Core.Unroller;
using GalneVio.PluginGrasshopper.Components.Params;
using NestPart = Nesting.NestPart;

namespace GalneVio.PluginGrasshopper.Components.Nesting
{
    /// <summary>
    /// Grasshopper component: nests one or more flat parts onto stock sheets.
    /// Takes part outlines (Unroll Result or closed curves), the stock and a handful of
    /// engine knobs, and outputs the placed curves, sheet frames, transforms and a text summary.
    /// Solves on a background task when the component runs in parallel.
    /// </summary>
    public class GhNester : GH_TaskCapableComponent<GhNester.NestSolveResult>
    {
        /// <summary>
        /// Branch path of each non-null part, in the flattened order GatherInputs reads them. Entry
        /// i belongs to the part whose SourceIndex is i, which is how SourcePathOf puts outputs
        /// back on their incoming paths.
        /// </summary>
        private List<GH_Path> _partPaths;

        // Sheet labels drawn in the viewport: location, text and text height.
        private readonly List<(Plane Location, string Text, double Height)> _labels =
            new List<(Plane Location, string Text, double Height)>();

        /// <summary>One solved inputs + outputs packet, carried from PreSolve to SolveInstance.</summary>
        public class NestSolveResult
        {
            /// <summary>
            /// Null means there is nothing to publish: SolveInstance then sets no outputs and
            /// raises none of the collected messages.
            /// </summary>
            public NestingResult Result;
            /// <summary>
            /// Raised as Warning runtime messages in SolveInstance, in the order they were added.
            /// </summary>
            public List<string> Warnings = new List<string>();

            /// <summary>
            /// Neutral notes: what the component did, with nothing wrong in it.
            /// </summary>
            public List<string> Remarks = new List<string>();
        }

        /// <summary>
        /// Every input of the component, read once and handed to the computation.
        /// </summary>
        private sealed class Inputs
        {
            /// <summary>
            /// Unwrapped part values, each either a Curve or the plain value behind the goo.
            /// Compute accepts only UnrollerResult and Curve here and throws on anything else.
            /// </summary>
            public List<object> Parts;
            /// <summary>
            /// Runs parallel to Parts: entry i is the branch that part i came in on.
            /// </summary>
            public List<GH_Path> PartPaths;
            /// <summary>
            /// The flattened Quantities tree. It is empty when the input is unset, and then each
            /// part keeps its own quantity.
            /// </summary>
            public List<int> Quantities;
            public List<NestPart> Stock;
            /// <summary>
            /// Null when Gap is unset or NaN, so the engine's automatic gap applies.
            /// </summary>
            public double? Spacing;
            /// <summary>
            /// Null when Margin is unset or NaN.
            /// </summary>
            public double? Margin;
            /// <summary>
            /// Always at least 1, so the angle step in Compute never divides by zero.
            /// </summary>
            public int RotationSteps;
            public double RotationOffsetDeg;
            public double PolygonTolerance;
            public double MinHoleArea;
            public bool Optimize;
            /// <summary>
            /// Always at least 0.5. Compute turns it into whole milliseconds.
            /// </summary>
            public double BudgetSeconds;
            public bool SeparateParts;
            public bool RespectGrain;
            public bool AllowFlip;
        }

        /// <summary>Input index of Respect Grain.</summary>
        private const int RespectGrainIndex = 11;

        /// <summary>Input index of Allow Flip.</summary>
        private const int AllowFlipIndex = 12;

        /// <summary>
        /// Name, nickname, description, category and subcategory, as shown on the Grasshopper
        /// toolbar.
        /// </summary>
        public GhNester()
            : base(
                "Nest Parts",
                "Nest",
                "Nests flat parts onto stock sheets with minimal waste. Parts pack against their true " +
                "outlines (concave shapes interlock), keep a gap between each other, and rotate in " +
                "fixed steps. Parts of different material or thickness go onto separate sheets. When " +
                "parts don't fit on one sheet, more sheets are opened. Parts that fit on no sheet are " +
                "listed on Unplaced.",
                "GalneVio",
                "Nesting")
        {
        }

        /// <summary>
        /// Identifies the component in saved definitions. Changing it would stop existing files
        /// from finding this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B170E51C-9311-4FEA-9A00-81AA570B2F3B");

        protected override Bitmap Icon => Icons.Icon13Alt();

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public override BoundingBox ClippingBox
        {
            // Example: a label "t = 3" with height 50 adds its origin and a point 5 × 50 × 0.8 =
            // 200 to the right and 75 below it. That is enough to cover the text width and its
            // top-aligned drop below the origin.
            get
            {
                var box = base.ClippingBox;

                // The base box knows nothing about the sheet labels, so each label's
                // approximate footprint is added to it.
                foreach (var (plane, text, height) in _labels)
                {
                    box.Union(plane.Origin);
                    box.Union(plane.Origin + new Vector3d(text.Length * height * 0.8, -height * 1.5, 0));
                }

                return box;
            }
        }

        // Subclasses override these to drop an input.

        /// <summary>False when this component has no Respect Grain input of its own.</summary>
        protected virtual bool HasRespectGrain => true;

        /// <summary>False when this component has no Allow Flip input of its own.</summary>
        protected virtual bool HasAllowFlip => true;

        /// <summary>
        /// Input indices follow registration order: 0 parts, 1 stock, 2 quantities, 3 gap, 4
        /// margin, 5 steps, 6 offset, 7 hole area, 8 optimize, 9 budget, 10 separate. Respect Grain
        /// is 11 and Allow Flip 12 when both exist; without Respect Grain, Allow Flip moves down to
        /// 11, which GatherInputs mirrors.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "Unroll Result", "UR",
                "Parts to nest: Unroll Results (from the Unroller component) or closed planar curves " +
                "in the XY plane. Each curve is one part without holes, and has no thickness, so it " +
                "only goes onto stock with Thickness 0. A tree is nested as one job, not one job per " +
                "branch: every part shares the same stock, and the branch a part came in on is reported back on Part Path.",
                GH_ParamAccess.tree);
            pManager.AddGenericParameter(
                "Stock", "S",
                "The sheets you can cut from. Use Sheet Stock to describe each one with its size, " +
                "thickness, count and remnant flag; a plain rectangle also works and is treated as " +
                "unlimited stock of any thickness and material.",
                GH_ParamAccess.tree);
            pManager.AddIntegerParameter(
                "Quantities", "Q",
                "How many copies of each part to place. One value per part, or a single value for all. " +
                "Matched to Unroll Result in flattened order; a shorter list repeats its last value. " +
                "Leave unset to use the Quantity set with Sheet Properties (1 if none is set).",
                GH_ParamAccess.tree);
            pManager.AddNumberParameter(
                "Gap", "G",
                "Gap between part outlines, in document units. Leave unset for an automatic gap of " +
                "1.2 x thickness, at least 2 mm. A Spacing set with Sheet Properties wins over this value.",
                GH_ParamAccess.item);
            pManager.AddNumberParameter(
                "Margin", "M",
                "Unusable border along the sheet edge, in document units. Leave unset to use the Gap value. " +
                "A Margin set on Sheet Stock wins over this value.",
                GH_ParamAccess.item);
            pManager.AddIntegerParameter(
                "Rotation Steps", "RS",
                "Number of rotation steps to try per part, spread evenly over 360°: " +
                "8 = 45° steps (default), 4 = 90° steps, 1 = no rotation.",
                GH_ParamAccess.item, 8);
            pManager.AddNumberParameter(
                "Rotation Offset", "RO",
                "Angle in degrees added to every rotation step, so parts sit the way you want them " +
                "rather than however the nester found them. Set Rotation Steps to 1 and this to 90 " +
                "to pin every part at 90°. Angles are measured from the part's straightened pose " +
                "(its tightest bounding box squared to the sheet), not from its incoming orientation " +
                "(default 0).",
                GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter(
                "Min Hole Area", "MHA",
                "Holes smaller than this area, in square document units, are left out of the part area " +
                "used for sorting and yield. They are still cut. Larger values can speed up parts with " +
                "many small holes. Parts are never nested inside holes. Leave unset for 100 mm², converted " +
                "to document units.",
                GH_ParamAccess.item);
            pManager.AddBooleanParameter(
                "Optimize", "Opt",
                "Deep optimize: keeps trying other part orders and rotations until the Time Budget runs " +
                "out, and keeps the best layout. Better yield, slower. Off = one quick pass (default).",
                GH_ParamAccess.item, false);
            pManager.AddNumberParameter(
                "Time Budget", "TB",
                "Time for deep optimization in seconds (default 10, minimum 0.5). Spent once per material " +
                "and thickness group, or once per part when Separate Parts is on, so the total can be longer. " +
                "Ignored when Optimize is off.",
                GH_ParamAccess.item, 10.0);
            pManager.AddBooleanParameter(
                "Separate Parts", "Sep",
                "Keep each part type on its own sheets: copies of a part may share a sheet, but two different " +
                "parts never do. Easier sorting at the machine, lower yield (default false).",
                GH_ParamAccess.item, false);
            if (HasRespectGrain)
            {
                pManager.AddBooleanParameter(
                    "Respect Grain", "RG",
                    "Lay each Unroll Result with its grain along the stock grain, which runs along X (the sheet " +
                    "width). The part may still turn 180°. Rotation Steps and Rotation Offset are ignored for " +
                    "these parts. Closed curves have no grain and rotate as usual (default false).",
                    GH_ParamAccess.item, false);
            }
            if (HasAllowFlip)
            {
                pManager.AddBooleanParameter(
                    "Allow Flip", "AF",
                    "Also try each part mirrored, which can fit more on a sheet. A mirrored part is cut face " +
                    "down, so leave this off for brushed, film-coated or otherwise one-sided stock. Parts with a " +
                    "different finish on each side (set on Sheet Properties) are never mirrored (default false).",
                    GH_ParamAccess.item, false);
            }

            // Quantities, Gap, Margin and Min Hole Area may be left unset.
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[7].Optional = true;
        }

        /// <summary>
        /// SetOutputs writes the outputs by index 0 to 6, so this registration order must match it.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter(
                "Outlines", "O",
                "Placed part curves in the preview layout. Each part comes back on the path it went in on, " +
                "with one extra level for the copy: a part at {0;3} wanted three times comes back as " +
                "{0;3;0}, {0;3;1} and {0;3;2}. The first curve in a branch is the silhouette, the rest are " +
                "its holes. Transform and On Sheet share these paths.",
                GH_ParamAccess.tree);
            pManager.AddRectangleParameter(
                "Sheet Frames", "F",
                "The outline of every sheet used, in the same preview layout. One branch per sheet, at path " +
                "{sheet}. Use the On Sheet output to tell which parts are on which.",
                GH_ParamAccess.tree);
            pManager.AddTransformParameter(
                "Transform", "X",
                "The transform that takes each part from its incoming position to its placed position, on the " +
                "same path as Outlines. Feed it and your own geometry into Transform to move anything the " +
                "outlines leave behind: a solid, a marking line drawn on the flat, drill points, tags. " +
                "For Orient, transform a World XY plane by it.",
                GH_ParamAccess.tree);
            pManager.AddIntegerParameter(
                "On Sheet", "OS",
                "Which sheet each placed copy landed on, on the same path as Outlines. The number is the " +
                "branch index of Sheet Frames, so this is the map from your parts to the sheets they were " +
                "nested onto.",
                GH_ParamAccess.tree);
            pManager.AddTextParameter(
                "Info", "I",
                "Job summary: sheets used, yield, and a line per sheet with its size, material, thickness, " +
                "part count and yield, then any parts not placed.",
                GH_ParamAccess.item);
            pManager.AddTextParameter(
                "Unplaced", "U",
                "Parts that could not be placed, with the reason. Empty when everything fits.",
                GH_ParamAccess.list);
            pManager.AddGenericParameter(
                "Result", "Res",
                "The full nesting result (sheets, placements, part curves, sheet size and thickness), " +
                "in each sheet's own coordinates with its lower-left corner at the origin. For " +
                "downstream CNC or machine-file tools.",
                GH_ParamAccess.item);
        }

        /// <summary>
        /// When Grasshopper solves in parallel this runs in two passes. In PreSolve each iteration
        /// gathers its inputs and queues Compute as a task. In the second pass GetSolveResults
        /// hands back that iteration's result. When no task result is available, the inputs are
        /// gathered again and computed here on the UI thread.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (InPreSolve)
            {
                var inputs = GatherInputs(DA);
                if (inputs == null)
                {
                    // A null entry is still queued so that later iterations keep their place in
                    // TaskList when results are collected.
                    TaskList.Add(null);
                    return;
                }

                // The inputs are read on the UI thread first. Only Compute runs on the task, and
                // it receives the component's cancel token.
                TaskList.Add(Task.Run(() => Compute(inputs, CancelToken), CancelToken));
                return;
            }

            if (!GetSolveResults(DA, out NestSolveResult solveResult))
            {
                var inputs = GatherInputs(DA);
                if (inputs == null)
                {
                    return;
                }
                // No cancellation token here, so a synchronous solve runs until the engine
                // returns.
                solveResult = Compute(inputs, CancellationToken.None);
            }

            // A null covers both an iteration that was skipped and a computation that produced no
            // result.
            if (solveResult?.Result == null)
            {
                return;
            }

            foreach (var warning in solveResult.Warnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
            }

            foreach (var remark in solveResult.Remarks)
            {
                // Blank-level messages show the remarks without putting the component into a
                // warning state.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, remark);
            }

            SetOutputs(DA, solveResult.Result);
        }

        /// <summary>
        /// Warns when the parts come in more than one thickness while limited stock
        /// without a thickness of its own is shared between them, so the thickness
        /// nested first can use it up.
        /// </summary>
        private static void WarnOnWildcardStock(List<NestItem> parts, List<NestPart> stock, List<string> warnings)
        {
            // Only positive thicknesses count, so curve parts with thickness 0 never trigger this
            // warning.
            var thicknesses = parts
                .Select(p => p.Thickness)
                .Where(t => t > 0.0)
                .Distinct()
                .OrderBy(t => t)
                .ToList();

            if (thicknesses.Count < 2)
            {
                // Either no thickness logic at all (plain jigs) or nothing for the wildcard to land on.
                return;
            }

            // A sheet counts as a shared wildcard when it has no thickness but has a set Quantity;
            // unlimited wildcard stock cannot run out. Example: parts at thicknesses 3 and 6, plus
            // one such sheet with Quantity 4, produce "Mixed thicknesses (3, 6) ...".
            if (stock.Count(s => s.Thickness() <= 0.0 && s.Quantity().HasValue) == 0)
            {
                // No limited sheet without a thickness; nothing is left to race over.
                return;
            }

            warnings.Add(
                $"Mixed thicknesses ({string.Join(", ", thicknesses.Select(t => t.ToString("0.##")))}) with " +
                "limited stock that has no thickness set: all thicknesses draw from the same sheets, so the " +
                "thickness nested first can use them up. Set Thickness on Sheet Stock to reserve sheets for " +
                "each thickness.");
        }

        /// <summary>
        /// Flattens any item type of a Grasshopper tree into one list, skipping nulls.
        /// </summary>
        private static List<T> FlattenTree<T>(GH_Structure<T> tree)
            where T : IGH_Goo
        {
            var result = new List<T>();
            // A null tree gives an empty list, which callers read as no values.
            if (tree == null)
            {
                return result;
            }

            // Branch paths are dropped here. GatherInputs walks the parts tree with its own loop
            // because it needs those paths.
            foreach (var branch in tree.Branches)
            {
                foreach (var item in branch)
                {
                    if (item != null)
                    {
                        result.Add(item);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads and sanity-checks every input. Returns null, after reporting why,
        /// when the inputs cannot be nested.
        /// </summary>
        private Inputs GatherInputs(IGH_DataAccess DA)
        {
            // Each early null return comes after a runtime message, and stops this iteration with
            // no outputs.
            if (!DA.GetDataTree(0, out GH_Structure<IGH_Goo> partsTree) || partsTree.IsEmpty)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No parts provided.");
                return null;
            }

            if (!DA.GetDataTree(1, out GH_Structure<IGH_Goo> stockTree) || stockTree.IsEmpty)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No stock provided.");
                return null;
            }

            // Part quantities are optional: when the tree is left blank each part takes
            // the Quantity set with Sheet Properties, falling back to 1.
            DA.GetDataTree(2, out GH_Structure<GH_Integer> quantityTree);

            // Parts and their paths are collected side by side, and nulls are skipped in both
            // lists together, so index i in each list refers to the same part.
            var partParams = new List<IGH_Goo>();
            var pathParams = new List<GH_Path>();
            for (int b = 0; b < partsTree.Branches.Count; b++)
            {
                var path = partsTree.Paths[b];
                foreach (var goo in partsTree.Branches[b])
                {
                    if (goo != null)
                    {
                        partParams.Add(goo);
                        pathParams.Add(path);
                    }
                }
            }
            // Reached when the tree was not empty but every item in it was null.
            if (partParams.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No parts provided.");
                return null;
            }

            // Each stock item must cast to Sheet Stock. A single item that fails both casts stops
            // the whole solve with an error; it is not skipped.
            var stock = new List<NestPart>();
            foreach (var goo in FlattenTree(stockTree))
            {
                var stockGoo = new GH_SheetStock();
                if (!stockGoo.CastFrom(goo) || stockGoo.Value == null)
                {
                    // Try again with the plain value the goo wraps.
                    var scripted = goo?.ScriptVariable();
                    if (scripted == null || !stockGoo.CastFrom(scripted) || stockGoo.Value == null)
                    {
                        AddRuntimeMessage(
                            GH_RuntimeMessageLevel.Error,
                            "Stock must be Sheet Stock objects, rectangles, or closed curves.");
                        return null;
                    }
                }
                stock.Add(stockGoo.Value);
            }
            // Reached when the stock tree held only nulls.
            if (stock.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No stock provided.");
                return null;
            }

            // An unset Quantities tree yields an empty list here, which Compute reads as "use each
            // part's own quantity".
            var quantities = FlattenTree(quantityTree).Select(q => q.Value).ToList();

            // NaN marks an unset value. The GetData result is kept as well, so an unwired optional
            // input is told apart from a wired one.
            double gapValue = double.NaN;
            bool hasGap = DA.GetData(3, ref gapValue);

            double marginValue = double.NaN;
            bool hasMargin = DA.GetData(4, ref marginValue);

            // These defaults match the registered defaults, so an input that is not read behaves
            // like one left at its default.
            int stepsValue = 8;
            DA.GetData(5, ref stepsValue);

            double angleValue = 0.0;
            DA.GetData(6, ref angleValue);

            double holeAreaValue = NestSettings.DefaultMinHoleArea;
            DA.GetData(7, ref holeAreaValue);

            bool optimize = false;
            DA.GetData(8, ref optimize);

            double budgetValue = 10.0;
            DA.GetData(9, ref budgetValue);

            bool separateParts = false;
            DA.GetData(10, ref separateParts);

            bool respectGrain = false;
            if (HasRespectGrain)
            {
                DA.GetData(RespectGrainIndex, ref respectGrain);
            }

            bool allowFlip = false;
            if (HasAllowFlip)
            {
                // Without Respect Grain, Allow Flip is registered one slot earlier, at index 11.
                DA.GetData(HasRespectGrain ? AllowFlipIndex : AllowFlipIndex - 1, ref allowFlip);
            }

            var parts = new List<object>();
            foreach (var goo in partParams)
            {
                // Curves are taken out of their goo directly. Any other goo yields its plain value
                // through ScriptVariable, and Compute checks the type of that value.
                parts.Add(goo is GH_Curve curveGoo ? curveGoo.Value : goo.ScriptVariable());
            }

            // Kept on the component for SourcePathOf, which SetOutputs calls once Compute has
            // finished.
            _partPaths = pathParams;

            // A NaN Rotation Offset becomes 0. Rotation Steps, Min Hole Area and Time Budget are
            // clamped to at least 1, 0 and 0.5 seconds.
            var inputs = new Inputs
            {
                Parts = parts,
                PartPaths = pathParams,
                Quantities = quantities,
                Stock = stock,
                Spacing = hasGap && !double.IsNaN(gapValue) ? gapValue : (double?)null,
                Margin = hasMargin && !double.IsNaN(marginValue) ? marginValue : (double?)null,
                RotationSteps = Math.Max(1, stepsValue),
                RotationOffsetDeg = double.IsNaN(angleValue) ? 0.0 : angleValue,
                PolygonTolerance = NestSettings.DefaultPolygonTolerance(),
                MinHoleArea = Math.Max(0.0, holeAreaValue),
                Optimize = optimize,
                BudgetSeconds = Math.Max(0.5, budgetValue),
                SeparateParts = separateParts,
                RespectGrain = respectGrain,
                AllowFlip = allowFlip,
            };

            return inputs;
        }

        /// <summary>
        /// Runs the nester and collects everything it has to say about the job.
        /// Pure computation: safe to call from the background task solve uses.
        /// </summary>
        private static NestSolveResult Compute(Inputs inputs, CancellationToken cancellation)
        {
            var solveResult = new NestSolveResult();

            // One NestItem per incoming part, in flattened order, so list position, i and
            // SourceIndex all agree.
            var parts = new List<NestItem>();
            // Counts the closed-curve parts. It is read only when Respect Grain is on, because
            // these parts cannot follow a grain.
            int grainFor = 0;
            for (int i = 0; i < inputs.Parts.Count; i++)
            {
                NestItem p;
                if (inputs.Parts[i] is UnrollerResult unroll)
                {
                    // The part id is "P" plus the flattened index, for example P0 or P7.
                    p = PartFactory.FromUnrollerResult(unroll, $"P{i}", inputs.PolygonTolerance, inputs.MinHoleArea);
                    if (inputs.RespectGrain)
                    {
                        // A problem with the part's grain direction is reported, not swallowed.
                        var grain = GrainDirection.FromResult(unroll);
                        p.Grain = grain.Direction;
                        if (grain.Warning != null)
                        {
                            solveResult.Warnings.Add($"Part {i}: {grain.Warning}");
                        }
                    }
                }
                else if (inputs.Parts[i] is Curve curve)
                {
                    // A curve becomes a part with one outline and no holes.
                    p = PartFactory.FromOuterCurves(new[] { curve }, $"P{i}", inputs.PolygonTolerance, inputs.MinHoleArea);
                    grainFor++;
                }
                else
                {
                    throw new ArgumentException(
                        $"Part {i}: expected an Unroll Result or a closed curve, got " +
                        $"{inputs.Parts[i]?.GetType().Name ?? "nothing"}.");
                }

                // Wired Quantities replace every part's own quantity. Otherwise only a part whose
                // own quantity is below 1 is raised to 1.
                if (inputs.Quantities.Count > 0)
                {
                    p.Quantity = ResolveQuantity(inputs.Quantities, i);
                }
                else if (p.Quantity < 1)
                {
                    p.Quantity = 1;
                }
                // SourceIndex links each placement back to _partPaths, and it is the key
                // SetOutputs uses to number copies.
                p.SourceIndex = i;
                // A text copy of the incoming path, stored on the part itself next to SourceIndex.
                p.SourcePath = i < inputs.PartPaths.Count ? inputs.PartPaths[i].ToString() : string.Empty;

                parts.Add(p);
            }

            var stock = inputs.Stock;
            WarnOnWildcardStock(parts, stock, solveResult.Warnings);

            if (inputs.RespectGrain && grainFor > 0)
            {
                solveResult.Warnings.Add(
                    $"{grainFor} closed curve part(s) have no grain and were rotated freely. " +
                    "Wire Unroll Results to have their grain respected.");
            }

            // Counted on every solve but reported only when Allow Flip is on, because only then
            // would mirroring have been tried.
            int twoSided = parts.Count(p => p.HasSideFinish);
            if (inputs.AllowFlip && twoSided > 0)
            {
                solveResult.Remarks.Add(
                    $"{twoSided} part(s) have a different finish on each side and were not mirrored, " +
                    "so the finish stays on the side it was set for.");
            }

            // Example: 8 steps with offset 0 give 0, 45, 90 … 315. 4 steps with offset 10 give 10,
            // 100, 190, 280. 1 step with offset 90 gives only 90.
            double[] angles = new double[inputs.RotationSteps];
            for (int i = 0; i < inputs.RotationSteps; i++)
            {
                angles[i] = inputs.RotationOffsetDeg + 360.0 * i / inputs.RotationSteps;
            }

            // Example: a 10 s budget becomes TimeBudgetMs 10000, and the 0.5 s minimum becomes
            // 500.
            var options = new NestSettings
            {
                DefaultSpacing = inputs.Spacing,
                SheetMargin = inputs.Margin,
                RotationAngles = angles,
                PolygonTolerance = inputs.PolygonTolerance,
                MinHoleArea = inputs.MinHoleArea,
                Mode = inputs.Optimize ? NestMode.Deep : NestMode.Quick,
                TimeBudgetMs = (int)(inputs.BudgetSeconds * 1000.0),
                SeparateParts = inputs.SeparateParts,
                RespectGrain = inputs.RespectGrain,
                AllowMirroring = inputs.AllowFlip,
            };

            // The engine receives the cancel token from SolveInstance: the component's token on a
            // task, or CancellationToken.None in a synchronous solve.
            var result = new NestingEngine(null).Nest(parts, stock, options, cancellation);

            // The counts are summed because one unplaced entry can stand for several copies. For
            // example, entries with counts 3 and 1 are reported as 4 parts.
            if (result.UnplacedList().Count > 0)
            {
                int unplacedCount = result.UnplacedList().Sum(u => u.Count);
                solveResult.Warnings.Add($"{unplacedCount} part(s) could not be placed. See the Unplaced output.");
            }

            solveResult.Result = result;
            return solveResult;
        }

        /// <summary>
        /// Resolves how many copies of part <paramref name="index"/> to place: a single
        /// quantity applies to every part, otherwise parts are matched in order and a
        /// shorter list repeats its last value. Missing or non-positive numbers place one.
        /// </summary>
        private static int ResolveQuantity(List<int> quantities, int index)
        {
            // Example: [2, 5] gives 2 for part 0 and 5 for part 1 and every later part. [4] gives
            // 4 for every part. [0] or [-3] gives 1.
            if (quantities == null || quantities.Count == 0)
            {
                return 1;
            }

            int raw = quantities.Count == 1
                ? quantities[0]
                : quantities[Math.Min(index, quantities.Count - 1)];

            return Math.Max(1, raw);
        }

        /// <summary>
        /// Reads a per-sheet thickness from a list. A missing, negative or NaN value
        /// is read as 0.
        /// </summary>
        private static double ResolveSheetThickness(List<double> thicknesses, int index)
        {
            // Example: [3, NaN] gives 3 for index 0, 0 for index 1, and 0 for index 5.
            if (thicknesses == null || index >= thicknesses.Count)
            {
                return 0.0;
            }

            double value = thicknesses[index];
            return !double.IsNaN(value) && value >= 0.0 ? value : 0.0;
        }

        /// <summary>Publishes the computed layout on the component's seven outputs.</summary>
        private void SetOutputs(IGH_DataAccess DA, NestingResult result)
        {
            // Outlines, Transform and On Sheet share per-copy paths. Sheet Frames uses one branch
            // per sheet instead.
            var sheetFrames = new GH_Structure<GH_Rectangle>();
            var partCurves = new GH_Structure<GH_Curve>();
            var partTransforms = new GH_Structure<GH_Transform>();
            var partSheets = new GH_Structure<GH_Integer>();

            // Sheets are laid out side by side along X, each with a text label below it.
            var xOffsets = result.ComputeSheetOffsets();
            // Each frame is a Width × Height rectangle with its lower-left corner at (xOffset, 0).
            // It is placed in branch {s}.
            for (int s = 0; s < result.SheetList().Count; s++)
            {
                var sheet = result.SheetList()[s];
                double xOffset = xOffsets[s];

                sheetFrames.Append(
                    new GH_Rectangle(new Rectangle3d(
                        new Plane(new Point3d(xOffset, 0.0, 0.0), Vector3d.ZAxis),
                        sheet.GetStock().Width(),
                        sheet.GetStock().Height())),
                    new GH_Path(s));

                string label = SheetLabel(sheet);
                // Sheets with neither material nor thickness get no label. Example: a 2500 × 1250
                // sheet gets text height 62.5 at y = -37.5, and the text hangs down from that
                // point because DrawViewportWires aligns it to the top.
                if (label != null)
                {
                    // Text scales with the longer side of the stock.
                    double textHeight = Math.Max(sheet.GetStock().Width(), sheet.GetStock().Height()) * 0.025;

                    // Just below the lower-left corner of the sheet.
                    var origin = new Point3d(xOffset, -textHeight * 0.6, 0.0);
                    var location = new Plane(origin, Vector3d.XAxis, Vector3d.YAxis);

                    // Labels pile up across solve iterations until BeforeSolveInstance clears
                    // them.
                    _labels.Add((location, label, textHeight));
                }
            }

            // Copies of the same part are numbered in the order they were placed.
            var copyCounts = new Dictionary<int, int>();
            // Example: a part at {0;3} placed three times yields paths {0;3;0}, {0;3;1} and
            // {0;3;2}, numbered in placement order.
            foreach (var placement in result.EnumeratePlacements())
            {
                var item = placement.Item;
                var sourcePath = SourcePathOf(item);
                if (!copyCounts.TryGetValue(item.SourceIndex, out int copyIndex))
                {
                    copyIndex = 0;
                }
                copyCounts[item.SourceIndex] = copyIndex + 1;

                var path = sourcePath.AppendElement(copyIndex);
                var transform = placement.PlacementTransform;
                foreach (var curve in item.Curves)
                {
                    // Each curve is duplicated before it is transformed, so the part's own curves
                    // stay where they are.
                    var duplicate = curve.DuplicateCurve();
                    duplicate.Transform(transform);
                    partCurves.Append(new GH_Curve(duplicate), path);
                }

                // One transform and one sheet index per placed copy, on the same path as that
                // copy's curves.
                partTransforms.Append(new GH_Transform(transform), path);
                partSheets.Append(new GH_Integer(placement.SheetIndex), path);
            }

            DA.SetDataTree(0, partCurves);
            DA.SetDataTree(1, sheetFrames);
            DA.SetDataTree(2, partTransforms);
            DA.SetDataTree(3, partSheets);
            DA.SetData(4, result.BuildReport());
            DA.SetDataList(5, result.UnplacedList().Select(u => u.ToString()));
            // Result is passed whole. Unlike outputs 0 to 3, its coordinates are per sheet rather
            // than in the side-by-side preview layout.
            DA.SetData(6, result);
        }

        /// <summary>
        /// Where a placed part's curves come from, for the "Outlines" branch path. Falls
        /// back to a path made from the part index when no path was recorded.
        /// </summary>
        private GH_Path SourcePathOf(NestItem part)
        {
            // Example: SourceIndex -1 falls back to {0}. SourceIndex 7 with only five recorded
            // paths falls back to {7}.
            if (_partPaths != null && part.SourceIndex >= 0 && part.SourceIndex < _partPaths.Count)
            {
                return _partPaths[part.SourceIndex];
            }
            return new GH_Path(Math.Max(0, part.SourceIndex));
        }

        /// <summary>The text a <see cref="_labels"/> entry draws: material and thickness.</summary>
        private static string SheetLabel(NestedSheet sheet)
        {
            // Example: material "Steel" with thickness 3 gives "Steel  t = 3", and thickness 1.5
            // with no material gives "t = 1.5". With neither, the result is null and no label is
            // drawn.
            string material = string.IsNullOrWhiteSpace(sheet.Material) ? null : sheet.Material;
            string thickness = sheet.GetThickness() > 0.0
                ? $"t = {sheet.GetThickness():0.##}"
                : null;
            return material is null
                ? thickness
                : thickness is null ? material : $"{material}  {thickness}";
        }

        protected override void BeforeSolveInstance()
        {
            // Labels are cleared before the base call, once per solve, before any iteration's
            // SetOutputs adds to them.
            _labels.Clear();

            base.BeforeSolveInstance();
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);

            // Labels follow the component's own preview state, so a hidden or locked component
            // draws none of them.
            if (Hidden || Locked)
            {
                return;
            }

            foreach (var (location, text, height) in _labels)
            {
                var label = new Text3d(text, location, height)
                {
                    HorizontalAlignment = TextHorizontalAlignment.Left,
                    VerticalAlignment = TextVerticalAlignment.Top
                };
                // Text3d is disposable, and the using block releases each label right after it is
                // drawn, on every redraw.
                using (label)
                {
                    args.Display.Draw3dText(label, args.WireColour);
                }
            }
        }
    }
}
