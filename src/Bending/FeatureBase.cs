using System;
using System.Collections.Generic;
using Model;
using Nesting;

namespace Bending
{
    /// <summary>One step of the classifier pipeline: it reads and refines the face topology of a sheet.</summary>
    internal interface FeatureBase
    {
        string Name { get; }

        void Execute(FaceTopology topology, Sheet sheet);
    }

    /// <summary>A step that names the steps that must run before it.</summary>
    internal interface IBendFeature
    {
        IReadOnlyList<Type> DependencyTypes { get; }
    }
}

namespace Flattening
{
    /// <summary>A pipeline step that also reads the sheet being refined.</summary>
    internal interface IFeedbackAwareStrategy
    {
        void SetFeedbackSheet(Model.FaceTopology topology, Nesting.Sheet sheet);
    }
}
