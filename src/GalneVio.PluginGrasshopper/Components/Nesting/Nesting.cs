/*
 * Takes unrolled sheet-metal parts, groups them by sheet thickness, turns each part into a
 * polyline outline with its larger holes, and nests each group with PackingDynamics. If no bound
 * is valid, each group is packed into one unconstrained layout and every placed part gets bound
 * index 0. Otherwise the bounds are filled in list order, and after each bound the packed parts
 * are removed from the remaining set by Id. The four output lists are parallel, with one outline,
 * plane, thickness label and bound index per placed part, in placement order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using GalneVio.Core.Nesting.Entities;
using GalneVio.Core.Nesting.Algorithms;
using GalneVio.Core.Unroller;

namespace GalneVio.PluginGrasshopper.Components.Nesting;

public class Nesting : GH_Component
{
    /// <summary>
    /// GH_Exposure.hidden keeps the component off the ribbon tabs, though it stays a normal
    /// component when placed on the canvas.
    /// </summary>
    public override GH_Exposure Exposure { get; } = GH_Exposure.hidden;
    
    public Nesting() 
        : base("Nesting", 
               "N",
               "Nest Sheet Metal Parts",
               "GalneVio", 
               "Nesting") { }

    /// <summary>
    /// Grasshopper uses this Guid to find the component in saved definitions, so changing it stops
    /// existing files from loading this component.
    /// </summary>
    public override Guid ComponentGuid => new Guid("3E3C2D87-2094-473F-9706-DB8D0052BC3E");

    protected override System.Drawing.Bitmap? Icon => null;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        // SolveInstance reads these inputs by index 0 to 5, so adding or reordering parameters
        // here must be matched by the GetData calls.
        pManager.AddGenericParameter("Unroll Results", "U", "Unroll results to nest",
            GH_ParamAccess.list);
        pManager.AddRectangleParameter("Bounds", "B", 
            "Bounds for nesting - provide multiple to fill sequentially (if empty, will auto-size)",
            GH_ParamAccess.list);
        pManager.AddNumberParameter("Spacing", "S",
            "Gap between parts (default: 2.0)", GH_ParamAccess.item, 2.0);
        // The registered default of 100 is the value that reaches SolveInstance when nothing is
        // connected, and it matches the fallback below.
        pManager.AddIntegerParameter("Iterations", "I",
            "Max iterations for optimization (default: 1000)",
            GH_ParamAccess.item, 100);
        pManager.AddBooleanParameter("Inside Nesting", "IN",
            "Allow placing parts inside holes (default: false)",
            GH_ParamAccess.item, false);
        pManager.AddNumberParameter("Min Hole Area", "MHA",
            "Minimum hole area to consider for nesting (default: 100.0)",
            GH_ParamAccess.item, 100.0);

        // Make bounds optional
        pManager[1].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        // Outputs are written by index 0 to 4 at the end of SolveInstance, so this order must stay
        // in step with the SetData calls.
        pManager.AddCurveParameter("Nested Outlines", "O", 
            "Nested part outlines (transformed)", GH_ParamAccess.list);
        pManager.AddPlaneParameter("Transforms", "T",
            "Transformation planes for each part", GH_ParamAccess.list);
        pManager.AddTextParameter("Thickness Groups", "TG",
            "Thickness value for each part", GH_ParamAccess.list);
        pManager.AddIntegerParameter("Bound Index", "BI",
            "Index of bound each part was placed in", GH_ParamAccess.list);
        pManager.AddTextParameter("Info", "I",
            "Nesting information", GH_ParamAccess.item);
    }

    /// <summary>
    /// Works in three stages: it reads the inputs, then packs each thickness group in automatic or
    /// bounded mode, then writes all outputs at once. If no part is placed in any group, it reports
    /// an error and writes no outputs.
    /// </summary>
    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // Get inputs
        var unrollResults = new List<UnrollerResult>();
        // These locals hold the fallback values. A GetData call that finds no data leaves its
        // variable unchanged.
        var bounds = new List<Rectangle3d>();
        double spacing = 2.0;
        int iterations = 100;
        bool insideNesting = false;
        double minHoleArea = 100.0;

        // Without unroll data the solve stops quietly and sets no outputs.
        if (!DA.GetDataList(0, unrollResults))
        {
            return;
        }

        // The return value is ignored because bounds are optional. An empty list selects automatic
        // mode.
        DA.GetDataList(1, bounds);
        DA.GetData(2, ref spacing);
        DA.GetData(3, ref iterations);
        DA.GetData(4, ref insideNesting);
        DA.GetData(5, ref minHoleArea);

        if (unrollResults.Count == 0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No unroll results provided");
            return;
        }

        // Any exception from grouping, extraction or packing is turned into an error message
        // instead of escaping the component.
        try
        {
            // Group unroll results by thickness
            var thicknessGroups = GroupByThickness(unrollResults);

            var allShapes = new List<Curve>();
            var allTransforms = new List<Plane>();
            var allThicknesses = new List<string>();
            var allBoundIndices = new List<int>();
            var infoMessages = new List<string>();

            foreach (var group in thicknessGroups)
            {
                var thickness = group.Key;
                var results = group.Value;

                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, 
                    $"Processing {results.Count} parts with thickness {thickness:F2}");

                // Extract packing shapes for this thickness group
                var packingShapes = ExtractOutlines(results, minHoleArea);

                // A group whose parts all failed extraction is skipped with a warning, and the
                // other groups still run.
                if (packingShapes == null || packingShapes.Count == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"No valid outlines extracted for thickness {thickness:F2} - Check that unroll results contain valid geometry");
                    continue;
                }

                PackingResult packingResult;
                
                // Optional bounds check
                if (bounds.Count == 0 || bounds.All(b => !b.IsValid))
                {
                    // Automatic mode - nest all into one optimized layout
                    var engine = new PackingDynamics(new PackingConfiguration
                    {
                        MinimumSpacing = spacing,
                        MaxIterations = iterations,
                        RotationSteps = 8,
                        AllowFlipping = false,
                        ContainerMargin = spacing * 2,
                        EnableInsideNesting = insideNesting,
                        MinimumHoleArea = minHoleArea,
                        ContainerBounds = null
                    });
                    
                    // With no container, the engine gets ContainerBounds = null and a margin of
                    // twice the spacing. All parts of the group go into a single layout.
                    packingResult = engine.OptimizePacking(packingShapes);
                    
                    // Apply the packing
                    foreach (var packed in packingResult.PackedShapes)
                    {
                        // GetTransformedBoundary applies the packed rotation about the world
                        // origin and then the translation to Position, giving the outline in its
                        // nested place.
                        allShapes.Add(packed.GetTransformedBoundary().ToNurbsCurve());
                        
                        // Create transform
                        var plane = Plane.WorldXY;
                        // The plane describes the same transform as the outline. Its origin is the
                        // packed Position, and its axes are turned by Rotation about Z. For
                        // Rotation = π/2 and Position (10, 5), the plane's X axis points along
                        // world Y and its origin sits at (10, 5).
                        plane.Origin = new Point3d(packed.Position.X, packed.Position.Y, 0);
                        plane.Rotate(packed.Rotation, Vector3d.ZAxis);
                        allTransforms.Add(plane);
                        
                        allThicknesses.Add($"t={thickness:F2}");
                        // Automatic mode has no real bounds, so 0 serves as a shared marker for
                        // the whole group.
                        allBoundIndices.Add(0); // All in one virtual bound
                    }
                    
                    infoMessages.Add(
                        $"Thickness {thickness:F2}: {results.Count} parts, " +
                        $"Cost: {packingResult.TotalCost:F2}, " +
                        $"Iterations: {packingResult.Iterations}, " +
                        $"Time: {packingResult.ComputeTimeMs:F0}ms");
                }
                else
                {
                    // Manual bounds mode - fill bounds sequentially
                    var remainingShapes = new List<PackingShape>(packingShapes);
                    // boundIndex indexes the input bounds list, invalid entries included, so
                    // reported indices always refer to the list as the user gave it.
                    int boundIndex = 0;
                    
                    // The loop ends when every part is placed or when the bounds run out. Each
                    // thickness group restarts at bound 0, so different groups can share the same
                    // bounds.
                    while (remainingShapes.Count > 0 && boundIndex < bounds.Count)
                    {
                        var currentBound = bounds[boundIndex];
                        
                        // An invalid rectangle is skipped without being packed and without a
                        // message.
                        if (!currentBound.IsValid)
                        {
                            boundIndex++;
                            continue;
                        }
                        
                        // A fresh engine is built per bound because ContainerBounds is part of its
                        // configuration.
                        var engine = new PackingDynamics(new PackingConfiguration
                        {
                            MinimumSpacing = spacing,
                            MaxIterations = iterations,
                            RotationSteps = 8,
                            AllowFlipping = false,
                            ContainerMargin = spacing * 2,
                            EnableInsideNesting = insideNesting,
                            MinimumHoleArea = minHoleArea,
                            ContainerBounds = currentBound
                        });
                        
                        // Only the parts still unplaced are offered, so earlier bounds take
                        // priority over later ones.
                        var result = engine.OptimizePacking(remainingShapes, currentBound);
                        
                        // Check if any shapes were packed
                        if (result.PackedShapes.Count == 0)
                        {
                            // This bound cannot fit any more shapes, try next bound
                            boundIndex++;
                            // An empty result removes nothing. The same remaining parts are
                            // offered to the next bound.
                            continue;
                        }
                        
                        // Apply the packing
                        foreach (var packed in result.PackedShapes)
                        {
                            allShapes.Add(packed.GetTransformedBoundary().ToNurbsCurve());
                            
                            // Create transform
                            var plane = Plane.WorldXY;
                            plane.Origin = new Point3d(packed.Position.X, packed.Position.Y, 0);
                            plane.Rotate(packed.Rotation, Vector3d.ZAxis);
                            allTransforms.Add(plane);
                            
                            allThicknesses.Add($"t={thickness:F2}");
                            // For example, with bounds [invalid, valid], parts placed in the valid
                            // rectangle are reported with index 1.
                            allBoundIndices.Add(boundIndex);
                        }
                        
                        infoMessages.Add(
                            $"Thickness {thickness:F2} - Bound {boundIndex}: {result.PackedShapes.Count} parts, " +
                            $"Cost: {result.TotalCost:F2}, " +
                            $"Iterations: {result.Iterations}, " +
                            $"Time: {result.ComputeTimeMs:F0}ms");
                        
                        // Remove packed shapes from remaining
                        var packedIds = new HashSet<int>(result.PackedShapes.Select(s => s.Id));
                        // Removal works by Id. ExtractOutlines numbers the parts of one group 0,
                        // 1, 2 and so on, so Ids are unique within a group and removal cannot hit
                        // the wrong part.
                        remainingShapes.RemoveAll(s => packedIds.Contains(s.Id));
                        
                        // If all shapes are packed, we're done
                        if (remainingShapes.Count == 0)
                        {
                            // Stopping here leaves the later bounds unused once everything is
                            // placed.
                            break;
                        }
                        
                        // Otherwise, try the next bound
                        boundIndex++;
                    }
                    
                    // Warn if shapes couldn't be placed
                    if (remainingShapes.Count > 0)
                    {
                        // Parts left over after the last bound are only reported as a count. They
                        // get no outline or plane in the outputs.
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            $"Thickness {thickness:F2}: {remainingShapes.Count} parts did not fit in any bounds");
                    }
                }
            }

            // This check covers all groups together, so a single group that produced placements is
            // enough to get outputs.
            if (allShapes.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, 
                    "No shapes were successfully nested. Check that your unroll results contain valid planar geometry with naked edges.");
                return;
            }

            // Set outputs
            DA.SetDataList(0, allShapes);
            // These lists are written in the same order they were filled, so index i in every
            // output refers to the same part.
            DA.SetDataList(1, allTransforms);
            DA.SetDataList(2, allThicknesses);
            DA.SetDataList(3, allBoundIndices);
            DA.SetData(4, string.Join("\n", infoMessages));
        }
        catch (ArgumentException argEx)
        {
            // The more specific catches come before the general one, so argument and index errors
            // get their own messages.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Invalid input: {argEx.Message}");
        }
        catch (IndexOutOfRangeException indexEx)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, 
                $"Internal error - Index out of bounds: {indexEx.Message}. This may indicate invalid geometry or an empty shape list.");
        }
        catch (Exception ex)
        {
            // The stack trace is included only in this catch-all message.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Nesting failed: {ex.Message}\n{ex.StackTrace}");
        }
    }

    /// <summary>
    /// Parts are grouped by thickness rounded to three decimals, so near-equal values share a
    /// group. For example, 1.9996 and 2.0004 both round to 2.000.
    /// </summary>
    private Dictionary<double, List<UnrollerResult>> GroupByThickness(
        List<UnrollerResult> results)
    {
        var groups = new Dictionary<double, List<UnrollerResult>>();

        foreach (var result in results)
        {
            var thickness = result.SheetThickness();
            // Round to 3 decimal places for grouping
            thickness = Math.Round(thickness, 3);

            // The first part seen with a rounded thickness creates that group's list, and later
            // parts with the same value are appended to it.
            if (!groups.ContainsKey(thickness))
            {
                groups[thickness] = new List<UnrollerResult>();
            }

            groups[thickness].Add(result);
        }

        return groups;
    }

    /// <summary>
    /// Builds one PackingShape per part that succeeds. A part that fails at any step is skipped
    /// with a warning, so the result can be shorter than the input. Ids are assigned only to kept
    /// parts, so they run 0, 1, 2 and so on without gaps. Positions and rotations start at zero,
    /// and the packing engine sets them later.
    /// </summary>
    private List<PackingShape>? ExtractOutlines(List<UnrollerResult> results, double minHoleArea)
    {
        var shapes = new List<PackingShape>();
        int shapeId = 0;

        foreach (var result in results)
        {
            try
            {
                // Get unrolled geometry
                var unrolledGeom = result.GetOffsetOutcome(false);
                // A missing result or missing Brep skips the part, because the outline comes from
                // the Brep's naked edges.
                if (unrolledGeom?.Brep == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, 
                        $"Failed to get unrolled geometry");
                    continue;
                }

                // Get all naked edges from the unrolled geometry
                var edges = unrolledGeom.Brep.DuplicateNakedEdgeCurves(
                    nakedOuter: true, 
                    nakedInner: true);

                // Both outer and inner naked edges are requested, so hole rims come back together
                // with the outer perimeter.
                if (edges == null || edges.Length == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, 
                        $"No naked edges found");
                    continue;
                }

                // Join curves into perimeters
                var joinedCurves = Curve.JoinCurves(edges, joinTolerance: 0.01);
                // Edge pieces whose endpoints lie within 0.01 of each other are joined into one
                // loop. Each hole should then become its own curve, separate from the outer
                // perimeter.
                if (joinedCurves == null || joinedCurves.Length == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, 
                        $"Failed to join naked edges");
                    continue;
                }

                // Sort by length descending
                var sortedCurves = joinedCurves
                    .OrderByDescending(c => c.GetLength())
                    .ToList();

                // Outer boundary is the longest curve
                var outerCurve = sortedCurves[0];

                // Additional simple closed curves are holes
                var innerCurves = sortedCurves.Skip(1).ToList();

                // Convert outer boundary to polyline
                if (!TryConvertToPolyline(outerCurve, out var outerPolyline))
                {
                    // The outer loop is taken to be the longest joined curve. If it cannot become
                    // a polyline, the whole part is dropped, holes included.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, 
                        $"Failed to convert outer boundary to polyline");
                    continue;
                }

                // Create packing shape
                var shape = new PackingShape
                {
                    Id = shapeId++,
                    Boundary = outerPolyline,
                    Position = Point2d.Origin,
                    Rotation = 0,
                    Holes = new List<Polyline>()
                };

                // Add holes (filtering by area)
                foreach (var holeCurve in innerCurves)
                {
                    // Filter by minimum hole area
                    var holeArea = Rhino.Geometry.AreaMassProperties.Compute(holeCurve)?.Area ?? 0;
                    // Holes smaller than the threshold are dropped and are not kept as shape
                    // holes. When AreaMassProperties.Compute returns null, the area counts as 0,
                    // so such a curve is dropped whenever minHoleArea is positive.
                    if (holeArea < minHoleArea)
                    {
                        continue; // Skip small holes
                    }

                    if (TryConvertToPolyline(holeCurve, out var holePolyline))
                    {
                        shape.Holes.Add(holePolyline);
                    }
                }

                // A part is kept even when all of its holes were filtered out.
                shapes.Add(shape);
            }
            catch (Exception ex)
            {
                // The try/catch is per part, so one bad part does not stop the parts after it.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, 
                    $"Failed to extract outline: {ex.Message}");
            }
        }

        return shapes;
    }

    /// <summary>
    /// Uses the curve's exact polyline form when it has one. Otherwise it samples points spaced
    /// evenly by arc length. In both cases the result is closed by repeating the first point when
    /// needed.
    /// </summary>
    private bool TryConvertToPolyline(Curve curve, out Polyline polyline)
    {
        polyline = null!;

        // Try direct conversion
        if (curve.TryGetPolyline(out polyline))
        {
            if (!polyline.IsClosed)
            {
                // Appending the start point makes the first and last vertices equal, which is what
                // Polyline.IsClosed checks for.
                polyline.Add(polyline[0]);
            }
            return true;
        }

        // Approximate curve with polyline
        var points = new List<Point3d>();
        // The segment count is the length divided by 5, rounded up. A curve 23 units long gives
        // ceil(4.6) = 5 segments, so 6 points at t = 0, 0.2, …, 1.0, each about 4.6 units apart.
        var divisions = (int)Math.Ceiling(curve.GetLength() / 5.0); // 5-unit segments
        
        for (int i = 0; i <= divisions; i++)
        {
            var t = (double)i / divisions;
            // PointAtNormalizedLength spaces points by arc length, not by curve parameter, so the
            // samples stay evenly spread on unevenly parameterised curves.
            points.Add(curve.PointAtNormalizedLength(t));
        }

        polyline = new Polyline(points);
        // On a closed curve the t = 1 sample coincides with the start, so nothing is appended. An
        // open curve is closed by a straight segment back to its start.
        if (!polyline.IsClosed)
        {
            polyline.Add(polyline[0]);
        }

        return true;
    }
}
