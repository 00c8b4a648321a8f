/*
 * Draws sheet metal faces in the Rhino viewport, coloured by face type and filtered by side and by
 * a set of allowed face types, and outputs the same filtered faces as a Brep tree. SolveInstance
 * builds one DisplaySheet per input sheet and stores them, along with their faces, in fields.
 * DrawViewportWires and ClippingBox later read those fields, so nothing is drawn until a solve has
 * run. When the component is added to a document, the face-type input can be wired to a new
 * checklist value list. The output tree is built separately for each branch, so every sheet gets
 * its own sub-path.
 */
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using GalneVio.Core.Domain;
using GalneVio.Core.FaceNodes;
using GalneVio.Plugin_Grasshopper.Components.Params;
using GalneVio.Plugin_Grasshopper.Display;
using GalneVio.Properties;

namespace GalneVio.Plugin_Grasshopper.Components.OBSOLETE
{
    public class OBSOLETE_GhDisplaySheetUntil_V0_4 : GH_Component
    {
        /// <summary>
        ///     Whether to add a FaceTypes value list automatically when the component is added to the document
        /// </summary>
        /// <value>Defaults to true; disable if you do not need to interact with the value list UI</value>
        public bool AddValueList { get; set; } = true;

        /// <summary>
        /// Index of the Face Types input, the fifth registered input (Sheet 0, Txt 1, TS 2, Side 3,
        /// FT 4); AddedToDocument and SolveInstance both depend on this position.
        /// </summary>
        private readonly int filterIndexParam = 4;

        /// <summary>
        /// Null until the first solve; ClippingBox then returns an empty box.
        /// </summary>
        private List<Brep>? _allBrepFaces = null;
        /// <summary>
        /// Rebuilt on every solve and read by DrawViewportWires on each redraw.
        /// </summary>
        private List<DisplaySheet> _displaySheets = [];
        /// <summary>
        /// Reset to false at the start of each solve before the input is read, so an unset toggle
        /// hides the text.
        /// </summary>
        private bool _displayTextInfo = false;
        private int _textSize = 20;

        public OBSOLETE_GhDisplaySheetUntil_V0_4()
            : base("Display Sheet", "SD",
                "Visualizes sheet metal objects with color-coded face types (flanges, bends, hems, holes) and optional text annotations. Allows filtering by face type and side selection for comprehensive analysis and verification.",
                "GalneVio", "Analysis")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        public override bool IsBakeCapable => false;

        protected override Bitmap Icon => Resources.DisplaySheet;

        public override Guid ComponentGuid => new Guid("954D93D7-9EBB-47E6-8FCE-EB030C39BBF7");

