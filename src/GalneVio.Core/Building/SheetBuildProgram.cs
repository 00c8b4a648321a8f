using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Bending;
using Flattening;

namespace GalneVio.Core.Building
{
    /// <summary>Ordered feature tree: an immutable base surface feature followed by further features such as flanges and hems.</summary>
    public sealed class SheetBuildProgram
    {
        private readonly ReliefSettings _parameters;
        private readonly IReadOnlyList<SheetFeature> _features;
        private readonly string _version = StringTable.GetCachedString655();

        /// <exception cref="ArgumentNullException">Either argument is null.</exception>
        /// <exception cref="ArgumentException"><paramref name="features"/> does not hold a <see cref="BaseSurfaceFeature"/> first.</exception>
        public SheetBuildProgram(ReliefSettings parameters, IReadOnlyList<SheetFeature> features)
        {
            // Both arguments are required. An empty list, or one that does not start with a
            // BaseSurfaceFeature, is rejected, which lets Root and SheetBuilder.Rebuild cast the
            // first item without checking.
            _parameters = parameters ?? throw new ArgumentNullException(StringTable.GetCachedString656());
            _features = features ?? throw new ArgumentNullException(StringTable.GetCachedString657());
            if (_features.Count == 0 || !(_features[0] is BaseSurfaceFeature))
            {
                throw new ArgumentException(StringTable.GetCachedString658(), StringTable.GetCachedString657());
            }
        }

        public ReliefSettings Parameters => _parameters;

        public IReadOnlyList<SheetFeature> Features => _features;

        public string Version => _version;

        /// <summary>The root face feature for this program.</summary>
        public BaseSurfaceFeature Root => (BaseSurfaceFeature)_features[0];

        /// <summary>
        /// Create a new program with the given root face feature plus optional follow-up features.
        /// </summary>
        public static SheetBuildProgram Create(ReliefSettings parameters, BaseSurfaceFeature root, IEnumerable<SheetFeature> features = null)
        {
            // A null root is not caught here but by the constructor's type test, which throws
            // ArgumentException.
            List<SheetFeature> sequence = new List<SheetFeature> { root };
            if (features != null)
            {
                sequence.AddRange(features);
            }

            return new SheetBuildProgram(parameters, sequence);
        }

        /// <summary>Return a copy of this program with one additional feature appended to the tree.</summary>
        public SheetBuildProgram AddFeature(SheetFeature feature)
        {
            if (feature == null)
            {
                throw new ArgumentNullException(StringTable.GetCachedString659());
            }

            // Copied, so this program keeps its own list.
            List<SheetFeature> newSequence = _features.ToList();
            newSequence.Add(feature);

            return new SheetBuildProgram(_parameters, newSequence);
        }
    }
}
