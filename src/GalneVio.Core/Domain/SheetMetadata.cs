using System;
using System.Collections.Generic;

namespace GalneVio.Core.Domain
{
    /// <summary>
    /// Immutable general-purpose metadata describing the sheet part.
    /// Carries descriptive attributes (material, quantity, name, part number) and
    /// per-side surface finish information.
    /// </summary>
    public sealed class SheetMetadata
    {
        /// <summary>Material name string, e.g. a material designation.</summary>
        public string Material { get; private set; } = string.Empty;

        /// <summary>Quantity of this part, zero when unspecified.</summary>
        public int Quantity { get; private set; }

        /// <summary>Part name string.</summary>
        public string Name { get; private set; } = string.Empty;

        /// <summary>Part number string.</summary>
        public string PartNumber { get; private set; } = string.Empty;

        /// <summary>Surface finish applied to shell side 0, empty when unspecified.</summary>
        public string FinishSide0 { get; private set; } = string.Empty;

        /// <summary>Surface finish applied to shell side 1, empty when unspecified.</summary>
        public string FinishSide1 { get; private set; } = string.Empty;

        /// <summary>Gap to other parts when nesting, null when the nester's default applies.</summary>
        public double? SpacingOverride { get; private set; }

        /// <summary>Grain direction of the material, null when unspecified.</summary>
        public Rhino.Geometry.Vector3d? GrainDirection { get; private set; }

        /// <summary>True when material, quantity, name, part number and both side finishes are all unspecified.</summary>
        public bool IsEmpty =>
            string.IsNullOrWhiteSpace(Material) &&
            Quantity <= 0 &&
            string.IsNullOrWhiteSpace(Name) &&
            string.IsNullOrWhiteSpace(PartNumber) &&
            string.IsNullOrWhiteSpace(FinishSide0) &&
            string.IsNullOrWhiteSpace(FinishSide1);

        /// <summary>True when at least one side finish is specified.</summary>
        public bool HasSideFinish =>
            !string.IsNullOrWhiteSpace(FinishSide0) ||
            !string.IsNullOrWhiteSpace(FinishSide1);

        /// <summary>True when the two side finishes differ from each other (case-insensitive).</summary>
        public bool SidesDiffer =>
            !string.Equals(FinishSide0 ?? string.Empty, FinishSide1 ?? string.Empty, StringComparison.OrdinalIgnoreCase);

        /// <summary>Returns the finish of the given side, or empty for any other side index.</summary>
        public string FinishForSide(int sideIndex)
        {
            return sideIndex switch
            {
                0 => FinishSide0,
                1 => FinishSide1,
                _ => string.Empty,
            };
        }

        /// <summary>Shared empty instance used when no metadata is supplied.</summary>
        public static readonly SheetMetadata Empty = new SheetMetadata();

        /// <summary>
        /// The constructors are private, so instances come only from Empty and the With methods.
        /// Each With returns a new copy and leaves the source unchanged.
        /// </summary>
        private SheetMetadata() { }

        /// <summary>
        /// Every property must be copied here. Otherwise any With call resets the ones left out to
        /// their defaults.
        /// </summary>
        private SheetMetadata(SheetMetadata source)
        {
            Material = source.Material;
            Quantity = source.Quantity;
            Name = source.Name;
            PartNumber = source.PartNumber;
            FinishSide0 = source.FinishSide0;
            FinishSide1 = source.FinishSide1;
            SpacingOverride = source.SpacingOverride;
            GrainDirection = source.GrainDirection;
        }

        /// <summary>Returns a copy with the material assigned.</summary>
        public SheetMetadata WithMaterial(string material) => new(this) { Material = Clean(material) };

        /// <summary>Returns a copy with the quantity assigned.</summary>
        public SheetMetadata WithQuantity(int quantity) => new(this) { Quantity = quantity < 0 ? 0 : quantity };

        /// <summary>Returns a copy with the part name assigned.</summary>
        public SheetMetadata WithName(string name) => new(this) { Name = Clean(name) };

        /// <summary>Returns a copy with the part number assigned.</summary>
        public SheetMetadata WithPartNumber(string partNumber) => new(this) { PartNumber = Clean(partNumber) };

        /// <summary>Returns a copy with the shell side 0 finish assigned.</summary>
        public SheetMetadata WithFinishSide0(string finish) => new(this) { FinishSide0 = Clean(finish) };

        /// <summary>Returns a copy with the shell side 1 finish assigned.</summary>
        public SheetMetadata WithFinishSide1(string finish) => new(this) { FinishSide1 = Clean(finish) };

        /// <summary>Returns a copy with the nesting spacing assigned.</summary>
        public SheetMetadata WithSpacingOverride(double spacing) => new(this) { SpacingOverride = spacing };

        /// <summary>Returns a copy with the grain direction assigned.</summary>
        public SheetMetadata WithGrainDirection(Rhino.Geometry.Vector3d grain) => new(this) { GrainDirection = grain };

        /// <summary>
        /// Null or whitespace-only input becomes empty, and anything else is trimmed, so "  steel "
        /// becomes "steel". Stored strings are therefore never null.
        /// </summary>
        private static string Clean(string value) => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();

        /// <summary>Short single-line description of the metadata for debug readout.</summary>
        public override string ToString()
        {
            // IsEmpty ignores SpacingOverride and GrainDirection, so metadata holding only those
            // prints "no metadata".
            if (IsEmpty) return "no metadata";

            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Name)) parts.Add(Name);
            if (!string.IsNullOrWhiteSpace(PartNumber)) parts.Add($"#{PartNumber}");
            if (!string.IsNullOrWhiteSpace(Material)) parts.Add(Material);
            // WithQuantity clamps negatives to 0, so only a positive quantity is shown.
            if (Quantity > 0) parts.Add($"×{Quantity}");
            // Example: name Bracket, number 42, material steel, quantity 3, and side 0 painted
            // with side 1 unset gives "Bracket, #42, steel, ×3, finish painted/-".
            if (HasSideFinish)
                parts.Add(SidesDiffer ? $"finish {Or(FinishSide0)}/{Or(FinishSide1)}" : $"finish {Or(FinishSide0)}");

            return string.Join(", ", parts);
        }

        /// <summary>
        /// "-" stands in for an unspecified side so both slots of the finish pair stay visible.
        /// </summary>
        private static string Or(string value) => string.IsNullOrWhiteSpace(value) ? "-" : value;
    }
}