        public override BoundingBox ClippingBox
        {
            get
            {
                // Unions every displayed face's box so the viewport does not clip faces drawn by
                // DrawViewportWires; this is empty when no faces are stored.
                if (_allBrepFaces == null || _allBrepFaces.Count == 0)
                    return BoundingBox.Empty;
                var bbox = BoundingBox.Empty;
                // With false, the box is a quick estimate that may be larger than the exact box,
                // which is enough for clipping.
                foreach (var brep in _allBrepFaces) bbox.Union(brep.GetBoundingBox(false));
                return bbox;
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Keep the hidden for backwards compatibility
            var param_sheetData = new Param_Sheet {Hidden = true};
            pManager.AddParameter(param_sheetData, "Sheet", "S", "Sheet metal object to analyze and display",
                GH_ParamAccess.tree);

            pManager.AddBooleanParameter("Display Text Info", "Txt",
                "Toggle display of face type, ID and other details on each face",
                GH_ParamAccess.item, false);

            // The default reuses the field's initial value of 20.
            pManager.AddIntegerParameter("Text Size", "TS",
                "Size of the text to display on each face",
                GH_ParamAccess.item, _textSize);

            // The named values map -1 to All, 0 to First and 1 to Second; the persistent -1 makes
            // All the default when nothing is connected.
            var sideFilter = new Param_Integer();
            sideFilter.AddNamedValue("All", -1);
            sideFilter.AddNamedValue("First", 0);
            sideFilter.AddNamedValue("Second", 1);
            sideFilter.PersistentData.Append(new GH_Integer(-1));
            pManager.AddParameter(sideFilter, "Side", "S",
                "Select which side of the sheet metal to display: All, First, or Second", GH_ParamAccess.item);

            // No default is set; values come from the auto-added value list or from manual input.
            pManager.AddIntegerParameter("Face Types", "FT",
                "Select face types to include in visualization (flanges, bends, hems, holes, etc.)",
                GH_ParamAccess.list);


            // Hide the Sheet parameter _after_ it has been added to avoid index out-of-range errors
            pManager.HideParameter(0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Sheet Faces", "SF",
                "All filtered faces", GH_ParamAccess.tree);

            // Hide the Sheet Faces parameter _after_ it has been added to avoid index out-of-range errors
            pManager.HideParameter(0);
        }

        /// <summary>
        ///     Support custom viewport wires so the plugin can highlight sheet faces even when the native preview is hidden.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);

            if (_displaySheets == null) return;

            // The mode is read from the active canvas document, not from the preview arguments.
            var previewMode = Instances.ActiveCanvas.Document.PreviewMode;

            foreach (var displaySheet in _displaySheets)
            foreach (var displayNode in displaySheet.DisplayNodes)
            {
                var color = displayNode.DisplayColor;
                var point = displayNode.DisplayPoint;
                var text = displayNode.DisplayInfo;
                var face = displayNode.DisplayFace;
                var faceIndex = displayNode.FaceIndex;
                var textColor = displayNode.TextColor;

                var dm = new DisplayMaterial(color);

                // Shaded mode fills each face; any other mode draws only the face's edges, two
                // pixels wide.
                if (previewMode == GH_PreviewMode.Shaded)
                {
                    args.Display.DrawBrepShaded(face, dm);
                }
                else
                {
                    foreach (var edge in face.Edges)
                        args.Display.DrawCurve(edge, color, 2);
                }

                // The label is centred on the node's display point at the text size from the last
                // solve.
                if (_displayTextInfo)
                {
                    var textPoint = new Point3d(point.X, point.Y, point.Z);
                    args.Display.Draw2dText(text, textColor, textPoint, true, _textSize);
                }
            }
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);

            // Setting AddValueList to false skips creating the value list entirely.
            if (!AddValueList) return;

            var ghDocument = OnPingDocument();
            if (ghDocument == null) return;

            // Do not modify configured items
            if (Params.Input[filterIndexParam].SourceCount > 0) return;

            var valList = new GH_ValueList
            {
                Name = "Face Types",
                ListMode = GH_ValueListMode.CheckList,
                NickName = "Face Types",
                Description = "Select face types to include in visualization (flanges, bends, hems, holes, etc.)"
            };

            // The list is filled from DisplaySheet.FaceTypes key/value pairs, and every item is
            // then checked, so all face types show by default.
            valList.ListItems.Clear();

            foreach (var faceType in DisplaySheet.FaceTypes)
                valList.ListItems.Add(new GH_ValueListItem(faceType.Key, faceType.Value));

            foreach (var item in valList.ListItems) item.Selected = true;

            ghDocument.AddObject(valList, false);

            if (Attributes != null && valList.Attributes != null)
            {
                var pivot = Attributes.Pivot;
                // Puts the list 200 canvas units to the left of the component.
                valList.Attributes.Pivot = new PointF(pivot.X - 200, pivot.Y);
            }

            if (Params.Input.Count > 1) Params.Input[filterIndexParam].AddSource(valList);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<GH_Sheet> sheets = new GH_Structure<GH_Sheet>();

            DA.GetDataTree(0, out sheets);

