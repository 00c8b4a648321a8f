/*
 * Marks an unroll failure. Both constructors set the stage to StageNames.Unroll, and the caller
 * gives only the phase, the message and, optionally, the cause.
 */
using System;

namespace GalneVio.Core.Exceptions;

internal class UnrollException : SheetMetalException
{
    public UnrollException(string phase, string message)
        : base(phase, message, StageNames.Unroll)
    {
    }

    public UnrollException(string phase, string message, Exception innerException)
        : base(phase, message, innerException, StageNames.Unroll)
    {
    }
}
