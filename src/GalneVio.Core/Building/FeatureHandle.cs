namespace GalneVio.Core.Building;

/// <summary>
/// Stable, non-invasive reference to a built feature for chaining e.g Flange automatic connects to the most important/outer relevant Edge.
/// Returned by every fluent Add* method; never hold a <see cref="SheetFeature"/> directly — use this.
/// </summary>
public readonly struct FeatureHandle : IEquatable<FeatureHandle>
{
    public FeatureHandle(Guid id, SheetFeatureKind kind, string name)
    {
        Id = id;
        Kind = kind;
        // A null name becomes empty, so ToString falls back to the Kind(Id) form.
        Name = name ?? string.Empty;
    }

    public Guid Id { get; }
    public SheetFeatureKind Kind { get; }
    public string Name { get; }

    public static FeatureHandle For(SheetFeature feature) => new(feature.Id, feature.Kind, feature.Name);

    /// <summary>
    /// Identity is the Id alone: handles with the same Id but a different Kind or Name compare
    /// equal and hash alike.
    /// </summary>
    public bool Equals(FeatureHandle other) => Id.Equals(other.Id);
    public override bool Equals(object? obj) => obj is FeatureHandle other && Equals(other);
    public override int GetHashCode() => Id.GetHashCode();

    public override string ToString() =>
        string.IsNullOrEmpty(Name) ? $"{Kind}({Id})" : $"{Kind}('{Name}')";
}
