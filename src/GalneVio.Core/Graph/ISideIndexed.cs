/*
 * Exposes a single integer side index for any type that implements it.
 */
namespace GalneVio.Core.Graph {
    
    public interface ISideIndexed {
        int SideIndex { get; }
    }
}
