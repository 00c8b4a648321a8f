/*
 * Declares a named engine that unrolls one face within an unroll context.
 */
using GalneVio.Core.FaceNodes;

namespace GalneVio.Core.Unroller.Abstractions {
    
    public interface IUnrollEngine {
        string EngineName { get; }
        UnrollSurfaceResult UnrollSurface(FaceNode face, UnrollContext context);
    }
}
