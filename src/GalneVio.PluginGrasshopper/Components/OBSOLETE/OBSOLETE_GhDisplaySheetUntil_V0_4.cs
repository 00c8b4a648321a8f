/*
 * Shows sheet metal parts in the Rhino viewport and outputs their faces. SolveInstance reads a
 * tree of sheets, filters each sheet's face nodes by side and face type into DisplaySheet objects,
 * and stores the result in fields. DrawViewportWires and ClippingBox later read those fields, so
 * the viewport shows the result of the last solve. Faces are also output as a tree, with one
 * branch per valid sheet. When the component is placed, it can create a checklist value list of
 * face types, with every item selected, and wire it to the face-type input.
 */
using Common;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Nesting;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes.Enums;
using GalneVio.PluginGrasshopper.Components.Params;
using GalneVio.PluginGrasshopper.Display;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    public class OBSOLETE_GhDisplaySheetUntil_V0_4 : GH_Component
    {
        /// <summary>
        /// Every displayed face across all sheets, flattened. It is null until the first solve,
        /// which ClippingBox treats as empty.
        /// </summary>
        private List<Brep> _allBrepFaces;
        private bool _displayTextInfo;
        /// <summary>
        /// Position of the "Face Types" input, which is the fifth parameter registered.
        /// AddedToDocument and SolveInstance both reach that input through this field, so it must
        /// match the registration order.
        /// </summary>
        private readonly int filterIndexParam = 4;
        /// <summary>
        /// Sheets built by the last solve. The list starts empty, so drawing before any solve does
        /// nothing.
        /// </summary>
        private List<DisplaySheet> _displaySheets = new List<DisplaySheet>();
        /// <summary>
        /// Serves as the default of the Text Size input and is overwritten with the input value on
        /// each solve.
        /// </summary>
        private int _textSize = 20;

        /// <summary>
        /// When false, AddedToDocument leaves the face-type input unconnected.
        /// </summary>
        public bool AddValueList { get; set; } = true;

        public OBSOLETE_GhDisplaySheetUntil_V0_4() : base("Display Sheet", "SD", "Visualizes sheet metal objects with color-coded face types (flanges, bends, hems, holes) and optional text annotations. Allows filtering by face type and side selection for comprehensive analysis and verification.", "GalneVio", "Analysis")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        public override bool IsBakeCapable => false;

        protected override System.Drawing.Bitmap Icon => Icons.Icon03Alt();

        public override Guid ComponentGuid => new Guid("954D93D7-9EBB-47E6-8FCE-EB030C39BBF7");

        public override BoundingBox ClippingBox
        {
            get
            {
                // With nothing solved, the empty box adds nothing to the preview extents.
                if (_allBrepFaces == null || _allBrepFaces.Count == 0)
                {
                    return BoundingBox.Empty;
                }

                BoundingBox combinedBoundingBox = BoundingBox.Empty;
                foreach (var brepFace in _allBrepFaces)
                {
                    // Unions each face's fast, non-accurate box so that preview geometry is not
                    // clipped by the viewport.
                    combinedBoundingBox.Union(brepFace.GetBoundingBox(false));
                }
                return combinedBoundingBox;
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_Sheet { Hidden = true }, "Sheet", "S", "Sheet metal object to analyze and display", GH_ParamAccess.tree);
            pManager.AddBooleanParameter("Display Text Info", "Txt", "Toggle display of face type, ID and other details on each face", GH_ParamAccess.item, false);
            pManager.AddIntegerParameter("Text Size", "TS", "Size of the text to display on each face", GH_ParamAccess.item, _textSize);

            // Add side filter as parameter 3
            var sideParam = new Param_Integer();
            // Named values let a value list or slider show the labels "All", "First" and "Second"
            // while passing -1, 0 or 1.
            sideParam.AddNamedValue("All", -1);
            sideParam.AddNamedValue("First", 0);
            sideParam.AddNamedValue("Second", 1);
            // With the persistent -1, all sides are shown when nothing is connected.
            sideParam.PersistentData.Append(new GH_Integer(-1));
            pManager.AddParameter(sideParam, "Side", "S", "Select which side of the sheet metal to display: All, First, or Second", GH_ParamAccess.item);

            pManager.AddIntegerParameter("Face Types", "FT", "Select face types to include in visualization (flanges, bends, hems, holes, etc.)", GH_ParamAccess.list);
            // Hides the preview of the sheet input, so only this component's colored faces are
            // drawn.
            pManager.HideParameter(0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Sheet Faces", "SF", "All filtered faces", GH_ParamAccess.tree);
            // Hides the preview of the output faces, which DrawViewportWires already draws in
            // color.
            pManager.HideParameter(0);
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);

            if (_displaySheets is null)
            {
                return;
            }

            // In shaded preview mode the faces are filled. In any other mode only the edges of
            // each face are drawn, at a thickness of 2.
            var displayMode = Grasshopper.Instances.ActiveCanvas.Document.PreviewMode;

            foreach (var displaySheet in _displaySheets)
            {
                foreach (var node in displaySheet.DisplayNodes)
                {
                    var brepColor = node.DisplayColor;
                    var brepPoint = node.DisplayPoint;
                    var brepInfo = node.DisplayInfo;
                    var face = node.DisplayFace;
                    var faceId = node.FaceIndex;
                    var textColor = node.TextColor;

                    var displayMaterial = new Rhino.Display.DisplayMaterial(brepColor);
                    if (displayMode == GH_PreviewMode.Shaded)
                    {
                        args.Display.DrawBrepShaded(face, displayMaterial);
                    }
                    else
                    {
                        foreach (var edge in face.Edges)
                        {
                            args.Display.DrawCurve(edge, brepColor, 2);
                        }
                    }

                    if (_displayTextInfo)
                    {
                        var textLocation = new Point3d(brepPoint.X, brepPoint.Y, brepPoint.Z);
                        // The text is centered on the node's display point at the current text
                        // size.
                        args.Display.Draw2dText(brepInfo, textColor, textLocation, true, _textSize);
                    }
                }
            }
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);

            if (AddValueList == false)
            {
                return;
            }

            var doc = OnPingDocument();
            if (doc != null)
            {
                // Check if the face type parameter already has a source
                if (Params.Input[filterIndexParam].SourceCount > 0)
                {
                    return;
                }

                var valueList = new Grasshopper.Kernel.Special.GH_ValueList();
                valueList.Name = "Face Types";
                valueList.ListMode = Grasshopper.Kernel.Special.GH_ValueListMode.CheckList;

                // This is the same object as valueList, so the names set here replace the earlier
                // one.
                var faceComponent = valueList;
                faceComponent.Name = "Face Types";
                faceComponent.NickName = "Face Types";
                faceComponent.Description = "Select face types to include in visualization (flanges, bends, hems, holes, etc.)";

                // Empties the list so that only face types appear.
                faceComponent.ListItems.Clear();

                foreach (var faceType in DisplaySheet.FaceTypes)
                {
                    // Each FaceTypes entry becomes an item, with its key as the label and its
                    // value as the expression passed to the input.
                    faceComponent.ListItems.Add(new Grasshopper.Kernel.Special.GH_ValueListItem(faceType.Key, faceType.Value));
                }

                foreach (var item in faceComponent.ListItems)
                {
                    item.Selected = true;
                }

                doc.AddObject(faceComponent, false);

                // Position the component beside the parent
                if (Attributes != null && faceComponent.Attributes != null)
                {
                    var parentPivot = Attributes.Pivot;
                    // Places the list 200 units to the left of this component, at the same height.
                    faceComponent.Attributes.Pivot = new System.Drawing.PointF(parentPivot.X - 200, parentPivot.Y);
                }

                // Connect to the face parameter
                if (Params.Input.Count > 1)
                {
                    Params.Input[filterIndexParam].AddSource(faceComponent);
                }
            }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var shm_tree = new GH_Structure<GH_Sheet>();

            DA.GetDataTree(0, out shm_tree);


            // An empty tree only adds a remark. The solve continues and outputs an empty tree.
            if (shm_tree.DataCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "No graphs found");
            }

            // Side filter parameter (-1: all, 0: first, 1: second)
            int side = -1;

            // display true to show the text info
            _displayTextInfo = false;

            List<int> faceTypesToReturn = new List<int>();

            // Flattens every branch into one list of sheets for the viewport. The per-branch
            // output is built separately below.
            var shmTree = shm_tree.AllData(true).Cast<IGH_Goo>().Select(i => i.ScriptVariable() as Sheet).ToList();

            DA.GetData(1, ref _displayTextInfo);
            DA.GetData(2, ref _textSize);
            DA.GetData(3, ref side);
            DA.GetDataList(filterIndexParam, faceTypesToReturn);

            // Traced with input [IsolatedHole], this produces [IsolatedHole, CounterSinkHole].
            // convertFaceList then yields IsolatedHole, CounterSinkHole, NoneIsolatedHole and
            // CounterSinkHole.
            if (faceTypesToReturn.Contains((int)FaceType.IsolatedHole))
            {
                faceTypesToReturn.Add((int)FaceType.CounterSinkHole);
            }

            var ft = convertFaceList(faceTypesToReturn);

            //  Update the display

            _displaySheets = shmTree.Select(gs => new DisplaySheet(gs.FaceGraph.GetFaceNodes(), side, ft, DisplaySheet.SheetDisplayModes.ByFaceType)).ToList();

            // Caches every face for ClippingBox.
            _allBrepFaces = _displaySheets.SelectMany(ds => ds.DisplayNodes.Select(dn => dn.DisplayFace)).ToList();

            var outputFaces = new GH_Structure<GH_Brep>();

            // convert tree of shmTree to a tree of sheets

            foreach (var path in shm_tree.Paths)
            {
                // A GH_Structure branch is a List<GH_Sheet>, so this cast yields the branch
                // itself.
                var branch = shm_tree[path] as List<GH_Sheet>;

                var _shmTree = new List<Sheet>();

                foreach (var ghSheet in branch)
                {
                    // Null items and items that are not sheets are skipped, so index i counts only
                    // valid sheets in the branch.
                    if (ghSheet?.ScriptVariable() is Sheet sheet)
                    {
                        _shmTree.Add(sheet);
                    }
                }

                for (int i = 0; i < _shmTree.Count; i++)
                {
                    // A DisplaySheet is rebuilt per sheet with the same side and filter, so the
                    // output faces match the faces that are drawn.
                    var displaySheet = new DisplaySheet(_shmTree[i].FaceGraph.GetFaceNodes(), side, ft, DisplaySheet.SheetDisplayModes.ByFaceType);

                    // For example, the second valid sheet in branch {0;1} goes to path {0;1;1}.
                    var targetPath = new GH_Path(path).AppendElement(i);

                    var displayFaces = new List<GH_Brep>();

                    foreach (var face in displaySheet.DisplayNodes)
                    {
                        displayFaces.Add(new GH_Brep(face.DisplayFace));
                    }

                    outputFaces.AppendRange(displayFaces, targetPath);
                }
            }

            DA.SetDataTree(0, outputFaces);
        }

        /// <summary>
        /// Integers that are not defined FaceType values are dropped. IsolatedHole also brings in
        /// CounterSinkHole and NoneIsolatedHole, unless CounterSinkHole is already in the list.
        /// </summary>
        private static List<FaceType> convertFaceList(List<int> faceTypesToReturn)
        {
            List<FaceType> ft = new List<FaceType>();

            foreach (var type in faceTypesToReturn)
            {
                if (Enum.IsDefined(typeof(FaceType), type))
                {
                    var _type = (FaceType)type;
                    ft.Add(_type);

                    // Only CounterSinkHole is checked. For example, [CounterSinkHole,
                    // IsolatedHole] returns those two without NoneIsolatedHole.
                    if (_type == FaceType.IsolatedHole && !ft.Contains(FaceType.CounterSinkHole))
                    {
                        ft.Add(FaceType.CounterSinkHole);
                        ft.Add(FaceType.NoneIsolatedHole);
                    }
                }
            }

            return ft;
        }
    }
}
