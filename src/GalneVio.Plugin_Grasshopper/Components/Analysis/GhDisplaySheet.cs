/*
 * Shows sheets in the Rhino viewport as colored faces and outputs the filtered face Breps as a
 * data tree. SolveInstance builds one DisplaySheet per input sheet from its topology graph faces,
 * filtered by side and face type and colored by the chosen mode. It turns each face into a colored
 * preview item and grows a shared bounding box. _previewItems, _displaySheets and _previewBB are
 * reset by BeforeSolveInstance and ClearData, filled by SolveInstance, and then read by the
 * drawing, clipping and baking overrides. When the component is placed, AddedToDocument can create
 * a checklist value list and wire it into the Face Types input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Components;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino;
using GalneVio.Plugin_Grasshopper.Components.Attributes;
using GalneVio.Core.Domain;
using GalneVio.Plugin_Grasshopper.Components.Params;
using GalneVio.Core.FaceNodes;
using GalneVio.Plugin_Grasshopper.Display;
using DisplaySheet = GalneVio.Plugin_Grasshopper.Display.DisplaySheet;

namespace GalneVio.Plugin_Grasshopper.Components.Analysis
{
  public class GhDisplaySheet : GH_CustomPreviewComponent
  {
    /// <summary>
    /// Index of the Face Types input, the sixth parameter registered. AddedToDocument and
    /// SolveInstance both read it, so it must follow any reordering of inputs.
    /// </summary>
    private readonly int filterIndexParam = 5;
    /// <summary>
    /// Set from the Txt input on each solve and read by DrawViewportMeshes to decide whether labels
    /// are drawn.
    /// </summary>
    private bool _displayTextInfo;
    private List<DisplaySheet> _displaySheets = new();
    private BoundingBox _previewBB;
    private List<GH_CustomPreviewItem> _previewItems;
    /// <summary>
    /// The starting 20 is also the persistent default of the Text Size input; each solve overwrites
    /// it with the input value.
    /// </summary>
    private int _textSize = 20;

    /// <summary>
    /// When false, AddedToDocument returns before creating the Face Types value list.
    /// </summary>
    public bool AddValueList { get; set; } = true;

    public GhDisplaySheet()
    {
      Name = "Display Sheet";
      NickName = "DS";
      Category = "GalneVio";
      Description =
        "Visualizes sheet objects with color-coded face types (flanges, bends, hems, holes). Allows filtering by face type and direction, and optional displays text info on each face.";
      SubCategory = "Analysis";
    }

    /// <summary>
    /// Baking is offered only after a solve has produced at least one preview face.
    /// </summary>
    public override bool IsBakeCapable => _previewItems != null && _previewItems.Count > 0;

    public override Guid ComponentGuid => new Guid("F8EB9E83-B40B-4A81-B635-EA6579A8D065");

    protected override Bitmap Icon => Properties.Resources.DisplaySheet;

    public override GH_Exposure Exposure => GH_Exposure.tertiary;

    /// <summary>
    /// The union of the preview face boxes from the last solve, or Empty when there are none or
    /// after ClearData.
    /// </summary>
    public override BoundingBox ClippingBox => _previewBB;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
      pManager.AddParameter(new Param_Sheet { Hidden = true },
        "Sheet", "S", "Sheet  object to analyze and display",
        GH_ParamAccess.tree);

      pManager.AddIntegerParameter(
        "Color Mode", "CM",
        "Coloring mode for the sheet",
        GH_ParamAccess.item, 0);
      // Index 1 is Color Mode; the named values 0, 1 and 2 match the cases in ConvertDisplayMode.
      var coloringMode = (Param_Integer)pManager[1];
      coloringMode.AddNamedValue("By Face Type", 0);
      coloringMode.AddNamedValue("By Direction", 1);
      coloringMode.AddNamedValue("By Bend Group", 2);
      coloringMode.Description =
        "Coloring mode for the sheet :\n- By Face Type: Colors by face type (bend=blue, flange=gray, hem=cadetblue, hole=gold, thickness=red)\n- By Direction: Colors by bend direction (up=green, down=red, non-bends=light gray)\n- By Bend Group: Colors by bend group membership (each group has a unique color)";

      pManager.AddBooleanParameter(
        "Display Text Info", "Txt",
        "Toggle display of face type, ID and other details on each face",
        GH_ParamAccess.item, false);


      pManager.AddIntegerParameter(
        "Text Size", "TS",
        "Size of the text to display on each face",
        GH_ParamAccess.item, _textSize);

      // Built by hand so it can carry named values and a persistent default of -1 ("All"), which
      // SolveInstance passes on to DisplaySheet.
      var sideToDisplay = new Param_Integer();
      sideToDisplay.AddNamedValue("All", -1);
      sideToDisplay.AddNamedValue("First", 0);
      sideToDisplay.AddNamedValue("Second", 1);
      sideToDisplay.PersistentData.Append(new GH_Integer(-1));
      pManager.AddParameter(
        sideToDisplay,
        "Side", "S",
        "Select which side of the sheet to display: All, First, or Second",
        GH_ParamAccess.item);

      // The integers received here go through ConvertFaceList, which drops any value not defined
      // in FaceType.
      pManager.AddIntegerParameter(
        "Face Types", "FT",
        "Select face types to include in visualization (flanges, bends, hems, holes, etc.)",
        GH_ParamAccess.list);

      pManager.HideParameter(0);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
      pManager.AddBrepParameter(
        "Sheet Faces", "SF", "All filtered faces", GH_ParamAccess.tree);
      pManager.HideParameter(0);
    }

    /// <summary>
    /// Nulling the lists makes the drawing and bake methods return early, and IsBakeCapable becomes
    /// false.
    /// </summary>
    public override void ClearData()
    {
      base.ClearData();
      _previewItems = null;
      _displaySheets = null;
      _previewBB = BoundingBox.Empty;
    }

    /// <summary>
    /// Starts each solve with empty collections so results from an earlier run are never drawn or
    /// baked.
    /// </summary>
    protected override void BeforeSolveInstance()
    {
      _previewItems = new List<GH_CustomPreviewItem>();
      _displaySheets = new();
      _previewBB = BoundingBox.Empty;
      base.BeforeSolveInstance();
    }

    public override void AppendRenderGeometry(GH_RenderArgs args)
    {
      if (_previewItems == null) return;

      foreach (var item in _previewItems)
        item.PushToRenderPipeline(args);
    }

    public override void DrawViewportMeshes(IGH_PreviewArgs args)
    {
      if (Locked || _previewItems == null) return;

      // A selected component draws every face with the selection material; otherwise each face
      // uses its own shader.
      if (Attributes.Selected)
      {
        var arguments = new GH_PreviewMeshArgs(args.Viewport, args.Display, args.ShadeMaterial_Selected, args.MeshingParameters);
        foreach (var item in _previewItems)
          item.Geometry.DrawViewportMeshes(arguments);
      }
      else
      {
        foreach (var item in _previewItems)
        {
          var arguments = new GH_PreviewMeshArgs(args.Viewport, args.Display, item.Shader, args.MeshingParameters);
          item.Geometry.DrawViewportMeshes(arguments);
        }
      }


      // Display the Display info for each face: (NODES, POINTS, TEXT)
      if (_displayTextInfo && _displaySheets != null)
        foreach (var edge in _displaySheets)
        foreach (var node in edge.DisplayNodes)
        {
          // Draw2dText places the label middle-justified at the screen projection of the node
          // point, using the Text Size input as its height.
          var point = new Point3d(node.DisplayPoint.X, node.DisplayPoint.Y, node.DisplayPoint.Z);
          args.Display.Draw2dText(node.DisplayInfo, node.TextColor, point, true, _textSize);
        }
    }

    /// <summary>
    /// Creates a checklist of face types with every item selected, places it 200 units left of the
    /// component and connects it to Face Types.
    /// </summary>
    public override void AddedToDocument(GH_Document document)
    {
      base.AddedToDocument(document);

      if (!AddValueList) return;

      var grasshopperDocument = OnPingDocument();
      if (grasshopperDocument != null)
      {
        // Returns when Face Types already has a source, so a second list is not added.
        if (Params.Input[filterIndexParam].SourceCount > 0) return;

        var filterTypeList = new GH_ValueList
        {
          Name = "Face Types",
          ListMode = GH_ValueListMode.CheckList
        };
        filterTypeList.Name = "Face Types";
        filterTypeList.NickName = "Face Types";
        filterTypeList.Description =
          "Select face types to include in visualization (flanges, bends, hems, holes, etc.)";
        // Item names are the FaceTypes keys and item values are its values. Every item starts
        // selected, so all types are shown by default.
        filterTypeList.ListItems.Clear();

        // Add all face type options
        foreach (var faceTypeOption in DisplaySheet.FaceTypes)
          filterTypeList.ListItems.Add(new GH_ValueListItem(faceTypeOption.Key, faceTypeOption.Value));

        // Select all items
        foreach (var item in filterTypeList.ListItems)
          item.Selected = true;


        grasshopperDocument.AddObject(filterTypeList, false, int.MaxValue);

        // Explicitly position the value list to the left of this component
        if (Attributes != null && filterTypeList.Attributes != null)
        {
          var componentPosition = Attributes.Pivot;
          filterTypeList.Attributes.Pivot = new PointF(componentPosition.X - 200, componentPosition.Y);
        }

        if (Params.Input.Count > 1)
          Params.Input[filterIndexParam].AddSource(filterTypeList);
      }
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
      // Fetch all inputs
      DA.GetDataTree(0, out GH_Structure<GH_Sheet> gsSheets);

      // An empty input only raises a warning; the solve continues and produces empty preview and
      // output.
      if (gsSheets.DataCount == 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No graphs found");

      var side = -1; // <--  default : -1 == All, 0 == First, 1 == Second
      _displayTextInfo = false;
      var faceTypesToReturnIndexer = new List<int>();

      // Flattens every branch in order for the preview. Branch structure matters only for the
      // output tree built further down.
      var inputSheets = gsSheets.AllData(true).Select(i => i.ScriptVariable() as Sheet).ToList();

      // If reading Color Mode fails, the value stays 1, which maps to ByDirection.
      var displayMode = 1;
      DA.GetData(1, ref displayMode);
      DA.GetData(2, ref _displayTextInfo);
      DA.GetData(3, ref _textSize);
      DA.GetData(4, ref side);
      DA.GetDataList(filterIndexParam, faceTypesToReturnIndexer);

      // Selecting value 5 also adds value 7; ConvertFaceList then casts both to FaceType.
      if (faceTypesToReturnIndexer.Contains(5)) faceTypesToReturnIndexer.Add(7);

      var allowedTypes = ConvertFaceList(faceTypesToReturnIndexer);
      var convertdDisplayMode = ConvertDisplayMode(displayMode);

      // Preview sheets use the chosen color mode; the output pass below builds its own sheets.
      _displaySheets = inputSheets
        .Select(gs => new DisplaySheet(gs.TopologyGraph.Faces, side, allowedTypes, convertdDisplayMode)).ToList();

      _previewItems = new List<GH_CustomPreviewItem>();
      _previewBB = BoundingBox.Empty;

      // Creating Preview Items
      foreach (var edge in _displaySheets)
      foreach (var node in edge.DisplayNodes)
      {
        // Nodes without a face get no preview item and add nothing to the clipping box, but their
        // text labels are still drawn.
        if (node.DisplayFace == null)
          continue;

        // The material's Value becomes the shader for unselected drawing, and the same color is
        // stored on the item for baking.
        var materialGoo = new GH_Material(node.DisplayColor);
        var previewItem = new GH_CustomPreviewItem
        {
          Geometry = new GH_Brep(node.DisplayFace),
          Shader = materialGoo.Value,
          Colour = node.DisplayColor,
          Material = materialGoo
        };

        _previewItems.Add(previewItem);
        _previewBB.Union(node.DisplayFace.GetBoundingBox(false));
      }

      // Create output tree
      var outputTree = new GH_Structure<GH_Brep>();

      // Process each input branch
      foreach (var path in gsSheets.Paths)
      {
        // Get all sheets from this branch
        var sheetGooList = gsSheets.get_Branch(path) as List<GH_Sheet>;
        // Goo whose ScriptVariable is not a Sheet is dropped, so the index i counts only valid
        // sheets in the branch.
        var sheetList = new List<Sheet>();
        if (sheetGooList != null)
          foreach (var sheetGoo in sheetGooList)
          {
            var sheet = sheetGoo?.ScriptVariable() as Sheet;
            if (sheet != null)
              sheetList.Add(sheet);
          }

        // Process each sheet in this branch
        for (var i = 0; i < sheetList.Count; i++)
        {
          // Create display sheet for visualization
          var displaySheet = new DisplaySheet(
            sheetList[i].TopologyGraph.Faces,
            side,
            allowedTypes,
            DisplaySheet.SheetDisplayModes.ByFaceType
          );

          // Create output path: append original branch path with sheet index
          var outputPath = new GH_Path(path).AppendElement(i);

          // Add display faces to output tree
          var breps = new List<GH_Brep>();
          // The output always uses ByFaceType coloring with the same side and type filters as the
          // preview. Unlike the preview loop, it does not skip nodes whose DisplayFace is null.
          foreach (var node in displaySheet.DisplayNodes)
            breps.Add(new GH_Brep(node.DisplayFace));

          // Each sheet gets its own sub-branch; for example, two sheets in branch {0;1} give
          // branches {0;1;0} and {0;1;1}.
          outputTree.AppendRange(breps, outputPath);
        }
      }

      DA.SetDataTree(0, outputTree);
    }


    public override void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> objectIds)
    {
      if (_previewItems == null || _previewItems.Count == 0)
        return;

      // Falls back to the document's default attributes when none are supplied.
      if (att == null)
        att = doc.CreateDefaultAttributes();

      foreach (var previewItem in _previewItems)
      {
        var id = previewItem.PushToRhinoDocument(doc, att);
        // Ids equal to Guid.Empty are not reported back to the caller.
        if (id != Guid.Empty)
          objectIds.Add(id);
      }
    }

    /// <summary>
    /// Casts each integer defined in FaceType and drops the rest. IsolatedHole also brings in
    /// CounterSinkHole and NoneIsolatedHole unless CounterSinkHole is already present, so the same
    /// type can appear more than once.
    /// </summary>
    private static List<FaceType> ConvertFaceList(List<int> faceTypesToReturn)
    {
      var convertedFaceTypes = new List<FaceType>();

      foreach (var value in faceTypesToReturn)
      {
        // Check if the value is defined in the FaceType enum
        if (Enum.IsDefined(typeof(FaceType), value))
        {
          var fType = (FaceType)value;

          convertedFaceTypes.Add(fType);

          // Check if it's an isolated hole and add counterparts
          if (fType == FaceType.IsolatedHole && !convertedFaceTypes.Contains(FaceType.CounterSinkHole))
          {
            convertedFaceTypes.Add(FaceType.CounterSinkHole);
            convertedFaceTypes.Add(FaceType.NoneIsolatedHole);
          }
        }
      }

      return convertedFaceTypes;
    }

    private static DisplaySheet.SheetDisplayModes ConvertDisplayMode(int displayMode)
    {
      // Any value outside 0 to 2, such as 3 or -1, falls back to ByFaceType.
      return displayMode switch
      {
        0 => DisplaySheet.SheetDisplayModes.ByFaceType,
        1 => DisplaySheet.SheetDisplayModes.ByDirection,
        2 => DisplaySheet.SheetDisplayModes.ByBendGroup,
        _ => DisplaySheet.SheetDisplayModes.ByFaceType
      };
    }
  }
}
