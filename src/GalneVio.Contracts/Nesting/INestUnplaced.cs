using System;

namespace GalneVio.Contracts.Nesting
{
    /// <summary>A part that no sheet could take.</summary>
    public interface INestUnplaced
    {
        Guid? SheetId { get; }
        int SourceIndex { get; }
    }
}
