/*
 * Takes an unroll result from the Unroller component and sends 3D points and curves through its
 * flat map into the flat layout. It also exports the per-face transform table the map holds. The
 * solve runs in a fixed order: unwrap the result, fetch the map, map the points, map the curves,
 * add the remarks, build the transform lists, then set the outputs. The first point or curve that
 * throws a tolerance or missing-face exception stops the solve with an error. In that case no
 * output is set, so items mapped earlier are dropped as well.
 */
namespace GalneVio.PluginGrasshopper.Components.Unrolling;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using global::Common;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.Core;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Unroller;

public class GH_MapToFlat : GH_Component
{
    public GH_MapToFlat()
        : base(
            "Unroll Mapper",
            "UMap",
            "Maps 3D points and curves from the sheet onto the flat layout, matching each "
                + "one to the face it sits on. Also exposes the rigid transform and source "
                + "plane for every flange, so you can map or compose further geometry yourself. "
                + "Points and curves must lie on the side of the sheet that was unrolled.",
            "GalneVio",
            "Unroller"
        ) { }

    /// <summary>
    /// Grasshopper finds this component in saved definitions by this GUID, so changing it breaks
    /// existing files that use the component.
    /// </summary>
    public override Guid ComponentGuid => new Guid("a3f4d8e7-1b6c-4d2e-9a3f-5c8b7d6e9f1a");

    protected override Bitmap Icon => Icons.Icon12Alt();

    public override GH_Exposure Exposure => GH_Exposure.tertiary;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter(
            "Unroll Result",
            "UR",
            "Wire from the Unroller component's UR output.",
            GH_ParamAccess.item
        );
        pManager.AddPointParameter(
            "Points",
            "P",
            "3D points on the sheet to map onto the flat layout. Each point is "
                + "matched to its closest face.",
            GH_ParamAccess.list
        );
        pManager.AddCurveParameter(
            "Curves",
            "C",
            "3D curves on the sheet to map onto the flat layout. Curves crossing "
                + "face boundaries are split, mapped, and stitched back together.",
            GH_ParamAccess.list
        );

