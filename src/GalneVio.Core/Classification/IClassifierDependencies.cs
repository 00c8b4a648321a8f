/*
 * Declares a classifier's dependencies: required predecessor types, plus the face property names
 * it requires and produces.
 */
using System;
using System.Collections.Generic;

namespace GalneVio.Core.Classification {
    
    public interface IClassifierDependencies {
        
        IReadOnlyList<Type> RequiredPredecessors { get; }
        
        IReadOnlyList<string> RequiredFaceProperties { get; }
        
        IReadOnlyList<string> ProducedFaceProperties { get; }
    }
}
