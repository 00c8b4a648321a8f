using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Common;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Nesting;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using GalneVio.PluginGrasshopper.Components.Params;
using GalneVio.PluginGrasshopper.Display;
using GalneVio.Core.FaceNodes.Enums;
using GalneVio.Core.Unroller;
using Color = System.Drawing.Color;
using GH_Brep = Grasshopper.Kernel.Types.GH_Brep;
using GH_Sheet = GalneVio.PluginGrasshopper.Components.Params.GH_Sheet;
using Line = Rhino.Geometry.Line;
using Point3d = Rhino.Geometry.Point3d;
using SheetDisplayModes = GalneVio.PluginGrasshopper.Display.DisplaySheet.SheetDisplayModes;

namespace GalneVio.PluginGrasshopper.Components.Analysis
{
    /// <summary>
    /// Previews sheets as coloured face BREPs, with optional face labels and grain lines. It
    /// outputs the displayed faces as a tree, filtered by the same Side and Face Types rules.
    /// </summary>
    public class GhDisplaySheet : GH_CustomPreviewComponent
    {
        /// <summary>
        /// In By Grain mode the spacing defaults to a number of lines across the diagonal of the part, so it
        /// looks the same on a small part as on a large one.
        /// </summary>
        private const double StreaksPerDiagonal = 40d;

        /// <summary>Index of the optional Grain Spacing input.</summary>
        private const int GrainSpacingIndex = 6;

        /// <summary>The grain is a thin line, drawn just above the part it follows.</summary>
        private static readonly Color StreakColour = Color.FromArgb(70, 70, 90);

        /// <summary>
        /// When false, AddedToDocument does not create the Face Types checklist.
        /// </summary>
        public bool AddValueList { get; set; } = true;

        // Text Size: initial value.
        private const int DefaultTextSize = 20;

        /// <summary>
        /// These items are null after ClearData, so every draw and bake path checks for null before
        /// use.
        /// </summary>
        private List<GH_CustomPreviewItem> _previewItems;

        // Controls text generation from the standard Display component.
        private bool _displayTextInfo;
        private int _textSize = DefaultTextSize;
        private List<DisplaySheet> _displaySheets = new List<DisplaySheet>();
        /// <summary>
        /// This is the union of all previewed face boxes, returned as ClippingBox so the viewport
        /// does not clip the preview.
        /// </summary>
        private BoundingBox _previewBB;

        // Grain Spacing: optional custom grain spacing, null means “auto”
        private double? _grainSpacing;

        // The lines of the grain, in model space above each face they belong to.
        private List<Line> _grainStreaks = new List<Line>();

        // Filter index:
        private readonly int filterIndexParam = 5;

        public GhDisplaySheet()
        {
            Name = "Display Sheet";
            NickName = "DS";
            Category = "GalneVio";
            Description = "Previews sheets in color: by face type, by bend direction, by bend group, or with grain lines. Filter by face type and side, and optionally label each face.";
            SubCategory = "Analysis";
        }

        #region Overrides
        public override bool IsBakeCapable
        {
            get { return (_previewItems != null && _previewItems.Count > 0); }
        }

        // PluginGrasshopper component comGuid
        public override Guid ComponentGuid => new Guid("71877A69-2D68-4F2F-A0CF-DB7D2EF7A0BD");

        /// <summary>
        /// Subclasses that don't have grain spacing override this to hide it.
        /// </summary>
        protected virtual bool HasGrainSpacing => true;

        // Looks
        protected override Bitmap Icon => Icons.Icon03Alt();

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        public override BoundingBox ClippingBox => _previewBB;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            var p2 = new Param_Sheet() { Hidden = true };
            pManager.AddParameter(p2, "Sheet", "S", "Sheets to display.", GH_ParamAccess.tree);

            pManager.AddIntegerParameter("Color Mode", "CM", "Coloring mode for the sheet.", GH_ParamAccess.item, 0);
            var idxParam = (Param_Integer)pManager[1];

            idxParam.AddNamedValue("By Face Type", 0);
            idxParam.AddNamedValue("By Direction", 1);
            idxParam.AddNamedValue("By Bend Group", 2);
            idxParam.AddNamedValue("By Grain", 3);

