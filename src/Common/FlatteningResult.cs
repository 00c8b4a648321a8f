namespace Common;

internal sealed class FlatteningResult
{
    /// <summary>
    /// These fields are set once in the constructor and never reassigned, so callers only get
    /// read-only views.
    /// </summary>
    private readonly System.Collections.Generic.IReadOnlyList<Rhino.Geometry.Brep> valid;

    private readonly System.Collections.Generic.IReadOnlyList<Rhino.Geometry.Brep> rejected;

    private readonly System.Collections.Generic.IReadOnlyList<Rhino.Geometry.Brep> bends;

    /// <summary>
    /// Create a split result.
    /// </summary>
    /// <param name="valid">Split pieces inside the supplied forming curves.</param>
    /// <param name="rejected">Split pieces outside the supplied forming curves.</param>
    /// <param name="bends">Cutters used for the splits.</param>
    public FlatteningResult(System.Collections.Generic.List<Rhino.Geometry.Brep> valid, System.Collections.Generic.List<Rhino.Geometry.Brep> rejected, System.Collections.Generic.List<Rhino.Geometry.Brep> bends)
    {
        // A null argument becomes an empty list, so Valid, Rejected and Bends never return null.
        // Other lists are kept by reference, not copied, so the caller's later changes show
        // through.
        this.valid = valid ?? new System.Collections.Generic.List<Rhino.Geometry.Brep>();
        this.rejected = rejected ?? new System.Collections.Generic.List<Rhino.Geometry.Brep>();
        this.bends = bends ?? new System.Collections.Generic.List<Rhino.Geometry.Brep>();
    }

    /// <summary>
    /// Split pieces inside the forming curves.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<Rhino.Geometry.Brep> Valid => this.valid;

    /// <summary>
    /// Split pieces outside the forming curves.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<Rhino.Geometry.Brep> Rejected => this.rejected;

    /// <summary>
    /// Cutters used for the splits.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<Rhino.Geometry.Brep> Bends => this.bends;
}
