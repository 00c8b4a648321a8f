/*
 * Static entry point that forwards each call to one shared GalneVioApiImpl, built when the class
 * is first used, so all callers go through the same implementation object. Options default to null
 * and are passed on unchanged.
 */
using GalneVio.Contracts;
using GalneVio.Contracts.Creation;
using GalneVio.Contracts.Domain;
using GalneVio.Contracts.Unrolling;
using GalneVio.Core.Api;
using Rhino.Geometry;

namespace GalneVio
{
    /// <summary>The entry for other code: <c>GalneVio.Api.CreateSheet(brep)</c>, then <c>GalneVio.Api.Unroll(sheet)</c>.</summary>
    public static class Api
    {
        /// <summary>
        /// Get-only and set once by its initializer, so the instance is never replaced.
        /// </summary>
        public static IGalneVioApi Instance { get; } = new GalneVioApiImpl();

        public static ISheet CreateSheet(Brep brep, CreateSheetOptions options = null) => Instance.CreateSheet(brep, options);

        /// <inheritdoc cref="IGalneVioApi.ConvertNonManifold"/>
        public static ISheet ConvertNonManifold(Brep brep, double thickness, double innerBendRadius, NonManifoldOptions options = null)
            => Instance.ConvertNonManifold(brep, thickness, innerBendRadius, options);

        public static IFlatPattern Unroll(ISheet sheet, UnrollOptions options = null) => Instance.Unroll(sheet, options);
    }
}
