using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Types;
using GalneVio.Core.Unroller.CompensationStrategies;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    /// <summary>
    /// The K-factor table of the obsolete K Factor By Angle component: angles in degrees to K-factors, interpolated.
    /// </summary>
    internal class Goo_KFactorTable : GH_Goo<IBendCompensationStrategy>
    {
        public Goo_KFactorTable(List<double> angles, List<double> kFactors)
        {
            Value = new LookupTableKFactorStrategy(angles.Zip(kFactors, (a, k) => (a, k)).ToDictionary(p => p.a, p => p.k));
        }

        public override bool IsValid => Value != null;
        public override string TypeName => "K-Factor Table";
        public override string TypeDescription => "K-factors by bend angle, interpolated between the rows";
        public override IGH_Goo Duplicate() => this;
        public override string ToString() => TypeName;
    }
}
