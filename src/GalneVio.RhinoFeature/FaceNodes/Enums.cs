namespace GalneVio.Core.FaceNodes.Enums
{
    /// <summary>Classified kind of a sheet face. Bend..IsolatedHole keep the numbers the Display Sheet face-type list uses.</summary>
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
        Undetermined,
        Hole,
        HoleEnd,
        ConeIsolatedHole,
        FlangeFlat,
        FlangeCyl,
        OutsideFlange
    }

    public enum BendDirection
    {
        Unknown,
        Up,
        Down
    }
}