            idxParam.Description = 
                "Coloring mode for the sheet. The root face is always dark green.\n" +
                "- By Face Type: bend=blue, flange=gray, hem=cadetblue, hole=gold (countersink=violet), thickness=red.\n" +
                "- By Direction: up=green, down=red, non-bends=light gray.\n" +
                "- By Bend Group: each bend group gets its own color.\n" +
                "- By Grain: lines along the material's grain, carried through the bends from the flat pattern. Set the grain on Sheet Properties; without one it runs across the bends.";

            pManager.AddBooleanParameter("Display Text Info", "TI", "Show a label on each face: F- plus the face index for flanges, B-, HB- and H- plus the id for bends, hems and holes.", GH_ParamAccess.item, false);

            pManager.AddIntegerParameter("Text Size", "TS", "Size of the face labels, in pixels.", GH_ParamAccess.item, DefaultTextSize);

            // Which side of the sheet to display: 0, 1 or All (-1)
            var pSideParam = new Param_Integer();
            pSideParam.AddNamedValue("All", -1);
            pSideParam.AddNamedValue("Side 0", 0);
            pSideParam.AddNamedValue("Side 1", 1);
            // Stored as persistent data so an unwired Side input reads -1 (All).
            pSideParam.PersistentData.Append(new GH_Integer(-1));
            pManager.AddParameter(pSideParam, "Side", "SD", "Which side of the sheet to display: All (-1), Side 0 (the side with the root face), or Side 1 (the other side).", GH_ParamAccess.item);

            // Filter index:
            pManager.AddIntegerParameter("Face Types", "FT", "Face types to show: 1 Bend, 2 Hem, 3 Flange, 4 Thickness, 5 Hole. A checklist is attached when you place the component. Leave empty to show all.", GH_ParamAccess.list);
            // filterIndexParam (5) must match the position of Face Types in the registration order
            // above.
            pManager[filterIndexParam].Optional = true;

            if (HasGrainSpacing)
            {
                pManager.AddNumberParameter("Grain Spacing", "GS", "Distance between the grain lines in By Grain mode, in document units, measured in the flat. Leave empty for about 40 lines across each part.", GH_ParamAccess.item);
                // Input 6 is only registered when HasGrainSpacing is true; SolveInstance reads it
                // only under the same condition.
                pManager[GrainSpacingIndex].Optional = true;
            }

            pManager.HideParameter(0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Sheet Faces", "SF", "The displayed faces as BREPs, one branch per sheet (after the Side and Face Types filters).", GH_ParamAccess.tree);

            pManager.HideParameter(0);
        }

        public override void ClearData()
        {
            // The lists are nulled, not emptied; drawing and baking treat null as nothing to show.
            base.ClearData();
            _previewItems = null;
            _displaySheets = null;
            _grainStreaks = null;
            _previewBB = BoundingBox.Empty;
        }

        protected override void BeforeSolveInstance()
        {
            // Fresh lists are set up before each solution, so no items carry over from the
            // previous one.
            _previewItems = new List<GH_CustomPreviewItem>();
            _displaySheets = new List<DisplaySheet>();
            _previewBB = BoundingBox.Empty;
            base.BeforeSolveInstance();
        }

        // This is called by Grasshopper at specified intervals to draw the objects.
        public override void AppendRenderGeometry(GH_RenderArgs args)
        {
            if (_previewItems == null)
                return;

            foreach (var item in _previewItems)
            {
                item.PushToRenderPipeline(args);
            }
        }

        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            // A locked component draws no meshes and no labels.
            if (Locked || _previewItems == null)
                return;

