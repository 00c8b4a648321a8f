using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace GalneVio.Contracts.Nesting
{
    /// <summary>One placed copy of a part, in its sheet's own coordinates.</summary>
    public interface INestPlacement
    {
        Guid? SheetId { get; }
        int SourceIndex { get; }
        int CopyIndex { get; }
        Transform SheetLocalTransform { get; }
        Curve Outline { get; }
        IReadOnlyList<Curve> Holes { get; }
    }
}
