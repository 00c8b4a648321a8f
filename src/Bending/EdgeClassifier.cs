/*
 * Sets the relationship type of every edge in the constructor's topology from the runtime types of
 * its two faces. Classify tests an ordered list of type rules and returns the first match. The
 * rules ignore which face comes first, and a face that matches several types takes the earliest
 * rule that applies.
 */
using App.Resources;
using Flattening;
using Model;
using Nesting;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Graph;
using System;
using System.Collections.Generic;

#nullable enable

namespace Bending
{
    internal class EdgeClassifier : FeatureBase, IBendFeature
    {
        private readonly FaceTopology faceTopology;

        public EdgeClassifier(FaceTopology topology)
        {
            faceTopology = topology ?? throw new ArgumentNullException(StringTable.GetCachedString568());
        }

        public string Name
        {
            get
            {
                return StringTable.GetCachedString609();
            }
        }

        public void Execute(FaceTopology topology, Sheet sheet)
        {
            // The edge's relationship is overwritten on each run, so running again recomputes
            // every edge from the current face types.
            foreach (var topologyEdge in faceTopology.GetEdges())
            {
                topologyEdge.SetRelationship(Classify(topologyEdge.GetFirstFace(), topologyEdge.GetSecondFace()));
            }
        }

        public IReadOnlyList<Type> DependencyTypes
        {
            get
            {
                return new Type[2]
                {
                    typeof(SolidThicknessClassifier),
                    typeof(HoleGroupingStep)
                };
            }
        }

        public IReadOnlyList<string> RequiredNames
        {
            get
            {
                return new string[1]
                {
                    StringTable.GetString900()
                };
            }
        }

        public IReadOnlyList<string> ProducedNames
        {
            get
            {
                return new string[1]
                {
                    StringTable.GetString901()
                };
            }
        }

        /// <summary>
        /// The order of the checks decides the result. For example, a hole face next to a bendable
        /// face yields BendHole whichever side it sits on, because that rule comes before the
        /// general HoleBorder check.
        /// </summary>
        private static EdgeRelationshipType Classify(FaceNode first, FaceNode second)
        {
            if (IsPair<FlangeFace, BendableFace>())
            {
                return EdgeRelationshipType.FlangeBend;
            }
            if (IsPair<FlangeFace, ThicknessFace>())
            {
                return EdgeRelationshipType.FlangeThickness;
            }
            if (BothAre<FlangeFace>())
            {
                return EdgeRelationshipType.FlangeFlange;
            }
            if (IsPair<BendableFace, ThicknessFace>())
            {
                return EdgeRelationshipType.BendThickness;
            }
            if (IsPair<BendableFace, HoleFace>())
            {
                return EdgeRelationshipType.BendHole;
            }
            if (BothAre<ThicknessFace>())
            {
                return EdgeRelationshipType.ThicknessThickness;
            }
            if (IsPair<FlangeFace, HoleFace>())
            {
                return EdgeRelationshipType.FlangeHole;
            }
            if (BothAre<IsolatedHoleFace>())
            {
                return EdgeRelationshipType.HoleHole;
            }
            if (BothAre<NonIsolatedHoleFace>())
            {
                return EdgeRelationshipType.HoleHole;
            }
            if (BothAre<HoleFace>())
            {
                return EdgeRelationshipType.HoleHole;
            }
            // Catches a hole face paired with any face that no earlier rule matched.
            if (IsFaceOfType<HoleFace>(first) || IsFaceOfType<HoleFace>(second))
            {
                return EdgeRelationshipType.HoleBorder;
            }
            // Returned for any pair that matches none of the rules above.
            return EdgeRelationshipType.Undefined;

            // The local functions capture first and second, so each rule tests the same pair of
            // faces.
            bool BothAre<T>()
            {
                return IsFaceOfType<T>(first) && IsFaceOfType<T>(second);
            }

            // Tries both orders, so (flange, bend) and (bend, flange) give the same result.
            bool IsPair<T1, T2>()
            {
                return (IsFaceOfType<T1>(first) && IsFaceOfType<T2>(second)) || (IsFaceOfType<T2>(first) && IsFaceOfType<T1>(second));
            }
        }

        /// <summary>
        /// Uses the is operator: false for null, and true for subclasses of T and for types that
        /// implement T.
        /// </summary>
        internal static bool IsFaceOfType<T>(FaceNode face)
        {
            return face is T;
        }
    }
}
