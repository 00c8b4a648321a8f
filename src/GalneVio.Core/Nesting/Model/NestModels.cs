using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using GalneVio.Core.Utils;

namespace GalneVio.Core.Nesting.Model
{
    /// <summary>
    /// A part to be nested, reduced to what the 2D algorithm needs.
    /// </summary>
    public class NestPart
    {
        /// <summary>Caller-chosen identifier, carried through to every result.</summary>
        public string Id { get; set; }

        /// <summary>
        /// Outer boundary, Z = 0.
        /// </summary>
        public Polyline Outline { get; set; }

        /// <summary>
        /// Holes, Z = 0. Optional.
        /// </summary>
        public List<Polyline> Holes { get; set; } = new List<Polyline>();

        /// <summary>
        /// Parse/input order for stable diagnostics. Assigned by the drivers;
        /// negative means "not assigned".
        /// </summary>
        public int SourceIndex { get; set; } = -1;

        /// <summary>Input file/name used in diagnostics.</summary>
        public string SourcePath { get; set; } = string.Empty;

        /// <summary>
        /// Original closed curves that produced <see cref="Outline"/> and
        /// <see cref="Holes"/>. Keeping them avoids lossy conversion of exact
        /// drill/cutout circles back from their polygonized approximation.
        /// </summary>
        public List<Curve> SourceCurves { get; set; } = new List<Curve>();

        /// <summary>Quantity (each copy is placed separately). Defaults to 1.</summary>
        public int Quantity { get; set; } = 1;

        /// <summary>Material identifier carried from sheet metadata.</summary>
        public string Material { get; set; } = string.Empty;

        /// <summary>Gauge/thickness carried from the unrolled sheet, in mm.</summary>
        public double Gauge { get; set; }

        /// <summary>
        /// Allowed rotation angles in degrees; null means "use the options
        /// default set".
        /// </summary>
        public double[] AllowedRotationsDeg { get; set; }

        /// <summary>Allow mirrored placements.</summary>
        public bool AllowFlip { get; set; }

        /// <summary>Per-part spacing override (mm); null means "use the global".</summary>
        public double? SpacingOverride { get; set; }
    }

    /// <summary>
    /// A stock sheet a batch may be nested onto. Either a finite rectangle
    /// (<see cref="Width"/> x <see cref="Height"/>) or, if
    /// <see cref="Outline"/> is set, an irregular polygon.
    /// </summary>
    public class StockSheetDef
    {
        public StockSheetDef(double width, double height)
        {
            Width = width;
            Height = height;
        }

        /// <summary>Rectangle width (mm).</summary>
        public double Width { get; }

        /// <summary>Rectangle height (mm).</summary>
        public double Height { get; }

        /// <summary>Irregular convex/concave stock boundary (Z=0), or null for a rectangle.</summary>
        public Polyline Outline { get; set; }

        /// <summary>True when this stock is an irregular polygon.</summary>
        public bool IsShaped => Outline != null && Outline.Count > 5;

        /// <summary>Sheet gauge in mm; 0 when unspecified (matches any part).</summary>
        public double Gauge { get; set; }

        /// <summary>Available quantity; null = unlimited.</summary>
        public int? Quantity { get; set; }

        /// <summary>True for remnant (leftover) stock.</summary>
        public bool IsRemnant { get; set; }

        /// <summary>Per-sheet edge margin override (mm); null = use the global.</summary>
        public double? EdgeMargin { get; set; }

        /// <summary>Full sheet area (mm²).</summary>
        public double Area => Width * Height;

        public override string ToString()
        {
            string remnant = IsRemnant ? " (remnant)" : string.Empty;
            // For example "1250×2500 (remnant)", with at most two decimals.
            return string.Format("{0:0.##}×{1:0.##}{2}", Width, Height, remnant);
        }

        public string Material { get; set; } = string.Empty;
    }

    /// <summary>
    /// One part instance placed on a sheet.
    /// </summary>
    public class NestPlacement
    {
        public NestPlacement(NestPart part, int instanceIndex,
                             double rotationDeg, bool flipped, Point2d position,
                             double canonicalRotationDeg = 0.0)
        {
            Part = part;
            InstanceIndex = instanceIndex;
            RotationDeg = rotationDeg;
            Flipped = flipped;
            Position = position;
            CanonicalRotationDeg = canonicalRotationDeg;
        }

        public NestPart Part { get; }

        /// <summary>Zero-based copy index within <see cref="Part"/>.</summary>
        public int InstanceIndex { get; }

        /// <summary>Allowed rotation applied (degrees, counter-clockwise).</summary>
        public double RotationDeg { get; }

        /// <summary>True when the mirrored orientation was used.</summary>
        public bool Flipped { get; }

