using App.Resources;
using Rhino.Geometry;

namespace Nesting
{
    public class NestPart
    {
        private readonly double _width;
        private readonly double _height;
        private Polyline _outline;
        private double _rotation;
        private int? _quantity;
        private bool _isFlipped;
        private double? _tolerance;
        private string _label = string.Empty;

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

        public void Outline(Polyline outline) => _outline = outline;

        /// <summary>
        /// Whether the outline of the sheet has more than 5 points.
        /// </summary>
        public bool HasDetailedOutline() => Outline() != null && Outline().Count > 5;

        public string Label() => _label;

        public void Label(string label) => _label = label;

        public double Rotation() => _rotation;

        public void Rotation(double rotation) => _rotation = rotation;

        public int? Quantity() => _quantity;

        public void Quantity(int? quantity) => _quantity = quantity;

        public bool IsFlipped() => _isFlipped;

        public void IsFlipped(bool isFlipped) => _isFlipped = isFlipped;

        public double? Tolerance() => _tolerance;

        public void Tolerance(double? tolerance) => _tolerance = tolerance;

        /// <summary>
        /// The total area of the sheet (without consideration for geometry).
        /// </summary>
        public double Area() => Width() * Height();

        public override string ToString()
        {
            string flippedText = IsFlipped() ? StringTable.CK() : string.Empty;
            return string.Format(StringTable.Ck(), Width(), Height(), flippedText);
        }
    }
}
