namespace GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;
public sealed class CornerReliefOptions
{
    public CornerReliefShape Shape { get; set; }
    
    public double ReliefTrimLength { get; set; }
    public double ReliefAngle { get; set; }
}
