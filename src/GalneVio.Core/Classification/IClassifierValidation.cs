/*
 * Declares a precondition check over a topology graph and a sheet.
 */
using GalneVio.Core.Graph;
using GalneVio.Core.Domain;

namespace GalneVio.Core.Classification {
    
    public interface IClassifierValidation {
        void ValidatePreconditions(TopologyGraph graph, Sheet sheet);
    }
}
