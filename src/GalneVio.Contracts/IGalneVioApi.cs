using System;
using GalneVio.Contracts.Creation;
using GalneVio.Contracts.Domain;
using GalneVio.Contracts.Unrolling;
using Rhino.Geometry;

namespace GalneVio.Contracts
{
    /// <summary>What GalneVio offers other code (scripts, other plug-ins): sheets from solids and surface models, and their flat patterns.</summary>
    public interface IGalneVioApi
    {
        Version PluginVersion { get; }
        string PluginVersionLabel { get; }
        ISheet CreateSheet(Brep brep, CreateSheetOptions options = null);
        /// <summary>A sheet from a surface (non-manifold) model, thickened to <paramref name="thickness"/>; <paramref name="innerBendRadius"/> is the inner bend radius of its bends.</summary>
        ISheet ConvertNonManifold(Brep brep, double thickness, double innerBendRadius, NonManifoldOptions options = null);
        IFlatPattern Unroll(ISheet sheet, UnrollOptions options = null);
    }

    /// <summary>Options of <see cref="IGalneVioApi.CreateSheet"/>.</summary>
    public class CreateSheetOptions
    {
        /// <summary>Index of the root face, -1 to find it.</summary>
        public int RootFace { get; set; } = -1;

        public bool MergeCoplanarFaces { get; set; }
    }
}
