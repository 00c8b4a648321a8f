/*
 * Wraps one NestPlacement with the sheet it landed on, that sheet's index, its slot in the sheet's
 * placement order and a horizontal preview offset. Both transforms come from the placement; the
 * preview one adds only the X shift, so several sheets can be shown side by side. ToString adds
 * the material, when not blank, and the sheet index to the placement's own text.
 */
using Rhino.Geometry;

namespace GalneVio.Core.Nesting.Model
{
    /// <summary>
    /// A best-effort per-instance provenance view over a
    /// <see cref="NestPlacement"/>. Placement remains the source of truth;
    /// this neither owns geometry nor performs nesting logic.
    /// </summary>
    public sealed class PlacedPart
    {
        public PlacedPart(NestPlacement placement, SheetLayout sheet,
                          int sheetIndex, int indexOnSheet,
                          double previewOffsetX)
        {
            Placement = placement;
            Sheet = sheet;
            SheetIndex = sheetIndex;
            IndexOnSheet = indexOnSheet;
            PreviewOffsetX = previewOffsetX;
        }

        public NestPlacement Placement { get; }
        public SheetLayout Sheet { get; }
        public int SheetIndex { get; }
        public int IndexOnSheet { get; }
        public double PreviewOffsetX { get; }

        public NestPart Part => Placement.Part;

        public Transform SheetLocalTransform()
        {
            return Placement.SheetLocalTransform();
        }

        public Transform PreviewTransform()
        {
            // Rhino applies the right-hand transform first, so the part is first placed on its
            // sheet and then the whole result is shifted by PreviewOffsetX along X.
            return Transform.Translation(PreviewOffsetX, 0.0, 0.0)
                 * Placement.SheetLocalTransform();
        }

        public override string ToString()
        {
            // A blank material becomes null, so the output leaves out the material field instead
            // of showing an empty segment.
            string material = string.IsNullOrWhiteSpace(Part.Material) ? null : Part.Material;
            string core = Placement.ToString();
            return material == null
                ? string.Format("{0} | sheet {1}", core, SheetIndex)
                : string.Format("{0} | {1} | sheet {2}", core, material, SheetIndex);
        }
    }
}