        // Indices 1 and 2 are Points and Curves. Making them optional lets the component run with
        // only UR wired, which then yields just the transform, index and plane lists.
        pManager[1].Optional = true;
        pManager[2].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddPointParameter(
            "Flat Points",
            "FP",
            "Mapped points in the flat layout.",
            GH_ParamAccess.list
        );
        pManager.AddCurveParameter(
            "Flat Curves",
            "FC",
            "Mapped curves in the flat layout.",
            GH_ParamAccess.list
        );
        // Face Indices, Transforms and Source Planes are filled in one loop over the same
        // collection, so item i of each list describes the same face.
        pManager.AddIntegerParameter(
            "Face Indices",
            "FI",
            "BREP face index for each flange, matching the Transforms output. Bend "
                + "faces are excluded because they cannot be expressed as a single transform.",
            GH_ParamAccess.list
        );
        pManager.AddTransformParameter(
            "Transforms",
            "T",
            "Transform per flange that takes 3D points on the flange to their "
                + "position in the flat layout. Mirroring and alignment are already included.",
            GH_ParamAccess.list
        );
        pManager.AddPlaneParameter(
            "Source Planes",
            "SP",
            "The flange's plane in 3D, which the transform maps from. Matches the "
                + "Transforms output.",
            GH_ParamAccess.list
        );
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        GH_ObjectWrapper resultGoo = new();
        // An empty or failed UR input ends the solve quietly, with no message from this method.
        if (!DA.GetData(0, ref resultGoo))
            return;
        // ScriptVariable unwraps the generic wrapper. Anything that is not an UnrollerResult is
        // rejected here, before the map is touched.
        if (resultGoo.ScriptVariable() is not UnrollerResult unrolled)
        {
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Error,
                "Unroll Result needs the UR output of the Unroller component."
            );
            return;
        }

        FlatMap? map = unrolled.Source;
        // A result with no Source cannot map anything, so both the geometry and the transform
        // outputs stay empty.
        if (map is null)
        {
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Error,
                "This unroll result has no flat map. Unroll the sheet again with "
                    + "the Unroller component."
            );
            return;
        }

        List<Point3d> points = [];
        List<Curve?> curves = [];
        // The return values are ignored. An unwired optional input leaves its list empty, and the
        // matching loop simply does nothing.
        DA.GetDataList(1, points);
        DA.GetDataList(2, curves);

        List<Point3d> mappedPoints = [];
        // Points map in input order, so FP item i matches P item i whenever the solve completes.
        // The error text prints both numbers to four decimals, for example "0.0123 away, and at
        // most 0.0010".
        foreach (var point in points)
        {
            try
            {
                mappedPoints.Add(map.MapPoint(point));
            }
            catch (ToleranceException notOnSheet)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    $"A point is not on the sheet: it is {notOnSheet.Distance:F4} away, "
                        + $"and at most {notOnSheet.Tolerance:F4} is allowed. Use points that lie on "
                        + "the side of the sheet that was unrolled."
                );
                return;
            }
            catch (MissingFaceException unmapped)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    $"A point lies on face {unmapped.FaceId}, which is not part of "
                        + "the flat pattern."
                );
                return;
            }
        }

        List<Curve> mappedCurves = [];
        foreach (var curve in curves)
        {
            // Null curves are skipped without a message, so FC can be shorter than C and its
            // indices then no longer line up with the inputs.
            if (curve == null)
                continue;
            try
            {
                mappedCurves.Add(map.MapCurve(curve));
            }
            catch (ToleranceException notOnSheet)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    $"A curve is not on the sheet: its farthest point is "
                        + $"{notOnSheet.Distance:F4} away, and at most "
                        + $"{notOnSheet.Tolerance:F4} is allowed. Use curves that lie on the "
                        + "side of the sheet that was unrolled."
                );
                return;
            }
            catch (MissingFaceException unmapped)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    $"A curve crosses face {unmapped.FaceId}, which is not part of "
                        + "the flat pattern."
                );
                return;
            }
        }

        // Curve pieces that had to be snapped together at face boundaries are
        // reported as a remark when the largest gap exceeds the absolute tolerance.
        double worstGap = map.Segments.MaxDistance;
        // The comparison is strict. With a tolerance of 0.001, a gap of 0.0015 adds the remark,
        // and a gap of exactly 0.001 does not.
        if (worstGap > UnitSettings.AbsoluteTolerance())
        {
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Remark,
                "Some mapped curve pieces did not meet exactly at face boundaries and were "
                    + $"snapped together. Largest gap: {worstGap:F4} ({map.Segments.Runs.Count} places)."
            );
        }

        // This only reports mirroring; nothing here changes the mapped geometry.
        if (unrolled.IsMirrored)
        {
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Remark,
                "Mapped points and curves are from the back side, so the geometry is mirrored."
            );
        }

        List<int> faceIndices = [];
        List<Transform> flangeTransforms = [];
        List<Plane> sourcePlanes = [];
        // The output order follows the enumeration order of FaceTransforms. Each face key supplies
        // the index, and its value is the transform.
        foreach (var flange in map.FaceTransforms)
        {
            FaceNode face = flange.Key;
            faceIndices.Add(face.GetIndex());
            flangeTransforms.Add(flange.Value);
            // The plane starts as Plane.Unset, and that value is added when the cast yields null
            // and TryGetPlane is skipped. An entry is added either way, which keeps the three
            // lists the same length.
            Plane sourcePlane = Plane.Unset;
            (face.GetBrepFace() as Surface)?.TryGetPlane(out sourcePlane);
            sourcePlanes.Add(sourcePlane);
        }

        // This point is reached only when no mapping threw. The five lists are set together, which
        // keeps the outputs consistent with one another.
        DA.SetDataList(0, mappedPoints);
        DA.SetDataList(1, mappedCurves);
        DA.SetDataList(2, faceIndices);
        DA.SetDataList(3, flangeTransforms);
        DA.SetDataList(4, sourcePlanes);
    }
}
