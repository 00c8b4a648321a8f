/*
 * Converts bendable faces of the stored topology into hems when their bend angle is close to a
 * half turn, and throws if a conversion does not produce a hem. Execute ignores its own arguments
 * and works only on the graph given to the constructor. Faces with group id 0 are handled before
 * those with group id 1, and faces with any other group id are skipped. Each face gets
 * DetermineDirection before its angle is tested.
 */
using Nesting;
using Common;
using Model;
using Flattening;
using App.Resources;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.FaceNodes.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bending
{
    internal class BendHemValidator : FeatureBase, IBendFeature
    {
        private readonly FaceTopology _graph;

        public BendHemValidator(FaceTopology g)
        {
            _graph = g ?? throw new ArgumentNullException(nameof(g));
        }

        public string Name => StringTable.GetCachedString613();
        public void Execute(FaceTopology g, Sheet sheet)
        {
            HandleBendableFacesTypesByDirection();
        }
        public IReadOnlyList<Type> DependencyTypes => new[] { typeof(SolidThicknessClassifier), typeof(FaceIndexingStep) };

        public IReadOnlyList<string> BendFeatureNames => new[] { StringTable.GetString876(), StringTable.GetString874(), StringTable.GetString877() };

        public IReadOnlyList<string> HemFeatureNames => new[] { StringTable.GetString878(), StringTable.GetString879(), StringTable.GetString880() };

        private void HandleBendableFacesTypesByDirection()
        {
            // Both lists are built before any conversion runs, so converting a face to a hem does
            // not change which faces are visited.
            var concaveBendableFaces = _graph.GetFaceNodes().Values
                .OfType<BendableFace>()
                .Where(f => f.GetGroupId() == 0).ToList();
            var convexBendableFaces = _graph.GetFaceNodes().Values
                .OfType<BendableFace>()
                .Where(f => f.GetGroupId() == 1).ToList();

            foreach (var face in concaveBendableFaces)
            {
                face.DetermineDirection();
                if (IsHemmableBend(face.GetBendAngle()))
                {
                    EnsureHemExists(face);
                }
            }
            foreach (var face in convexBendableFaces)
            {
                face.DetermineDirection();
                if (IsHemmableBend(face.GetBendAngle()))
                {
                    EnsureHemExists(face);
                }
            }

        }
        /// <summary>
        /// Math.Abs makes the sign of the angle irrelevant. For example, with a tolerance of 0.01,
        /// any angle whose magnitude is at least π − 0.01 ≈ 3.1316 qualifies, whether it is +3.14
        /// or −3.14.
        /// </summary>
        private bool IsHemmableBend(double angle)
            => Math.Abs(angle) >= Math.PI - UnitSettings.AngleTolerance();


        private void EnsureHemExists(BendableFace face)
        {
            // The result is checked only by its type, so null or any non-hem node counts as
            // failure. The exception message is built from two string-table entries, with the face
            // index formatted into the first.
            if (!(_graph.ConvertFace(face.GetIndex(), FaceType.Hem) is HemFace))
            {
                throw new InvalidOperationException(
                    string.Format(StringTable.GetString881(), face.GetIndex()) + StringTable.GetString882());
            }
        }
    }
}