            // The error is reported but the solve continues, which leaves the display and the
            // output tree empty.
            if (sheets.DataCount == 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No graphs found");

            int side = -1;
            _displayTextInfo = false;
            List<int> faceTypesToReturn = [];

            // Extract sheets
            List<Sheet> gsheets = sheets.AllData(true).Select(i => i.ScriptVariable() as Sheet).ToList();

            DA.GetData(1, ref _displayTextInfo);
            DA.GetData(2, ref _textSize);
            DA.GetData(3, ref side);
            DA.GetDataList(filterIndexParam, faceTypesToReturn);

            // Adding hidden face type for backwards compatibility
            if (faceTypesToReturn.Contains((int) FaceType.IsolatedHole))
                faceTypesToReturn.Add((int) FaceType.CounterSinkHole);

            var allowedTypes = convertFaceList(faceTypesToReturn);

            _displaySheets = gsheets.Select(gs =>
                new DisplaySheet(gs.TopologyGraph.Faces, side, allowedTypes,
                    DisplaySheet.SheetDisplayModes.ByFaceType)).ToList();
            // Only the faces that pass the filters are collected, and ClippingBox uses them.
            _allBrepFaces = _displaySheets.SelectMany(ds => ds.DisplayNodes.Select(dn => dn.DisplayFace)).ToList();

            var branches = new GH_Structure<GH_Brep>();

            // Each output path gets the sheet's position in its branch appended. For example, the
            // second sheet on {0;1} becomes {0;1;1}.
            foreach (var path in sheets.Paths)
            {
                var iGhGooSheets = sheets.get_Branch(path) as List<GH_Sheet>;
                var branchSheets = new List<Sheet>();
                // Items whose script value is not a Sheet are skipped, so the appended index
                // counts only the sheets.
                foreach (var goo in iGhGooSheets)
                    if (goo.ScriptVariable() is Sheet sheet)
                        branchSheets.Add(sheet);

                for (var index = 0; index < branchSheets.Count; index++)
                {
                    // A fresh DisplaySheet is built here rather than reusing _displaySheets, which
                    // has lost the branch grouping.
                    var newDisplaySheet = new DisplaySheet(branchSheets[index].TopologyGraph.Faces, side, allowedTypes,
                        DisplaySheet.SheetDisplayModes.ByFaceType);
                    var newBranch = new GH_Path(path).AppendElement(index);
                    var brepDisplayNodes = new List<GH_Brep>();

                    foreach (var displayNode in newDisplaySheet.DisplayNodes)
                        brepDisplayNodes.Add(new GH_Brep(displayNode.DisplayFace));

                    branches.AppendRange(brepDisplayNodes, newBranch);
                }
            }

            DA.SetDataTree(0, branches);
        }

        /// <summary>
        ///     Converts a list of FaceType Enum Integers to a list of FaceTypes.
        /// </summary>
        /// <param name="faceTypesToReturn">List of FaceType Integers</param>
        /// <returns>List of FaceTypes</returns>
        private static List<FaceType> convertFaceList(List<int> faceTypesToReturn)
        {
            List<FaceType> allowedTypes = [];

            foreach (var faceTypeInteger in faceTypesToReturn)
            {
                // Integers that match no FaceType member are dropped without a message.
                var isFaceType = Enum.IsDefined(typeof(FaceType), faceTypeInteger);
                if (!isFaceType) continue;

                var faceType = (FaceType) faceTypeInteger;

                allowedTypes.Add(faceType);

                // This guard keeps the hole pair from being added again when IsolatedHole appears
                // more than once.
                if (faceType == FaceType.IsolatedHole && !allowedTypes.Contains(FaceType.CounterSinkHole))
                {
                    allowedTypes.Add(FaceType.CounterSinkHole);
                    allowedTypes.Add(FaceType.NoneIsolatedHole);
                }
            }

            return allowedTypes;
        }
    }
}
