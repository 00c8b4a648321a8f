/*
 * Declares the read-only result of unrolling one sheet. It gives the source sheet, the flat Brep,
 * its outline, hole, bend and relief curves, extent and area, grain direction and per-bend
 * allowances, the warnings, issues and overlap points gathered, and whether the result is
 * complete.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace GalneVio.Contracts.Domain
{
    /// <summary>The flat pattern of an unrolled sheet.</summary>
    public interface IFlatPattern
    {
        ISheet Sheet { get; }
        Brep Flat { get; }
        Curve Outline { get; }
        IReadOnlyList<Curve> Holes { get; }
        IReadOnlyList<Curve> BendCurves { get; }
        IReadOnlyList<Curve> ReliefCurves { get; }
        double Width { get; }
        double Height { get; }
        double Area { get; }
        bool IsBackSide { get; }
        IReadOnlyList<string> Warnings { get; }
        IReadOnlyList<SheetIssue> Issues { get; }
        IReadOnlyList<Point3d> Overlaps { get; }
        bool IsComplete { get; }
        IReadOnlyList<double> BendAllowances { get; }
        Vector3d GrainDirection { get; }
    }
}
