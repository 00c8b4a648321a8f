/*
 * Previews sheets with their faces colored by type and optionally labeled, filtered by side and by
 * the chosen face types. It also outputs the kept faces as a Brep tree that mirrors the input
 * tree, with one sub-branch per sheet. SolveInstance stores DisplaySheet objects in _displaySheets
 * and their faces in _allBrepFaces; DrawViewportWires and ClippingBox read these later, so the
 * preview reflects the last solve. Display sheets are built twice per solve: once as a flat list
 * for the preview and once per branch for the output. When the component is placed,
 * AddedToDocument can attach a checklist of face types to the filter input.
 */
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;
using GalneVio.Core.Domain;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Utils;
using GalneVio.Plugin_Grasshopper.Components.Params;
using GalneVio.Plugin_Grasshopper.Display;
using GalneVio.Properties;
using Param_Integer = Grasshopper.Kernel.Parameters.Param_Integer;

namespace GalneVio.Plugin_Grasshopper.Components.OBSOLETE;

public class OBSOLETE_GhDisplaySheet_UntilV0_3 : GH_Component
{
    /// <summary>
    /// Index of the Face Types input, shared by AddedToDocument and SolveInstance; reordering the
    /// inputs requires changing it.
    /// </summary>
    private readonly int filterIndexParam = 3;
    /// <summary>
    /// Null until the first solve, in which case ClippingBox reports an empty box.
    /// </summary>
    private List<Brep> _allBrepFaces;
    private bool _displayTextInfo;

    private List<DisplaySheet> _displaySheets = new();

    /// <summary>
    /// When false, AddedToDocument skips creating and wiring the face-type checklist.
    /// </summary>
    public bool AddValueList { get; set; } = true;

    public OBSOLETE_GhDisplaySheet_UntilV0_3()
        : base(
            "Display Sheet",
            "SD",
            "Visualizes sheet objects with color-coded face types (flanges, bends, hems, holes) and optional text annotations. Allows filtering by face type and side selection for comprehensive analysis and verification.",
            "GalneVio",
            "Utils")
    {
    }

    public override bool IsBakeCapable => false;
    protected override Bitmap Icon => Resources.DisplaySheet;
    public override GH_Exposure Exposure => GH_Exposure.hidden;
    public override Guid ComponentGuid => new("f0995518-1f45-4c28-9bfc-889470484cb2");

    public override BoundingBox ClippingBox
    {
        get
        {
            if (_allBrepFaces == null || _allBrepFaces.Count == 0) return BoundingBox.Empty;
            var boundingBox = BoundingBox.Empty;
            // GetBoundingBox(false) uses the fast, non-tight estimate, so the box may be somewhat
            // larger than the faces.
            foreach (var brep in _allBrepFaces) boundingBox.Union(brep.GetBoundingBox(false));
            return boundingBox;
        }
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        // The Sheet input's own preview is hidden so that only the colored faces drawn below are
        // visible.
        var param = new Param_Sheet();
        param.Hidden = true;
        pManager.AddParameter(param,
            "Sheet", "S",
            "Sheet metal object to analyze and display",
            GH_ParamAccess.tree);

        pManager.AddBooleanParameter(
            "Display Text Info", "Txt",
            "Toggle display of face type, ID and other details on each face",
            GH_ParamAccess.item, false);

        var sideParam = new Param_Integer();
        sideParam.AddNamedValue("All", -1);
        sideParam.AddNamedValue("First", 0);
        sideParam.AddNamedValue("Second", 1);
        // The persistent default -1 (All) applies when nothing is connected to Side.
        sideParam.PersistentData.Append(new GH_Integer(-1));

        pManager.AddParameter(sideParam,
            "Side", "S",
            "Select which side of the sheet metal to display: All, First, or Second",
            GH_ParamAccess.item);

        pManager.AddIntegerParameter("Face Types", "FT",
            "Select face types to include in visualization (flanges, bends, hems, holes, etc.)",
            GH_ParamAccess.list);

        pManager.HideParameter(0);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Sheet Faces", "SF", "All filtered faces", GH_ParamAccess.tree);
        // The output preview is hidden so its faces are not drawn over the colored display.
        pManager.HideParameter(0);
    }

    public override void DrawViewportWires(IGH_PreviewArgs args)
    {
        base.DrawViewportWires(args);
        if (_displaySheets == null) return;

        var mode = Instances.ActiveCanvas.Document.PreviewMode;

        foreach (var sheet in _displaySheets)
        foreach (var node in sheet.DisplayNodes)
        {
            var color = node.DisplayColor;
            var position = node.DisplayPoint;
            var label = node.DisplayInfo;
            var face = node.DisplayFace;
            var index = node.FaceIndex;
            var textColor = node.TextColor;

            var material = new DisplayMaterial(color);


            // Shaded preview fills each face with its color; any other mode draws only the face
            // edges at width 2.
            if (mode == GH_PreviewMode.Shaded)
                args.Display.DrawBrepShaded(face, material);
            else
                foreach (var edge in face.Edges)
                    args.Display.DrawCurve(edge, color, 2);

            // The label and a point are drawn only when the text toggle was on in the last solve.
            // The point uses the face color brightened by a factor of 1.2.
            if (_displayTextInfo)
            {
                var point = new Point3d(position.X, position.Y, position.Z);
                args.Display.Draw2dText(label, textColor, point, true, 14);
                args.Display.DrawPoint(position, PointStyle.RoundSimple, 5,
                    color.AdjustColorBrightness(1.2f, 1f));
            }
        }
    }

    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        if (!AddValueList) return;

