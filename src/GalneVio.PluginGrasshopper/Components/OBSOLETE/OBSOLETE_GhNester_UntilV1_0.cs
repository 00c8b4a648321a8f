/*
 * Runs a Grasshopper component that nests flat parts, given as Unroller results or closed curves,
 * onto rectangular stock sheets and previews the result. Inputs are read into an Inputs snapshot
 * on the UI thread. Compute then turns that snapshot into nest items, stock sheets and
 * NestSettings and runs NestingEngine, on a background task when the component runs with tasks or
 * inline otherwise. SetOutputs lays the sheets out side by side for preview and fills the outputs.
 * It also records one text label per sheet in _labels, which ClippingBox and DrawViewportWires
 * read and BeforeSolveInstance clears before every solution.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Nesting;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using GalneVio.Core.Nesting.Model;
using GalneVio.Core.Unroller;
using NestPart = Nesting.NestPart;
using NestPlacement = Nesting.NestPlacement;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    /// <summary>
    /// Nests flat parts onto stock sheets. The component is a thin shell:
    /// marshal inputs, run a <see cref="NestSettings"/> solve off the
    /// UI thread (the GA deep optimizer can take seconds), push results.
    /// </summary>
    public class OBSOLETE_GhNester_UntilV1_0 : GH_TaskCapableComponent<OBSOLETE_GhNester_UntilV1_0.NestSolveResult>
    {
        /// <summary>Per-instance dimension labels drawn in world space.</summary>
        private readonly List<(Plane anchor, string text, double height)> _labels =
            new List<(Plane anchor, string text, double height)>();

        /// <summary>
        /// Registers the component's display name, nickname, description, and the "GalneVio" tab
        /// with its "Nesting" panel.
        /// </summary>
        public OBSOLETE_GhNester_UntilV1_0()
            : base(
                "Nest Parts",
                "Nest",
                "Nests flat parts onto stock sheets with minimal waste. Parts pack against their true outlines (concave shapes interlock), honor a spacing gap derived from the material thickness (or an override), and rotate in fixed steps. Parts of different thickness are automatically nested onto separate sheets. When parts don't fit on one sheet, additional sheets are opened; parts that fit on no sheet are reported as unplaced.",
                "GalneVio",
                "Nesting" ) { }

        /// <summary>
        /// Grasshopper identifies saved instances by this GUID, so changing it would stop existing
        /// definitions from resolving to this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid( "8B4F0E73-5A91-4C2E-B7D4-31F8A6590DE2" );

        protected override Bitmap Icon => Icons.Icon13Alt();

        /// <summary>
        /// Hidden exposure keeps the component off the toolbar, while documents that already
        /// contain it still load.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        /// <summary>
        /// Enlarges the preview bounds so the viewport does not clip the sheet labels. Each label's
        /// extent is estimated from its character count, not measured. For example, a 12-character
        /// label at height 25 reaches 12 × 25 × 0.8 = 240 to the right and 37.5 below its anchor.
        /// </summary>
        public override BoundingBox ClippingBox
        {
            get
            {
                BoundingBox box = base.ClippingBox;
                foreach ( var (anchor, text, height) in _labels )
                {
                    box.Union( anchor.Origin );
                    box.Union( anchor.Origin + new Vector3d( text.Length * height * 0.8, -height * 1.5, 0 ) );
                }
                return box;
            }
        }

        /// <summary>
        /// Inputs are read by position in GatherInputs (0 Parts through 11 Separate Parts), so this
        /// registration order must stay in step with those indices.
        /// </summary>
        protected override void RegisterInputParams( GH_InputParamManager pManager )
        {
            pManager.AddGenericParameter(
                "Parts",
                "P",
                "Parts to nest: Unroll Results (from the Unroller component) or closed planar curves in the XY plane.",
                GH_ParamAccess.list );
            pManager.AddIntegerParameter(
                "Quantities",
                "Q",
                "How many copies of each part to place. One value per part, or a single value for all (default 1).",
                GH_ParamAccess.list );
            pManager.AddRectangleParameter(
                "Sheets",
                "S",
                "Available stock sheet sizes as rectangles. Multiple sizes allowed. When a new sheet is opened, remnants come first (see R), then the smallest size that fits.",
                GH_ParamAccess.list );
            pManager.AddIntegerParameter(
                "Sheet Quantities",
                "SQ",
                "Sheets available per stock size. One value per sheet rectangle; 0 or negative means unlimited (default unlimited).",
                GH_ParamAccess.list );
            pManager.AddBooleanParameter(
                "Remnants",
                "R",
                "Marks a sheet size as leftover scrap you already have, rather than fresh stock you would buy. Sheets marked true get used up before any standard stock, so odd offcuts leave the rack instead of sitting there. Useful when an offcut is larger than a standard size, since otherwise the smaller standard sheet gets opened first. One value per sheet rectangle (default false).",
                GH_ParamAccess.list );
            pManager.AddNumberParameter(
                "Gap",
                "G",
                "Gap between part outlines, in document units. Leave unset to derive it automatically from the material thickness (thicker material → wider gap).",
                GH_ParamAccess.item );
            pManager.AddNumberParameter(
                "Margin",
                "M",
                "Usable-area inset from the sheet edge, in document units. Defaults to the Gap value.",
                GH_ParamAccess.item );
            pManager.AddIntegerParameter(
                "Rotation Steps",
                "RS",
                "Number of rotation steps to try per part: 8 = 45° steps (default), 4 = 90° steps, 1 = no rotation.",
                GH_ParamAccess.item,
                8 );
            pManager.AddNumberParameter(
                "Min Hole Area",
                "MHA",
                "Holes smaller than this area are ignored by the nesting logic (they are still cut). Larger values speed up nesting of parts with many small holes (default 100).",
                GH_ParamAccess.item,
                100 );
            pManager.AddBooleanParameter(
                "Optimize",
                "Opt",
                "Deep optimize: searches part order and rotations with a genetic algorithm for the given time budget. Better yield, slower. Off = quick greedy mode (default).",
                GH_ParamAccess.item,
                false );
            pManager.AddNumberParameter(
                "Time Budget",
                "TB",
                "Time budget for deep optimization in seconds, per material/thickness group (default 10). Ignored in quick mode.",
                GH_ParamAccess.item,
                10 );
            pManager.AddBooleanParameter(
                "Separate Parts",
                "Sep",
                "Keep each part type on its own sheets: copies of a part may share a sheet, but two different parts never do. Easier sorting at the machine, lower yield (default false).",
                GH_ParamAccess.item,
                false );

            // Parts (0) and Sheets (2) stay required. The indices made optional here have no
            // default value, while inputs 7 to 11 carry defaults and need no flag.
            pManager[1].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
            pManager[6].Optional = true;
        }

        /// <summary>
        /// SetOutputs writes outputs by index: 0 outlines, 1 frames, 2 placements, 3 info, 4
        /// unplaced, 5 result object. The order here must match.
        /// </summary>
        protected override void RegisterOutputParams( GH_OutputParamManager pManager )
        {
            pManager.AddCurveParameter(
                "Outlines",
                "O",
                "Placed part outlines (incl. holes), one branch per sheet. Sheets are laid out side by side for preview.",
                GH_ParamAccess.tree );
            pManager.AddRectangleParameter(
                "Sheet Frames",
                "F",
                "The outline of every sheet used, in the same preview layout.",
                GH_ParamAccess.list );
            pManager.AddPlaneParameter(
                "Placements",
                "PL",
                "Placement plane per placed part, one branch per sheet. Orient the source geometry from World XY onto this plane.",
                GH_ParamAccess.tree );
            pManager.AddTextParameter(
                "Info",
                "I",
                "Job summary: sheets used, yield, unplaced parts.",
                GH_ParamAccess.item );
            pManager.AddTextParameter(
                "Unplaced",
                "U",
                "Parts that could not be placed, with the reason. Empty when everything fits.",
                GH_ParamAccess.list );
            pManager.AddGenericParameter(
                "Result",
                "Res",
                "The full nesting result object (sheets, placements, source curves, sheet size/gauge) in true sheet-local coordinates, for downstream CNC/machine-file tooling.",
                GH_ParamAccess.item );
        }

        /// <summary>
        /// In the pre-solve pass, inputs are gathered on the UI thread and a task per iteration is
        /// queued. In the second pass, the finished result is fetched and written out.
        /// </summary>
        protected override void SolveInstance( IGH_DataAccess DA )
        {
            if ( InPreSolve )
            {
                Inputs inputs = GatherInputs( DA );
                if ( inputs == null )
                {
                    // A null placeholder keeps one TaskList entry per iteration, so later results
                    // stay matched to their iterations.
                    TaskList.Add( null );
                    return;
                }
                // The task receives the immutable Inputs snapshot, so the worker never touches the
                // data access object.
                TaskList.Add( Task.Run( () => Compute( inputs, CancelToken ), CancelToken ) );
                return;
            }

            // When no task result is available, the inputs are gathered again and the nest runs
            // synchronously, without cancellation.
            if ( !GetSolveResults( DA, out NestSolveResult result ) )
            {
                Inputs inputs = GatherInputs( DA );
                if ( inputs == null )
                {
                    return;
                }
                result = Compute( inputs, CancellationToken.None );
            }

            // Skips all outputs when there is no nesting result, for example after GatherInputs
            // returned null.
            if ( result?.Result == null )
            {
                return;
            }
            // Warnings are collected in the result during Compute and reported here rather than
            // from the worker.
            foreach ( string warning in result.Warnings )
            {
                AddRuntimeMessage( GH_RuntimeMessageLevel.Warning, warning );
            }
            SetOutputs( DA, result.Result );
        }

        /// <summary>
        /// Returns null, after adding a warning, when Parts or Sheets is empty. Every other value
        /// is first set to its default, so an input left unset keeps that default.
        /// </summary>
        private Inputs GatherInputs( IGH_DataAccess DA )
        {
            var parts = new List<IGH_Goo>();
            if ( !DA.GetDataList( 0, parts ) || parts.Count == 0 )
            {
                AddRuntimeMessage( GH_RuntimeMessageLevel.Warning, "No parts provided." );
                return null;
            }
            var sheets = new List<Rectangle3d>();
            if ( !DA.GetDataList( 2, sheets ) || sheets.Count == 0 )
            {
                AddRuntimeMessage( GH_RuntimeMessageLevel.Warning, "No stock sheets provided." );
                return null;
            }
            var quantities = new List<int>();
            DA.GetDataList( 1, quantities );
            var sheetQuantities = new List<int>();
            DA.GetDataList( 3, sheetQuantities );
            var remnants = new List<bool>();
            DA.GetDataList( 4, remnants );
            // NaN starts both values, and only a successfully read, non-NaN value survives.
            // Otherwise the setting becomes null, which lets NestSettings derive the gap or
            // margin.
            double spacing = double.NaN;
            bool hasSpacing = DA.GetData( 5, ref spacing );
            double margin = double.NaN;
            bool hasMargin = DA.GetData( 6, ref margin );
            int rotationSteps = 8;
            DA.GetData( 7, ref rotationSteps );
            double minHoleArea = 100;
            DA.GetData( 8, ref minHoleArea );
            bool optimize = false;
            DA.GetData( 9, ref optimize );
            double budgetSeconds = 10;
            DA.GetData( 10, ref budgetSeconds );
            bool separateParts = false;
            DA.GetData( 11, ref separateParts );

            // unwrap GH geometry wrappers into Unroller results / curves at solve time,
            // while still on the UI thread
            var sources = new List<object>();
            // Null entries are dropped. Curve wrappers are unwrapped to Rhino curves, and every
            // other wrapper is passed on as its ScriptVariable, so that Compute can switch on
            // UnrollerResult or Curve.
            foreach ( IGH_Goo goo in parts )
            {
                switch ( goo )
                {
                    case null:
                        continue;
                    case GH_Curve curve:
                        sources.Add( curve.Value );
                        break;
                    default:
                        sources.Add( goo.ScriptVariable() );
                        break;
                }
            }

            // Values are clamped here. A Rotation Steps of 0 becomes 1, a negative Min Hole Area
            // becomes 0, and a 0.2 s budget becomes 0.5 s.
            return new Inputs
            {
                Parts = sources,
                Quantities = quantities,
                Sheets = sheets,
                SheetQuantities = sheetQuantities,
                Remnants = remnants,
                Spacing = hasSpacing && !double.IsNaN( spacing ) ? spacing : (double?)null,
                Margin = hasMargin && !double.IsNaN( margin ) ? margin : (double?)null,
                RotationSteps = Math.Max( 1, rotationSteps ),
                PolygonTolerance = NestSettings.DefaultPolygonTolerance(),
                MinHoleArea = Math.Max( 0, minHoleArea ),
                Optimize = optimize,
                BudgetSeconds = Math.Max( 0.5, budgetSeconds ),
                SeparateParts = separateParts
            };
        }

        /// <summary>
        /// Runs without touching Grasshopper state, so it can execute on a worker thread. Each part
        /// gets the id "P" plus its index, and any source that is neither an UnrollerResult nor a
        /// Curve throws ArgumentException.
        /// </summary>
        private static NestSolveResult Compute( Inputs inputs, CancellationToken cancellation )
        {
            var result = new NestSolveResult();

            var parts = new List<NestItem>();
            for ( int i = 0; i < inputs.Parts.Count; i++ )
            {
                // The quantity is resolved by position in the Parts list, so the Quantities list
                // follows that same order.
                int quantity = ResolveQuantity( inputs.Quantities, i );
                NestItem part;
                switch ( inputs.Parts[ i ] )
                {
                    case UnrollerResult unroll:
                        part = PartFactory.FromUnrollerResult( unroll, $"P{i}", inputs.PolygonTolerance, inputs.MinHoleArea );
                        break;
                    case Curve curve:
                        part = PartFactory.FromOuterCurves( new[] { curve }, $"P{i}", inputs.PolygonTolerance, inputs.MinHoleArea );
                        break;
                    default:
                        throw new ArgumentException(
                            $"Part {i}: expected an Unroll Result or a closed curve, got " +
                            ( inputs.Parts[ i ]?.GetType().Name ?? "null" ) + "." );
                }
                part.Quantity = quantity;
                parts.Add( part );
            }

            // Each sheet rectangle becomes a stock sheet of its width and height. Its position and
            // orientation are not used.
            var stockSheets = new List<NestPart>();
            for ( int i = 0; i < inputs.Sheets.Count; i++ )
            {
                Rectangle3d rect = inputs.Sheets[ i ];
                var sheet = new NestPart( rect.Width, rect.Height );
                sheet.Quantity( ResolveSheetQuantity( inputs.SheetQuantities, i ) );
                // The remnant flag is read only when the Remnants list reaches this index, so a
                // short or empty list means fresh stock.
                sheet.IsRemnant( i < inputs.Remnants.Count && inputs.Remnants[ i ] );
                stockSheets.Add( sheet );
            }

            // Rotation angles are evenly spaced in degrees. For example, 8 steps give 0, 45, …,
            // 315, 4 steps give 0, 90, 180, 270, and 1 step gives only 0.
            double[] rotations = new double[ inputs.RotationSteps ];
            for ( int i = 0; i < inputs.RotationSteps; i++ )
            {
                rotations[ i ] = 360.0 * i / inputs.RotationSteps;
            }

            var nestingParameters = new NestSettings();
            nestingParameters.DefaultSpacing = inputs.Spacing;
            nestingParameters.SheetMargin = inputs.Margin;
            nestingParameters.RotationAngles = rotations;
            nestingParameters.PolygonTolerance = inputs.PolygonTolerance;
            nestingParameters.MinHoleArea = inputs.MinHoleArea;
            nestingParameters.Mode = inputs.Optimize ? NestMode.Deep : NestMode.Quick;
            // Converts seconds to milliseconds: the default 10 s becomes 10000 ms, and the 0.5 s
            // minimum becomes 500 ms.
            nestingParameters.TimeBudgetMs = (int)( inputs.BudgetSeconds * 1000.0 );
            nestingParameters.SeparateParts = inputs.SeparateParts;

            var nester = new NestingEngine( null );
            result.Result = nester.Nest( parts, stockSheets, nestingParameters, cancellation );

            // The count sums each unplaced entry's Count, so entries with counts 3 and 1 yield "4
            // part(s) could not be placed".
            if ( result.Result.UnplacedList().Count > 0 )
            {
                result.Warnings.Add( $"{result.Result.UnplacedList().Sum( u => u.Count )} part(s) could not be placed. See the Unplaced output." );
            }
            return result;
        }

        /// <summary>
        /// No list means 1 copy of every part, and a single value applies to all parts. Otherwise,
        /// indices past the end reuse the last value. For example, with [2, 5], part 3 gets 5, and
        /// [0] gives 1 because the result is floored at 1.
        /// </summary>
        private static int ResolveQuantity( List<int> quantities, int index )
        {
            if ( quantities == null || quantities.Count == 0 )
            {
                return 1;
            }
            int value = quantities.Count == 1 ? quantities[ 0 ] : quantities[ Math.Min( index, quantities.Count - 1 ) ];
            return Math.Max( 1, value );
        }

        /// <summary>Per-sheet supply from the optional list; missing or non-positive means unlimited.</summary>
        private static int? ResolveSheetQuantity( List<int> quantities, int index )
        {
            // For example, with [4], sheet 0 gets 4 while sheet 1 gets null (unlimited), and an
            // entry of -2 also gives null.
            if ( quantities == null || index >= quantities.Count || quantities[ index ] <= 0 )
            {
                return null;
            }
            return quantities[ index ];
        }

        /// <summary>
        /// Lays placed sheets side by side (1.1x width gap) in world space and emits
        /// part outlines, frames and placement planes, with the dimension label
        /// per sheet.
        /// </summary>
        private void SetOutputs( IGH_DataAccess DA, NestingResult result )
        {
            // One branch per sheet index is built for both outlines and placement planes, so
            // branch s in each tree refers to frame s.
            var outlineTree = new GH_Structure<GH_Curve>();
            var placementTree = new GH_Structure<GH_Plane>();
            var frames = new List<Rectangle3d>();

            // Sheets are laid left to right with 10% of each sheet's width as a gap. For example,
            // widths 2000 and 1500 put sheet 0 at x = 0, sheet 1 at x = 2200, and the next sheet
            // at 3850.
            double offsetX = 0;
            for ( int s = 0; s < result.SheetList().Count; s++ )
            {
                NestedSheet sheet = result.SheetList()[ s ];
                var path = new GH_Path( s );
                // This translation affects only the preview outputs. The Result output keeps
                // sheet-local coordinates.
                Transform sheetTransform = Transform.Translation( offsetX, 0, 0 );

                frames.Add( new Rectangle3d(
                    new Plane( new Point3d( offsetX, 0, 0 ), Vector3d.ZAxis ),
                    sheet.GetStock().Width(),
                    sheet.GetStock().Height() ) );

                // material/thickness label under the sheet's lower edge
                string label = SheetLabel( sheet );
                if ( label != null )
                {
                    // The text height is 2.5% of the sheet's longer side, with the anchor 0.6 text
                    // heights below the sheet. A 3000 × 1500 sheet gives height 75 and an anchor
                    // 45 below y = 0.
                    double textHeight = Math.Max( sheet.GetStock().Width(), sheet.GetStock().Height() ) * 0.025;
                    var anchor = new Point3d( offsetX, -textHeight * 0.6, 0 );
                    // Labels are appended on every SetOutputs call and cleared only in
                    // BeforeSolveInstance, so labels from all iterations of one solution are drawn
                    // together.
                    _labels.Add( ( new Plane( anchor, Vector3d.XAxis, Vector3d.YAxis ), label, textHeight ) );
                }

                foreach ( NestPlacement placement in sheet.GetPlacements() )
                {
                    // The right-hand transform applies first: the part moves to its sheet-local
                    // placement, then the sheet's preview offset is added.
                    Transform transform = sheetTransform * placement.GetSheetTransform();
                    foreach ( Curve outline in placement.GetPart().Curves )
                    {
                        // Each curve is transformed as a duplicate, so the part's own curves,
                        // which the Result output still references, stay in their original
                        // coordinates.
                        Curve output = outline.DuplicateCurve();
                        output.Transform( transform );
                        outlineTree.Append( new GH_Curve( output ), path );
                    }
                    // Transforming World XY by the same combined transform yields the plane that
                    // orients source geometry exactly like the outline.
                    var placementPlane = Plane.WorldXY;
                    placementPlane.Transform( transform );
                    placementTree.Append( new GH_Plane( placementPlane ), path );
                }
                offsetX += sheet.GetStock().Width() * 1.1;
            }

            DA.SetDataTree( 0, outlineTree );
            DA.SetDataList( 1, frames );
            DA.SetDataTree( 2, placementTree );
            DA.SetData( 3, result.BuildReport() );
            // Each unplaced entry is reported through its ToString text, one list item per entry.
            DA.SetDataList( 4, result.UnplacedList().Select( u => u.ToString() ) );
            DA.SetData( 5, result );
        }

        /// <summary>Material/thickness description from the part sources, for the sheet label.</summary>
        private static string SheetLabel( NestedSheet sheet )
        {
            // Sheets with no placements get no label. Otherwise the label comes from the first
            // placed part only.
            if ( sheet.GetPlacements().Count == 0 )
            {
                return null;
            }
            NestItem source = sheet.GetPlacements()[ 0 ].GetPart();
            string material = string.IsNullOrWhiteSpace( source.Material ) ? null : source.Material.Trim();
            // Thickness is printed with at most two decimals. For example, 1.5 gives "t = 1.5" and
            // 2 gives "t = 2". When both values exist they are joined by two spaces, as in "Steel
            // t = 1.5".
            string thickness = source.Thickness > 0 ? $"t = {source.Thickness:0.##}" : null;
            if ( material != null && thickness != null )
            {
                return material + "  " + thickness;
            }
            return material ?? thickness;
        }

        /// <summary>
        /// Labels are cleared before each solution so they do not accumulate from earlier runs.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            _labels.Clear();
            base.BeforeSolveInstance();
        }

        /// <summary>
        /// The base call draws the regular output previews. The labels are skipped when the
        /// component preview is hidden or the component is locked.
        /// </summary>
        public override void DrawViewportWires( IGH_PreviewArgs args )
        {
            base.DrawViewportWires( args );
            if ( Hidden || Locked )
            {
                return;
            }
            foreach ( var ( anchor, text, height ) in _labels )
            {
                var text3d = new Text3d( text, anchor, height )
                {
                    HorizontalAlignment = TextHorizontalAlignment.Left,
                    VerticalAlignment = TextVerticalAlignment.Top
                };
                // Each Text3d is disposed right after drawing, because it is rebuilt on every
                // redraw.
                using ( text3d )
                {
                    args.Display.Draw3dText( text3d, args.WireColour );
                }
            }
        }

        /// <summary>
        /// Result type carried by each solve task: the nesting result, plus warnings that
        /// SolveInstance reports after the task completes.
        /// </summary>
        public class NestSolveResult
        {
            public NestingResult Result;
            public List<string> Warnings = new List<string>();
        }

        /// <summary>
        /// Snapshot of every input value, taken on the UI thread so Compute can run without the
        /// data access object. A null Spacing or Margin means derive it from thickness or the gap.
        /// </summary>
        private sealed class Inputs
        {
            public List<object> Parts;
            public List<int> Quantities;
            public List<Rectangle3d> Sheets;
            public List<int> SheetQuantities;
            public List<bool> Remnants;
            public double? Spacing;
            public double? Margin;
            public int RotationSteps;
            public double PolygonTolerance;
            public double MinHoleArea;
            public bool Optimize;
            public double BudgetSeconds;
            public bool SeparateParts;
        }
    }
}
