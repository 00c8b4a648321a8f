/*
 * Marks a topology failure. Both constructors set the stage to StageNames.Topology, and the caller
 * gives only the phase, the message and, optionally, the cause.
 */
using System;

namespace GalneVio.Core.Exceptions;

internal class TopologyException : SheetMetalException
{
    public TopologyException(string phase, string message)
        : base(phase, message, StageNames.Topology)
    {
    }

    public TopologyException(string phase, string message, Exception innerException)
        : base(phase, message, innerException, StageNames.Topology)
    {
    }
}
