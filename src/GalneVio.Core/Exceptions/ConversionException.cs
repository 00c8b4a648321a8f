/*
 * Marks a failure in conversion. The stage is always StageNames.Conversion, and the caller gives
 * the phase, the message and, optionally, the cause.
 */
using System;

namespace GalneVio.Core.Exceptions;

internal class ConversionException : SheetMetalException
{
    public ConversionException(string phase, string message)
        : base(phase, message, StageNames.Conversion)
    {
    }

    public ConversionException(string phase, string message, Exception innerException)
        : base(phase, message, innerException, StageNames.Conversion)
    {
    }
}