        var doc = OnPingDocument();

        if (doc != null)
        {
            // Does nothing if Face Types already has a source, so a second checklist is never
            // added.
            if (Params.Input[filterIndexParam].SourceCount > 0) return;

            var valueList = new GH_ValueList();
            valueList.Name = "Face Types";
            valueList.ListMode = GH_ValueListMode.CheckList;

            var list = valueList;

            list.Name = "Face Types";
            list.NickName = "Face Types";
            list.Description = "Select face types to include in visualization (flanges, bends, hems, holes, etc.)";

            list.ListItems.Clear();
            // One item per DisplaySheet.FaceTypes entry, using the key as its name and the value
            // as its expression. All items are then selected, so every type shows by default.
            foreach (var kvp in DisplaySheet.FaceTypes) list.ListItems.Add(new GH_ValueListItem(kvp.Key, kvp.Value));
            foreach (var item in list.ListItems) item.Selected = true;
            doc.AddObject(list, false, int.MaxValue);

            if (Attributes != null && list.Attributes != null)
            {
                var pivot = Attributes.Pivot;
                // The checklist is placed 200 units to the left of this component, at the same
                // height.
                list.Attributes.Pivot = new PointF(pivot.X - 200, pivot.Y);
            }

            if (Params.Input.Count > 1) Params.Input[filterIndexParam].AddSource(list);
        }
    }


    protected override void SolveInstance(IGH_DataAccess DA)
    {
        var itemTree = new GH_Structure<GH_Sheet>();
        DA.GetDataTree(0, out itemTree);
        // An empty tree only warns; the solve continues and produces an empty output tree.
        if (itemTree.DataCount == 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No graphs found");

        var side = -1;
        // Reset before GetData so a value from the previous solve cannot linger if the toggle
        // cannot be read.
        _displayTextInfo = false;
        var faceTypes = new List<int>();


        // AllData(true) skips null items, which gives one flat list across all branches for the
        // preview.
        var sheetsList =
            itemTree.AllData(true).Select(i => i.ScriptVariable() as Sheet).ToList();

        DA.GetData(1, ref _displayTextInfo);
        DA.GetData(2, ref side);
        DA.GetDataList(filterIndexParam, faceTypes);

        // Selecting CounterSinkHole also brings in ConeIsolatedHole, e.g. a selection of
        // [CounterSinkHole] filters as [CounterSinkHole, ConeIsolatedHole].
        if (faceTypes.Contains((int)FaceType.CounterSinkHole)) faceTypes.Add((int)FaceType.ConeIsolatedHole);
        var allowedTypes = convertFaceList(faceTypes);


        _displaySheets = sheetsList.Select(gs =>
            new DisplaySheet(gs.TopologyGraph.Faces, side, allowedTypes, DisplaySheet.SheetDisplayModes.ByFaceType)
        ).ToList();

        // Faces from all display sheets, kept so that ClippingBox can enclose the whole preview.
        _allBrepFaces = _displaySheets.SelectMany(ds => ds.DisplayNodes.Select(dn => dn.DisplayFace)).ToList();


        var tree = new GH_Structure<GH_Brep>();

        // Sheet i of the branch at path P goes to path P;i. For example, branch {0} holding two
        // sheets yields {0;0} and {0;1}.
        foreach (var path in itemTree.Paths)
        {
            var branch = itemTree.get_Branch(path);
            var sheets = branch as List<GH_Sheet>;

            var sheetList = new List<Sheet>();
            foreach (var graph in sheets!)
            {
                var sheetObj = graph.ScriptVariable() as Sheet;
                // Items that are not Sheets are skipped, so i counts only valid sheets in the
                // branch.
                if (sheetObj != null) sheetList.Add(sheetObj);
            }

            for (var i = 0; i < sheetList.Count; i++)
            {
                var sheet = sheetList[i];

                // Built again from the same filters rather than reusing the preview list, which is
                // flat and loses the branch structure.
                var displaySheet = new DisplaySheet(sheet.TopologyGraph.Faces, side, allowedTypes,
                    DisplaySheet.SheetDisplayModes.ByFaceType);


                // Create a new path for the branch in the tree
                var newPath = new GH_Path(path).AppendElement(i);

                var branchName = new List<GH_Brep>();
                foreach (var node in displaySheet.DisplayNodes) branchName.Add(new GH_Brep(node.DisplayFace));
                tree.AppendRange(branchName, newPath);
            }
        }

        DA.SetDataTree(0, tree);
    }

    /// <summary>
    /// Integers not defined in FaceType are dropped, and repeated values are kept. Adding
    /// IsolatedHole also adds CounterSinkHole and NoneIsolatedHole unless CounterSinkHole is
    /// already in the list. For example, [IsolatedHole] becomes [IsolatedHole, CounterSinkHole,
    /// NoneIsolatedHole].
    /// </summary>
    private static List<FaceType> convertFaceList(List<int> faceTypesToReturn)
    {
        var allowedTypes = new List<FaceType>();


        foreach (var item in faceTypesToReturn)
            if (Enum.IsDefined(typeof(FaceType), item))
            {
                var faceType = (FaceType)item;
                allowedTypes.Add(faceType);
                if (faceType == FaceType.IsolatedHole)
                    if (!allowedTypes.Contains(FaceType.CounterSinkHole))
                    {
                        allowedTypes.Add(FaceType.CounterSinkHole);
                        allowedTypes.Add(FaceType.NoneIsolatedHole);
                    }
            }

        return allowedTypes;
    }
}
