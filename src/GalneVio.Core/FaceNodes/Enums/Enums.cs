namespace GalneVio.Core.FaceNodes.Enums
{
    /// <summary>
    /// Classified kind of a sheet face. Bend..IsolatedHole keep the numbers the Display Sheet face-type list uses.
    /// The first classification pass names a planar face FlangeFlat (HoleEnd) and a curved one FlangeCyl (Hole):
    /// these are the same values as Flange and Bend.
    /// </summary>
    public enum FaceType
    {
        Unknown = 0,
        Bend = 1,
        Hem = 2,
        Flange = 3,
        Thickness = 4,
        IsolatedHole = 5,
        NoneIsolatedHole = 6,
        CounterSinkHole = 7,
        /// <summary>
        /// The aliases share numbers. A switch cannot tell FlangeFlat from Flange or Hole from
        /// Bend, and ToString gives only one of each pair.
        /// </summary>
        Undetermined = Unknown,
        FlangeFlat = Flange,
        FlangeCyl = Bend,
        HoleEnd = Flange,
        Hole = Bend
    }

    public enum BendDirection
    {
        /// <summary>
        /// First member, so an unset direction field reads Unknown.
        /// </summary>
        Unknown,
        Up,
        Down
    }
}
