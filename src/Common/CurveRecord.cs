/*
 * Pairs a curve with the edge link it was made from and an identifier; the link is fixed at
 * construction, while the identifier and the outline can be set at any time afterwards.
 */
namespace Common;

/// <summary>
/// Curve attached to an edge link, with an identifier.
/// </summary>
public class CurveRecord
{
    private System.Guid id;

    private readonly global::Nesting.EdgeLink source;

    private Rhino.Geometry.Curve outline;

    public CurveRecord(global::Nesting.EdgeLink source) => this.source = source;

    public System.Guid Id
    {
        get => this.id;
        set => this.id = value;
    }

    public global::Nesting.EdgeLink Source => this.source;

    public Rhino.Geometry.Curve Outline
    {
        get => this.outline;
        set => this.outline = value;
    }
}