            // If selected, reset their shader to the Grasshopper default selection color.
            if (Attributes.Selected)
            {
                // While the component is selected, every face uses Grasshopper's selection
                // material instead of its own colour.
                GH_PreviewMeshArgs argsS = new GH_PreviewMeshArgs(args.Viewport, args.Display, args.ShadeMaterial_Selected, args.MeshingParameters);
                foreach (GH_CustomPreviewItem point in _previewItems) { point.Geometry.DrawViewportMeshes( argsS); }
            }
            else
            {
                foreach (GH_CustomPreviewItem point in _previewItems)
                {
                    GH_PreviewMeshArgs argsS = new GH_PreviewMeshArgs(args.Viewport, args.Display, point.Shader, args.MeshingParameters);
                    point.Geometry.DrawViewportMeshes(argsS);
                }
            }
            // Adding text info
            if (_displayTextInfo && _displaySheets != null)
            {
                foreach (var sheet in _displaySheets)
                {
                    foreach (var node in sheet.DisplayNodes)
                    {
                        Point3d pos = new Point3d(node.DisplayPoint.X, node.DisplayPoint.Y, node.DisplayPoint.Z);
                        // Labels are drawn for every display node, including nodes without a face
                        // mesh, at _textSize pixels.
                        args.Display.Draw2dText(node.DisplayInfo, node.TextColor, pos, true, _textSize);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the grain lines along with the wires.
        /// </summary>
        /// <param name="args"></param>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args); // for components to work,  no idea why

            // Don't draw anything if the component is in Locked state
            if (Locked)
                return;

            // _grainStreaks is null after ClearData and empty outside By Grain mode.
            if (_grainStreaks != null && _grainStreaks.Count > 0)
            {
                // One call for all the lines of grain.
                args.Display.DrawLines(_grainStreaks, StreakColour);
            }
        }

        /// <summary>
        /// Draws the grain lines on one displayed sheet into <see cref="_grainStreaks"/>.
        /// </summary>
        /// <remarks>
        /// The sheet is unrolled, so the lines follow the real bends instead of being guessed at.
        /// This only happens when ByGrain mode is asked for.
        /// </remarks>
        private void AddGrainStreaks(Sheet sheet, DisplaySheet shown)
        {
            try
            {
                // Each sheet is unrolled here, so By Grain costs one unroll per displayed sheet.
                var result = new FlatteningService(sheet, null, false).Unroll();
                var grain = GrainDirection.FromResult(result);
                if (grain.Warning != null)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, grain.Warning);

                var parts = PartMeshBuilder.BuildPartMeshes(
                    result,
                    Transform.Identity,
                    grain.Direction,
                    null);

                var onSheet = new HashSet<int>(shown.DisplayNodes.Select(n => n.FaceIndex));
                var span = result.FlatResult.Brep.GetBoundingBox(true).Diagonal;
                var length = span.Length;
                // For example, a flat diagonal of 400 gives an auto spacing of 10 (40 lines). A
                // custom spacing of 0.1 on the same part is raised to the floor of 0.2 (400 /
                // 2000), which caps it at about 2000 lines.
                var spacing = Math.Max(_grainSpacing ?? length / StreaksPerDiagonal, length / 2000d);

                // For example, a sheet thickness of 2 gives 0.04, but never less than the absolute
                // tolerance.
                var thickness = Math.Max(sheet.Thickness * 0.02, UnitSettings.AbsoluteTolerance());

                foreach (var composed in parts)
                {
                    // Untextured parts and faces removed by the Side or Face Types filters get no
                    // grain, so the lines match what is shown.
                    if (!composed.IsTextured || !onSheet.Contains(composed.Face.GetIndex()))
                        continue;

                    _grainStreaks.AddRange(MeshSectioner.SliceMesh(
                        composed.Mesh,
                        spacing,
                        thickness));
                }
            }
            catch (Exception ex)
            {
                // Say why, and leave the sheet on screen without its grain.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Could not show the grain on a sheet because it failed to unroll: {ex.Message}");
            }
        }

        /// <summary>
        /// Drops the value list needed to filter by face type, at the component's left.
        /// </summary>
        /// <remarks>
        /// Only when the face type input has no source yet.
        /// </remarks>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);

            if (!AddValueList) { return; }

            GH_Document doc = OnPingDocument();
            // The document can be null when the component is not placed in one yet; then no list
            // is added.
            if (doc == null) { return; }

            // An existing source on Face Types is left in place and no second list is created.
            if (Params.Input[filterIndexParam].SourceCount > 0) { return; }

            var list = new GH_ValueList
            {
                Name = "Face Types",
                ListMode = GH_ValueListMode.CheckList
            };

            list.NickName = list.Name;
            list.Description = "Select the face types to show (flanges, bends, hems, holes, thickness).";
            list.ListItems.Clear();
            foreach (var ft in DisplaySheet.FaceTypes)
            {
                list.ListItems.Add(new GH_ValueListItem(ft.Key, ft.Value));
            }

            // Select all face types by default
            foreach (var item in list.ListItems)
                item.Selected = true;

            doc.AddObject(list, false, int.MaxValue);

            if (Attributes != null && list.Attributes != null)
            {
                PointF pivot = Attributes.Pivot;
                // The list is placed 200 units to the left of the component, at the same height.
                list.Attributes.Pivot = new PointF(pivot.X - 200f, pivot.Y);
            }

            if (Params.Input.Count > 1)
            {
                Params.Input[filterIndexParam].AddSource(list);
            }
        }

