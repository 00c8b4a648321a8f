/*
 * Base class for the stage-tagged exceptions. Each one stores a phase and a stage label next to
 * its message, and ToString reports all three.
 */
using System;

namespace GalneVio.Core.Exceptions;

internal abstract class SheetMetalException : Exception
{
    private readonly string _phase;
    private readonly string _stage;

    protected SheetMetalException(string phase, string message, string stage = "General")
        : base(message)
    {
        _phase = phase;
        _stage = stage;
    }

    protected SheetMetalException(string phase, string message, Exception innerException, 
        string stage = "General")
        : base(message, innerException)
    {
        _phase = phase;
        _stage = stage;
    }
    public string Phase => _phase;
    public string Stage => _stage;
    /// <summary>
    /// This replaces the default text, so the type, the inner exception and the stack trace are
    /// left out. For example, phase "Unroll" with stage "Topology" reads "Error in Unroll during
    /// Topology stage: …".
    /// </summary>
    public override string ToString()
    {
        return $"Error in {this.Phase} during {this.Stage} stage: {Message}";
    }
}
