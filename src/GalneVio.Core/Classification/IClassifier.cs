/*
 * Declares a named pass that runs over a topology graph and a sheet, returning nothing.
 */
using GalneVio.Core.Graph;
using GalneVio.Core.Domain;

namespace GalneVio.Core.Classification {
    
    public interface IClassifier {
        System.String Name { get; }
        void Classify(TopologyGraph graph, Sheet sheet);
    }
}
