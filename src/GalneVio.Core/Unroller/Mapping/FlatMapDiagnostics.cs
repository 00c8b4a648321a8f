using GalneVio.Core.FaceNodes;
using System.Collections.Generic;

namespace GalneVio.Core.Unroller.Mapping
{
    /// <summary>
    /// Diagnostics produced during <see cref="IFlatMapper"/> mapping. Records the
    /// per-stitch snap gap.
    /// </summary>
    public sealed class FlatMapDiagnostics
    {
        /// <summary>
        /// Never cleared. An AnalyticFlatMapper keeps one instance, so snaps from every MapCurve
        /// call on it accumulate here.
        /// </summary>
        private readonly List<StitchSnap> _stitchSnaps = new List<StitchSnap>();

        /// <summary>Recorded stitch events, in walk order.</summary>
        public IReadOnlyList<StitchSnap> StitchSnaps => _stitchSnaps;

        /// <summary>
        /// Maximum stitch-snap distance recorded so far. Zero if no snap has been
        /// recorded.
        /// </summary>
        public double WorstSnapGap
        {
            get
            {
                // Recomputed by a full scan on every read.
                double worst = 0.0;
                foreach (var s in _stitchSnaps)
                    if (s.GapDistance > worst) worst = s.GapDistance;
                return worst;
            }
        }

        internal void RecordStitchSnap(double gap, FaceNode fromFace, FaceNode toFace)
        {
            _stitchSnaps.Add(new StitchSnap(gap, fromFace, toFace));
        }
    }

    /// <summary>One recorded stitch-snap event.</summary>
    public readonly struct StitchSnap
    {
        public StitchSnap(double gapDistance, FaceNode fromFace, FaceNode toFace)
        {
            GapDistance = gapDistance;
            FromFace = fromFace;
            ToFace = toFace;
        }

        public double GapDistance { get; }
        public FaceNode FromFace { get; }
        public FaceNode ToFace { get; }
    }
}
