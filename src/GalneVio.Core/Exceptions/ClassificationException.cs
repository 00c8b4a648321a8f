/*
 * Marks a failure in classification. Both constructors use the stage label "Classification" unless
 * the caller passes another label.
 */
using System;

namespace GalneVio.Core.Exceptions;

internal class ClassificationException : SheetMetalException
{
    public ClassificationException(string phase, string message, string stage = "Classification")
        : base(phase, message, stage)
    {
    }

    public ClassificationException(string phase, string message, Exception innerException, 
        string stage = "Classification")
        : base(phase, message, innerException, stage)
    {
    }
}
