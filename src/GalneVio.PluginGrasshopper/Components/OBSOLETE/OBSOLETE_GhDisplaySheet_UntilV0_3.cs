/*
 * Previews sheets in the viewport with faces coloured by type and optional text labels, filtered
 * by side and by a checklist of face types. SolveInstance builds DisplaySheet objects into
 * _displaySheets and collects their faces into _allBrepFaces. ClippingBox and DrawViewportWires
 * read those fields later, so the preview reflects the last solve. The filtered faces are also
 * output as a tree, with one sub-branch per sheet. When the component is placed on a canvas and
 * nothing feeds Face Types, it creates a checklist of every face type, selects all items and wires
 * it in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Common;
using Nesting;
using GalneVio.Core.FaceNodes.Enums;
using GalneVio.PluginGrasshopper.Components.Params;
using GalneVio.PluginGrasshopper.Display;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    public class OBSOLETE_GhDisplaySheet_UntilV0_3 : GH_Component
    {
        /// <summary>
        /// Null until the first solve, and ClippingBox returns an empty box in that case.
        /// </summary>
        List<Brep> _allBrepFaces;
        List<DisplaySheet> _displaySheets = new List<DisplaySheet>();
        /// <summary>
        /// Reset at the start of each solve and read during drawing to decide whether labels are
        /// drawn.
        /// </summary>
        private bool _displayTextInfo = false;

        /// <summary>
        /// The position of the Face Types input, the fourth one registered in RegisterInputParams.
        /// Changing that order requires changing this value.
        /// </summary>
        readonly int filterIndexParam = 3;

        /// <summary>
        /// When false, AddedToDocument does not create the face-type checklist.
        /// </summary>
        public bool AddValueList { get; set; } = true;
        
        public OBSOLETE_GhDisplaySheet_UntilV0_3() : base("Display Sheet", "SD",
            "Visualizes sheet objects with color-coded face types (flanges, bends, hems, holes) and optional text annotations. Allows filtering by face type and side selection for comprehensive analysis and verification.",
            "GalneVio", "Analysis")
        {
        }

        public override bool IsBakeCapable => false;

        protected override System.Drawing.Bitmap Icon => Icons.Icon03Alt();

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        public override Guid ComponentGuid => new Guid("f0995518-1f45-4c28-9bfc-889470484cb2");

        /// <summary>
        /// The union of the boxes of all displayed faces, so the viewport does not clip away the
        /// custom drawing.
        /// </summary>
        public override BoundingBox ClippingBox
        {
            get
            {
                if (_allBrepFaces == null || _allBrepFaces.Count == 0)
                    return BoundingBox.Empty;

                var bbox = BoundingBox.Empty;
                foreach (var face in _allBrepFaces)
                {
                    // The false argument asks for the faster, less tight box, which is enough for
                    // clipping.
                    bbox.Union(face.GetBoundingBox(false));
                }

                return bbox;
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            var sheetParam = new Param_Sheet();
            sheetParam.Hidden = true;

            pManager.AddParameter(sheetParam, "Sheet", "S", "Sheet metal object to analyze and display",
                GH_ParamAccess.tree);

            pManager.AddBooleanParameter("Display Text Info", "Txt",
                "Toggle display of face type, ID and other details on each face", GH_ParamAccess.item, false);

            var sideParam = new Param_Integer();
            sideParam.AddNamedValue("All", -1);
            sideParam.AddNamedValue("First", 0);
            sideParam.AddNamedValue("Second", 1);
            // Defaults to -1 (All) when nothing is connected.
            sideParam.PersistentData.Append(new GH_Integer(-1));

            pManager.AddParameter(sideParam, "Side", "S",
                "Select which side of the sheet metal to display: All, First, or Second", GH_ParamAccess.item);

            pManager.AddIntegerParameter("Face Types", "FT",
                "Select face types to include in visualization (flanges, bends, hems, holes, etc.)",
                GH_ParamAccess.list);

            // Hides the sheet input's own preview so only this component's coloured drawing shows.
            pManager.HideParameter(0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Sheet Faces", "SF", "All filtered faces", GH_ParamAccess.tree);
            pManager.HideParameter(0);
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);

            if (_displaySheets == null) return;

            // The preview mode is read from the active canvas document on every redraw.
            var previewMode = Grasshopper.Instances.ActiveCanvas.Document.PreviewMode;

            foreach (var ds in _displaySheets)
            {
                foreach (var node in ds.DisplayNodes)
                {
                    var color = node.DisplayColor;
                    var displayPoint = node.DisplayPoint;
                    var displayInfo = node.DisplayInfo;
                    var faceBrep = node.DisplayFace;
                    var faceIndex = node.FaceIndex;
                    var textColor = node.TextColor;

                    var displayMaterial = new DisplayMaterial(color);

                    // Shaded mode fills each face. Any other mode draws only its edges, 2 pixels
                    // wide, in the same colour.
                    if (previewMode == GH_PreviewMode.Shaded)
                        args.Display.DrawBrepShaded(faceBrep, displayMaterial);
                    else
                    {
                        foreach (var edge in faceBrep.Edges)
                            args.Display.DrawCurve(edge, color, 2);
                    }

                    if (_displayTextInfo)
                    {
                        Point3d textPos = new Point3d(displayPoint.X, displayPoint.Y, displayPoint.Z);

                        args.Display.Draw2dText(displayInfo, textColor, textPos, true, 14);
                        // The label point uses the face colour brightened by a factor of 1.2.
                        args.Display.DrawPoint(displayPoint, PointStyle.RoundControlPoint, 5,
                            GalneVio.Core.Utils.DisplayHelpers.AdjustColorBrightness(color, 1.2f, 1f));
                    }
                }
            }
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);

            if (!AddValueList)
                return;

            var doc = base.OnPingDocument();

            if (doc != null)
            {
                // An existing source, such as one restored from a saved file or wired by the user,
                // means no second list is added.
                if (Params.Input[3].SourceCount > 0)
                    return;

                GH_ValueList faceTypeList = new GH_ValueList()
                {
                    Name = "Face Types",
                    ListMode = GH_ValueListMode.CheckList
                };

                var faceTypeListOption = faceTypeList as IGH_Param;
                faceTypeListOption.Name = "Face Types";
                faceTypeListOption.NickName = "Face Types";
                faceTypeListOption.Description =
                    "Select face types to include in visualization (flanges, bends, hems, holes, etc.)";

                
                // Removes the items a new value list comes with, so only face types remain.
                faceTypeList.ListItems.Clear();

                foreach (var faceType in DisplaySheet.FaceTypes)
                {
                    // Each entry of DisplaySheet.FaceTypes becomes one item, with the key as its
                    // label and the value as its expression.
                    faceTypeList.ListItems.Add(new GH_ValueListItem(faceType.Key, faceType.Value));
                }

                foreach (GH_ValueListItem listItem in faceTypeList.ListItems)
                {
                    // Every item starts selected, so at first all face types are shown.
                    listItem.Selected = true;
                }

                // Added without triggering a document update, at the end of the object list.
                doc.AddObject(faceTypeList, false, int.MaxValue);

                // Places the list 200 units left of this component at the same height, when both
                // have attributes.
                if (Attributes != null && ((IGH_DocumentObject) faceTypeList).Attributes != null)
                {
                    PointF pivot = Attributes.Pivot;
                    ((IGH_DocumentObject) faceTypeList).Attributes.Pivot =
                        new PointF(pivot.X - 200f, pivot.Y);
                }

                if (Params.Input.Count > 1)
                    Params.Input[filterIndexParam].AddSource(faceTypeList);
            }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<GH_Sheet> data = new GH_Structure<GH_Sheet>();
            DA.GetDataTree(0, out data);

            // Only a warning is raised. Solving continues and yields no sheets or faces.
            if (data.DataCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No graphs found");
            }

            int side = -1;
            // Cleared before reading so the value from an earlier solve is not kept if the input
            // yields nothing.
            _displayTextInfo = false;
            var filteredFaceTypesIntegers = new List<int>();

            var sheets = data.AllData(true)
                    .Select(i => i.ScriptVariable() as Sheet)
                    .ToList();

            DA.GetData(1, ref _displayTextInfo);
            DA.GetData(2, ref side);
            DA.GetDataList(filterIndexParam, filteredFaceTypesIntegers);

            // Choosing non-isolated holes adds isolated holes, which convertFaceList then expands.
            // [NoneIsolatedHole] becomes [NoneIsolatedHole, IsolatedHole] and then
            // [NoneIsolatedHole, IsolatedHole, CounterSinkHole, NoneIsolatedHole].
            if (filteredFaceTypesIntegers.Contains((int)FaceType.NoneIsolatedHole))
                filteredFaceTypesIntegers.Add((int)FaceType.IsolatedHole);

            var filteredFaceTypes = convertFaceList(filteredFaceTypesIntegers);

            // One DisplaySheet per sheet in the flattened tree, in ByFaceType mode. These drive
            // the viewport drawing.
            _displaySheets = sheets
                .Select(gs =>
                    new DisplaySheet(gs.FaceGraph.GetFaceNodes(), side, filteredFaceTypes, 
                        DisplaySheet.SheetDisplayModes.ByFaceType))
                .ToList();
            
            // A flat list of every displayed face, used only by ClippingBox.
            _allBrepFaces = _displaySheets
                .SelectMany(ds => ds.DisplayNodes
                .Select(dn => dn.DisplayFace)).ToList();
            
            GH_Structure<GH_Brep> returnData = new GH_Structure<GH_Brep>();
            // The output tree is built separately, creating DisplaySheets again per branch. Sheet
            // i of branch {0} goes to path {0;i}, so two sheets give {0;0} and {0;1}.
            foreach (var branch in data.Paths)
            {
                var returnedFaces = (data.get_Branch(branch) as List<GH_Sheet>);
                var returnedSheets = new List<Sheet>();

                foreach (var ghSheet in returnedFaces)
                {
                    var sheet = ghSheet.ScriptVariable() as Sheet;
                    // Items that are not Sheets are skipped, so index i counts only the valid
                    // sheets in the branch.
                    if (sheet != null) returnedSheets.Add(sheet);
                }

                for (int i = 0; i < returnedSheets.Count; i++)
                {
                    var ds = new DisplaySheet(returnedSheets[i].FaceGraph.GetFaceNodes(), side, filteredFaceTypes, 
                        DisplaySheet.SheetDisplayModes.ByFaceType);
                    GH_Path newPath = new GH_Path(branch).AppendElement(i);

                    List<GH_Brep> tempDataList = new List<GH_Brep>();
                    foreach (var dn in ds.DisplayNodes)
                        tempDataList.Add(new GH_Brep(dn.DisplayFace));

                    returnData.AppendRange(tempDataList, newPath);
                }
            }

            DA.SetDataTree(0, returnData);
        }

        /// <summary>
        /// Converts the integers to FaceType values, dropping any that the enum does not define, so
        /// [99] gives an empty list. Duplicates are not removed.
        /// </summary>
        static List<FaceType> convertFaceList(List<int> faceTypesToReturn)
        {
            var filteredFaceTypes = new List<FaceType>();

            foreach (var typeInt in faceTypesToReturn)
            {
                if (Enum.IsDefined(typeof(FaceType), typeInt))
                {
                    FaceType faceType = (FaceType)typeInt;
                    filteredFaceTypes.Add(faceType);

                    // Special case: include CounterSinkHole and NoneIsolatedHole if IsolatedHole is included
                    if (faceType == FaceType.IsolatedHole && !filteredFaceTypes.Contains(FaceType.CounterSinkHole))
                    {
                        filteredFaceTypes.Add(FaceType.CounterSinkHole);
                        filteredFaceTypes.Add(FaceType.NoneIsolatedHole);
                    }
                }
            }

            return filteredFaceTypes;
        }
    }
}
