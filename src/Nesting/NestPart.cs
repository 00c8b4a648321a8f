using App.Resources;
using Rhino.Geometry;

namespace Nesting
{
    /// <summary>
    /// A stock sheet. Its size is fixed at construction, and each other value has a getter and
    /// setter of the same name.
    /// </summary>
    public class NestPart
    {
        private readonly double _width;
        private readonly double _height;
        private Polyline _outline;
        private double _thickness;
        /// <summary>
        /// Null means unlimited stock; otherwise the nester counts it down on its own copy.
        /// </summary>
        private int? _quantity;
        private bool _isRemnant;
        /// <summary>
        /// Null falls back to the job's margin.
        /// </summary>
        private double? _margin;
        private string _material = string.Empty;

        public NestPart(
            double width,
            double height)
        {
            _width = width;
            _height = height;
        }

        /// <summary>
        /// Straight sheet length (mm).
        /// </summary>
        public double Width() => _width;

        /// <summary>
        /// Straight sheet width (mm).
        /// </summary>
        public double Height() => _height;

        /// <summary>
        /// The entire polyline that makes up the outer edge of the sheet.
        /// </summary>
        public Polyline Outline() => _outline;

        /// <summary>
        /// A closed rectangle has 5 points, the first repeated at the end, so HasDetailedOutline
        /// means more than a plain rectangle.
        /// </summary>
        public void Outline(Polyline outline) => _outline = outline;

        /// <summary>
        /// Whether the outline of the sheet has more than 5 points.
        /// </summary>
        public bool HasDetailedOutline() => Outline() != null && Outline().Count > 5;

        public string Material() => _material;

        public void Material(string material) => _material = material;

        public double Thickness() => _thickness;

        public void Thickness(double thickness) => _thickness = thickness;

        public int? Quantity() => _quantity;

        public void Quantity(int? quantity) => _quantity = quantity;

        public bool IsRemnant() => _isRemnant;

        public void IsRemnant(bool isRemnant) => _isRemnant = isRemnant;

        public double? Margin() => _margin;

        public void Margin(double? margin) => _margin = margin;

        /// <summary>
        /// The total area of the sheet (without consideration for geometry).
        /// </summary>
        public double Area() => Width() * Height();

        /// <summary>
        /// The remnant text is added only for remnants.
        /// </summary>
        public override string ToString()
        {
            string remnantText = IsRemnant() ? StringTable.CK() : string.Empty;
            return string.Format(StringTable.Ck(), Width(), Height(), remnantText);
        }
    }
}
