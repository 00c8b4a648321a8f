using GalneVio.Core.Domain;
using GalneVio.Core.FaceNodes;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalneVio.Core.Utils
{
  public class SheetToNM
  {
    /// <summary>
    /// Generate a Non-Manifold Brep from the Sheet.
    /// </summary>
    /// <param name="sheet">The Sheet object</param>
    /// <param name="sideIndex">Convert from which Face? 0 is outer and 1 is inner. Those won't be tinsplines</param>
    public static Brep Convert(Sheet sheet, int sideIndex)
    {
      try
      {
        var breps = new List<Brep>(); // Use Rhino Brep object

        var nodess = sheet.GetNodesFromSide(sideIndex); // 0 Outer 1 Inner
        foreach (var node in nodess)
        {
          // Nodes of any other type contribute nothing to the result.
          if (node is BendFace bend)
            breps.AddRange(bend.ToNoneManifoldFace());
          if (node is HemFace hem)
            breps.AddRange(hem.ToNoneManifoldFace());
          if (node is FlangeFace flange)
            breps.Add(flange.Face3D.Brep);
        }

        Brep[] joinedBreps = Rhino.Geometry.Brep.JoinBreps(breps, Tolerances.AbsoluteTolerance);
        // Indexing throws on an empty join result. The catch below rewraps that exception.
        Brep unifiedBrep = joinedBreps[0];
        // Pieces that did not join are appended, so a single Brep is returned on success.
        for (int i = 1; i < joinedBreps.Length; i++)
          unifiedBrep.Append(joinedBreps[i]);
        // This uses twice the angle tolerance. With the fallback of 0.017453 that is about 0.0349
        // rad.
        unifiedBrep.MergeCoplanarFaces(Tolerances.AbsoluteTolerance, Tolerances.AngleToleranceRadians * 2);
        unifiedBrep.Flip();
        return unifiedBrep;
      }
      catch (Exception ex)
      {
        // The original exception is kept as the inner exception.
        throw new InvalidOperationException($"SheetToNM.Convert failed: {ex.Message}", ex);
      }
    }





  }
}
