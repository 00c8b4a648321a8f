/*
 * Builds grain-textured meshes for a sheet from its unroll result. The result comes from the
 * shared cache, so the sheet is flattened once per cache. Part meshes are built along the grain
 * direction with no placement, then combined into front, back and joined textured meshes, and any
 * grain warning is passed along.
 */
namespace Nesting {
    internal static class GrainMeshBuilder {
        public static GalneVio.Contracts.Domain.GrainMeshes BuildGrainMeshes(Sheet sheet, Common.UnrollerCache cache, Rhino.Geometry.MeshingParameters meshingParameters) {
            GalneVio.Core.Unroller.UnrollerResult result = cache.GetOrCompute(
                () => new Common.FlatteningService(sheet, null, false).Unroll());
            Common.GrainDirection grain = Common.GrainDirection.FromResultWithDirection(result, sheet.Metadata.GrainDirection);
            System.Collections.Generic.IReadOnlyList<Common.MeshPart> parts = Common.PartMeshBuilder.BuildPartMeshes(result, Rhino.Geometry.Transform.Identity, grain.Direction, meshingParameters);

            var warnings = grain.Warning == null
                ? System.Array.Empty<string>()
                : new[] { grain.Warning };

            Rhino.Geometry.Mesh front = Common.PartMeshBuilder.CombineMeshes(parts, 0);
            Rhino.Geometry.Mesh back = Common.PartMeshBuilder.CombineMeshes(parts, 1);
            // The back is appended to a copy, so the returned front mesh holds only front parts.
            Rhino.Geometry.Mesh combined = front.DuplicateMesh();
            combined.Append(back);

            return new GalneVio.Contracts.Domain.GrainMeshes(
                front,
                back,
                Common.PartMeshBuilder.CombineMeshesWithTexture(parts, combined),
                warnings);
        }
    }
}