        /// <summary>
        /// Display the sheets
        /// </summary>
        /// <param name="DA"></param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var sheets = new GH_Structure<GH_Sheet>();

            // Good place to check if all inputs are valid
            DA.GetDataTree(0, out sheets);
            // Processing continues, so the outputs are empty rather than missing.
            if (sheets.DataCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"No sheets connected.");
            }

            // Side
            int selectedSide = -1; // defaults to All
            // Reset before reading, so a true from an earlier solution cannot survive an unset
            // input.
            _displayTextInfo = false;

            var faceTypesToReturn = new List<int>();

            // The tree is flattened into one list. Position si here pairs each sheet with
            // _displaySheets[si] in the grain loop below.
            var dSheets = sheets.AllData(true).Select(i => i.ScriptVariable() as Sheet)
                .ToList();

            // Param 1: Color Mode
            int displayMode = 1;
            DA.GetData(1, ref displayMode);

            // Param 3: Display Text Info
            DA.GetData(2, ref _displayTextInfo);

            // Param 4: Text Size
            DA.GetData(3, ref _textSize);

            // Param 5: Side                    
            DA.GetData(4, ref selectedSide);

            // Param 6: Face Types
            DA.GetDataList(filterIndexParam, faceTypesToReturn);

            // Optional Param 7: Grain Spacing
            _grainSpacing = null;
            var grainSpacing = 0.0;
            if (HasGrainSpacing && DA.GetData(GrainSpacingIndex, ref grainSpacing))
            {
                // Zero or negative values warn and fall back to automatic spacing; an unwired
                // input falls back silently.
                if (grainSpacing > 0.0) _grainSpacing = grainSpacing;
                else AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Grain Spacing must be greater than zero; using the automatic spacing.");
            }

            // Choosing 5 (Hole) also passes 7 to ConvertFaceList.
            if (faceTypesToReturn.Contains(5))
                faceTypesToReturn.Add(7);

            var allowedTypes = ConvertFaceList(faceTypesToReturn);

            var displayMode2 = ConvertDisplayMode(displayMode);

            // One DisplaySheet per flattened sheet, in the same order as dSheets.
            _displaySheets = dSheets
                .Select(gs => new DisplaySheet(gs.FaceGraph.GetFaceNodes(), selectedSide, allowedTypes, displayMode2))
                .ToList();

            // Build the grain lines, once every display sheet exists.
            _grainStreaks = new List<Line>();
            if (displayMode2 == SheetDisplayModes.ByGrain)
            {
                for (var si = 0; si < dSheets.Count; si++)
                    AddGrainStreaks(dSheets[si], _displaySheets[si]);
            }

            _previewItems = new List<GH_CustomPreviewItem>();
            _previewBB = BoundingBox.Empty;
            foreach (var sheet in _displaySheets)
            {
                foreach (var node in sheet.DisplayNodes)
                {
                    // Nodes without a face get a label but no preview mesh and no clipping box
                    // entry.
                    if (node.DisplayFace != null)
                    {
                        var nodeMaterial = new GH_Material(node.DisplayColor);
                        var nodeBrep = new GH_Brep(node.DisplayFace);
                        _previewItems.Add(new GH_CustomPreviewItem()
                        {
                            Geometry = nodeBrep,
                            Shader = nodeMaterial.Value,
                            Colour = node.DisplayColor,
                            Material = nodeMaterial
                        });

                        // _previewBB is a mutable field, so Union grows it in place.
                        _previewBB.Union(node.DisplayFace.GetBoundingBox(false));
                    }
                }
            }

