namespace GalneVio.Core.Exceptions;

/// <summary>The stage of the pipeline an exception was raised in.</summary>
internal static class StageNames
{
    public const string Conversion = "Conversion";
    public const string Topology = "Topology";
    public const string Unroll = "Unroll";
    public const string Validation = "Validation";
}
