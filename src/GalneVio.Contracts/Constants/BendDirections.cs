namespace GalneVio.Contracts.Constants
{
    /// <summary>Bend direction names as K-factor tables write them (compared in lower case).</summary>
    public static class BendDirections
    {
        public const string Up = "up";
        public const string Down = "down";
    }
}
