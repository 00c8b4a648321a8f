/*
 * Marks bad input geometry. It uses the StageNames.Validation label, the same one
 * ValidationException uses, so Stage alone cannot tell the two apart.
 */
using System;

namespace GalneVio.Core.Exceptions;

internal class InvalidGeometryException : SheetMetalException
{
    public InvalidGeometryException(string phase, string message)
        : base(phase, message, StageNames.Validation)
    {
    }

    public InvalidGeometryException(string phase, string message, Exception innerException)
        : base(phase, message, innerException, StageNames.Validation)
    {
    }
}