        /// <summary>
        /// Additional local canonical turn (degrees) applied AFTER the allowed
        /// rotation and any mirror.
        /// </summary>
        public double CanonicalRotationDeg { get; }

        /// <summary>Translation of the placed part on the sheet.</summary>
        public Point2d Position { get; }

        /// <summary>
        /// Sheet-local transform: Translation(position), then allowed
        /// rotation, then optional mirror about the world YZ plane, then local
        /// canonical turn.
        /// </summary>
        public Transform SheetLocalTransform()
        {
            // Rhino applies the rightmost factor first. A point is turned canonically, then
            // mirrored across X, then rotated by RotationDeg, then moved to Position.
            Transform move = Transform.Translation(Position.X, Position.Y, 0.0)
                           * Transform.Rotation(RhinoMath.ToRadians(RotationDeg), Point3d.Origin);
            if (Flipped)
            {
                move = move * Transform.Mirror(Plane.WorldYZ);
            }
            if (CanonicalRotationDeg != 0.0)
            {
                move = move * Transform.Rotation(
                    RhinoMath.ToRadians(CanonicalRotationDeg), Point3d.Origin);
            }
            return move;
        }

        /// <summary>
        /// The net CCW turn of the part as a whole, normalised to [0,360)
        /// (CanonicalRotationDeg is applied AFTER the allowed rotation).
        /// </summary>
        public double TotalRotationDeg
        {
            get
            {
                // The mirror is ignored here. For example 270 + 135 = 405 gives 45, and a negative
                // sum such as -90 gives 270.
                double d = (RotationDeg + CanonicalRotationDeg) % 360.0;
                return d < 0.0 ? d + 360.0 : d;
            }
        }

        public override string ToString()
        {
            // Parts without an Id show as "P" plus SourceIndex, e.g. "P3", or "P-1" when
            // unassigned.
            string name = string.IsNullOrWhiteSpace(Part.Id) ? "P" + Part.SourceIndex : Part.Id;
            // The copy number is shown 1-based, and the count shows at least 1. For example "A
            // copy 2/3 | 90° mirrored".
            int quantity = Math.Max(1, Part.Quantity);
            string flip = Flipped ? " mirrored" : string.Empty;
            return string.Format("{0} copy {1}/{2} | {3:0.#}°{4}", name, InstanceIndex + 1, quantity, TotalRotationDeg, flip);
        }
    }

    /// <summary>
    /// One filled sheet: its stock, the batch it served, and its placements.
    /// </summary>
    public class SheetLayout
    {
        public SheetLayout(StockSheetDef stock, string batchKey)
        {
            Stock = stock;
            BatchKey = batchKey;
        }

        public StockSheetDef Stock { get; }

        public string BatchKey { get; }

        public List<NestPlacement> Placements { get; } = new List<NestPlacement>();

        /// <summary>Sum of placed part areas (mm²).</summary>
        public double UsedArea { get; set; }

        /// <summary>Full sheet area (mm²).</summary>
        public double SheetArea => Stock.Area;

        /// <summary>Sheet utilization, 0..1.</summary>
        public double Yield => SheetArea > 0.0 ? UsedArea / SheetArea : 0.0;

        /// <summary>
        /// The material this sheet serves — the part's material, falling back
        /// to the stock's — trimmed. Empty for unspecified material.
        /// </summary>
        public string Material
        {
            get
            {
                // Only the first placement is consulted; batching puts one material per sheet.
                if (Placements.Count > 0 && !string.IsNullOrWhiteSpace(Placements[0].Part.Material))
                {
                    return Placements[0].Part.Material.Trim();
                }
                return string.IsNullOrWhiteSpace(Stock.Material) ? string.Empty : Stock.Material.Trim();
            }
        }

        /// <summary>The gauge this sheet serves — the part's gauge, falling back
        /// to the stock's.</summary>
        public double Gauge
        {
            get
            {
                // A part gauge of 0 or less is treated as unspecified and falls back to the stock
                // gauge.
                if (Placements.Count > 0 && Placements[0].Part.Gauge > 0.0)
                    return Placements[0].Part.Gauge;
                return Stock.Gauge;
            }
        }
    }

    /// <summary>
    /// Diagnostic entry for a part instance that no sheet could take
    /// (e.g. too large for every available stock sheet).
    /// </summary>
    public class UnplacedPart
    {
        public UnplacedPart(NestPart part, int count, string reason)
        {
            Part = part;
            Count = count;
            Reason = reason;
        }

        public NestPart Part { get; }

        /// <summary>Number of instances of Part left unplaced.</summary>
        public int Count { get; }

        public string Reason { get; }

        public override string ToString()
        {
            return string.Format("{0} ×{1}: {2}", Part.Id, Count, Reason);
        }
    }
}