            // ── Output: sheet faces ──────────────────────────────────────────────
            // branch{si, faceIdx} = brep. Use allowedTypes so the faces match the preview.
            var faceBreps = new GH_Structure<GH_Brep>();
            foreach (var gpath in sheets.Paths)
            {
                // Faces are rebuilt per input branch, so each sheet gets path {branch;si}; for
                // example, the third sheet in {0} goes to {0;2}. Null sheets are skipped and do
                // not use up an index.
                var ghSheets = sheets.get_Branch(gpath) as System.Collections.Generic.List<GH_Sheet>;
                var rawList = new System.Collections.Generic.List<Sheet>();
                if (ghSheets != null)
                    foreach (var gs in ghSheets)
                    {
                        var rs = gs?.ScriptVariable() as Sheet;
                        if (rs != null) rawList.Add(rs);
                    }

                for (int si = 0; si < rawList.Count; si++)
                {
                    // Colour mode does not matter for the output, so ByFaceType is used; only the
                    // Side and type filters shape the result.
                    var ds = new DisplaySheet(rawList[si].FaceGraph.GetFaceNodes(), selectedSide, allowedTypes,
                        SheetDisplayModes.ByFaceType);
                    var childPath = new GH_Path(gpath).AppendElement(si);

                    var brepsForThisSheet = new System.Collections.Generic.List<GH_Brep>();
                    foreach (var node in ds.DisplayNodes)
                        brepsForThisSheet.Add(new GH_Brep(node.DisplayFace));
                    faceBreps.AppendRange(brepsForThisSheet, childPath);
                }
            }
            DA.SetDataTree(0, faceBreps);
        }

        /// <summary>
        /// Adds the previewed sheets to a Rhino document when the component is baked.
        /// </summary>
        public override void BakeGeometry(RhinoDoc doc, ObjectAttributes att, System.Collections.Generic.List<Guid> objectIds)
        {
            if (_previewItems == null || _previewItems.Count == 0)
                return;

            // Falls back to the document's default attributes when none are supplied.
            if (att == null) att = doc.CreateDefaultAttributes();

            foreach (var item in _previewItems)
            {
                Guid id = item.PushToRhinoDocument(doc, att);
                // Items that return Guid.Empty were not added and are left out of objectIds.
                if (id != Guid.Empty) objectIds.Add(id);
            }
        }
        #endregion

        // Based on the value filter in face list, return a list of face types to show in preview
        static private List<FaceType> ConvertFaceList(List<int> faceTypesToReturn)
        {
            var sheetFaceTypes = new List<FaceType>();
            foreach (var ft in faceTypesToReturn)
            {
                // Integers that are not defined FaceType values are ignored.
                if (Enum.IsDefined(typeof(FaceType), ft))
                {
                    var faceType = (FaceType)ft;
                    sheetFaceTypes.Add(faceType);
                }

                if (Enum.IsDefined(typeof(FaceType), FaceType.IsolatedHole))
                {
                    var faceType = (FaceType)ft;
                    // Selecting IsolatedHole also admits CounterSinkHole and NoneIsolatedHole; the
                    // Contains check stops them being added twice.
                    if ((faceType == FaceType.IsolatedHole) && (!sheetFaceTypes.Contains(FaceType.CounterSinkHole)))
                    {
                        sheetFaceTypes.Add(FaceType.CounterSinkHole);
                        sheetFaceTypes.Add(FaceType.NoneIsolatedHole);
                    }
                }
            }
            return sheetFaceTypes;
        }

        // Converts the integer color mode index to SheetDisplayModes enum
        static private SheetDisplayModes ConvertDisplayMode(int displayMode)
        {
            // Any value outside 0 to 3 falls back to ByFaceType.
            return displayMode switch
            {
                0 => SheetDisplayModes.ByFaceType,
                1 => SheetDisplayModes.ByDirection,
                2 => SheetDisplayModes.ByBendGroup,
                3 => SheetDisplayModes.ByGrain,
                _ => SheetDisplayModes.ByFaceType
            };
        }
    }
}
