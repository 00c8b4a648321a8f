/*
 * Marks a validation failure under StageNames.Validation. InvalidGeometryException shares this
 * stage, so tell the two apart by type, not by Stage.
 */
using System;

namespace GalneVio.Core.Exceptions;

internal class ValidationException : SheetMetalException
{
    public ValidationException(string phase, string message)
        : base(phase, message, StageNames.Validation)
    {
    }

    public ValidationException(string phase, string message, Exception innerException)
        : base(phase, message, innerException, StageNames.Validation)
    {
    }
}
