/*
 * Identifies a sheet feature by its Guid and carries its kind and label for display.
 */
using System;
using App.Resources;
using GalneVio.Core.Building;

namespace Flattening;

/// <summary>
/// Topology-derived identity for one assigned sheet feature.
/// </summary>
internal readonly struct SheetFeatureKey : IEquatable<SheetFeatureKey>
{
    public SheetFeatureKey(Guid id, SheetFeatureKind kind, string label)
    {
        FeatureId = id;
        Kind = kind;
        // A null label becomes empty, so ToString then uses the kind-and-id format instead of the
        // kind-and-label one.
        Label = label ?? string.Empty;
    }

    public Guid FeatureId { get; }

    public SheetFeatureKind Kind { get; }

    public string Label { get; }

    public static SheetFeatureKey FromFeatureInfo(SheetFeature feature)
        => new(feature.Id, feature.Kind, feature.Name);

    /// <summary>
    /// Equality and hashing use only FeatureId, so two keys with the same id but different kinds or
    /// labels are equal.
    /// </summary>
    public bool Equals(SheetFeatureKey other) => FeatureId.Equals(other.FeatureId);

    public override bool Equals(object? obj) => obj is SheetFeatureKey other && Equals(other);

    public override int GetHashCode() => FeatureId.GetHashCode();

    public override string ToString()
    {
        return string.IsNullOrEmpty(Label)
            ? string.Format(StringTable.GetCachedString630(), Kind, FeatureId)
            : string.Format(StringTable.GetCachedString629(), Kind, Label);
    }
}
