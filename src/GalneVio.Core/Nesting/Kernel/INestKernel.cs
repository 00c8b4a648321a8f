/*
 * Declares the Clipper2 integer path operations for nesting: no-fit polygon, offset by a delta,
 * difference and union.
 */
using Clipper2Lib;

namespace GalneVio.Core.Nesting.Kernel {
    public interface INestKernel {
        
        Paths64 NoFitPolygon(Path64 fixedPart, Path64 moving);
        
        Paths64 Offset(Path64 path, long delta);
        
        Paths64 Difference(Paths64 subject, Paths64 clip);
        
        Paths64 Union(Paths64 paths);
    }
}
