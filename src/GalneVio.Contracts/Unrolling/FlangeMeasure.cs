namespace GalneVio.Contracts.Unrolling
{
    /// <summary>
    /// Where the flange lengths of a bend table are measured to.
    /// </summary>
    public enum FlangeMeasure
    {
        /// <summary>To the virtual sharp at every angle (US bend deduction tables).</summary>
        VirtualSharp = 0,

        /// <summary>DIN 6935: to the virtual sharp below 90° and to the outside tangent from 90° on.</summary>
        Din6935 = 1,

        /// <summary>The DIN 6935 measure seen from the material: outside tangent from 90° on.</summary>
        MaterialInside = Din6935
    }
}
