/*
 * Gives faces letter labels, counting separately per kind, so flanges, bends and holes each start
 * at "A". Each flange gets its own label. Bendable faces that share a bend group id share one
 * label, and so do hole faces that share a hole group id. A face with an empty group id is keyed
 * by its index and labelled alone. The counters and label maps are not reset between runs, so a
 * second Execute continues the letters from where the first stopped.
 */
using App.Resources;
using Flattening;
using Model;
using Nesting;
using GalneVio.Core.FaceNodes;
using System;
using System.Collections.Generic;

#nullable enable

namespace Bending
{
    internal class FaceLabeler : FeatureBase, IBendFeature
    {
        /// <summary>
        /// Per face kind, maps a group id or face index to its label; only the three kinds set up
        /// in the constructor have entries.
        /// </summary>
        private readonly Dictionary<Type, Dictionary<object, string>> labelsByType;
        private readonly FaceTopology faceTopology;
        /// <summary>
        /// Per face kind, holds the index of the next letter label to hand out, which is passed to
        /// ToLetters.
        /// </summary>
        private readonly Dictionary<Type, int> countersByType;

        public FaceLabeler(FaceTopology topology)
        {
            faceTopology = topology ?? throw new ArgumentNullException(StringTable.GetCachedString568());
            labelsByType = new Dictionary<Type, Dictionary<object, string>>
            {
                { typeof(BendableFace), new Dictionary<object, string>() },
                { typeof(FlangeFace), new Dictionary<object, string>() },
                { typeof(HoleFace), new Dictionary<object, string>() }
            };
            countersByType = new Dictionary<Type, int>
            {
                { typeof(BendableFace), 0 },
                { typeof(FlangeFace), 0 },
                { typeof(HoleFace), 0 }
            };
        }

        public string Name
        {
            get
            {
                return StringTable.GetCachedString615();
            }
        }

        public void Execute(FaceTopology topology, Sheet sheet)
        {
            AssignLabels();
        }

        public IReadOnlyList<Type> DependencyTypes
        {
            get
            {
                return new Type[2]
                {
                    typeof(BendGroupResolver),
                    typeof(HoleGroupingStep)
                };
            }
        }

        public IReadOnlyList<string> RequiredNames
        {
            get
            {
                return new string[2]
                {
                    StringTable.GetString884(),
                    StringTable.GetString899()
                };
            }
        }

        public IReadOnlyList<string> ProducedNames
        {
            get
            {
                return new string[1]
                {
                    StringTable.GetCachedString615()
                };
            }
        }

        private void AssignLabels()
        {
            // Keys are boxed, so a Guid group id and an int index never collide even when their
            // values look alike.
            var bendGroups = new Dictionary<object, List<FaceNode>>();
            var holeGroups = new Dictionary<object, List<FaceNode>>();
            var flanges = new List<FaceNode>();
            foreach (var face in faceTopology.GetFaceNodes().Values)
            {
                if (face is BendableFace bendableFace)
                {
                    // A face with a group id joins that group's bucket; a face without one gets a
                    // one-member bucket keyed by its index.
                    var key = bendableFace.GetBendGroupId() != Guid.Empty ? (object)bendableFace.GetBendGroupId() : (object)face.GetIndex();
                    if (!bendGroups.TryGetValue(key, out var members))
                    {
                        members = new List<FaceNode>();
                        bendGroups[key] = members;
                    }
                    members.Add(face);
                }
                else if (face is HoleFace holeFace)
                {
                    var holeKey = holeFace.GetHoleGroupId() != Guid.Empty ? (object)holeFace.GetHoleGroupId() : (object)face.GetIndex();
                    if (!holeGroups.TryGetValue(holeKey, out var holeMembers))
                    {
                        holeMembers = new List<FaceNode>();
                        holeGroups[holeKey] = holeMembers;
                    }
                    holeMembers.Add(face);
                }
                else if (face is FlangeFace)
                {
                    flanges.Add(face);
                }
            }
            // Flanges are labelled first, through AssignLabel, which reuses any label already
            // stored for the same key.
            foreach (var flange in flanges)
            {
                AssignLabel(flange, flange.GetIndex(), typeof(FlangeFace));
            }
            foreach (var bendGroup in bendGroups.Values)
            {
                // Safe to index 0 because every list is created together with its first member.
                var firstBend = (BendableFace)bendGroup[0];
                // Rebuilds the same key that was used for bucketing, so the stored label matches
                // the group.
                var bendKey = firstBend.GetBendGroupId() != Guid.Empty ? (object)firstBend.GetBendGroupId() : (object)firstBend.GetIndex();
                // The postfix increment labels this group with the current counter and advances
                // it; with three groups the labels are A, B and C in the dictionary's order.
                var bendLabel = ToLetters(countersByType[typeof(BendableFace)]++);
                labelsByType[typeof(BendableFace)][bendKey] = bendLabel;
                foreach (var bendMember in bendGroup)
                {
                    bendMember.SetLabel(bendLabel);
                }
            }
            // Same scheme as bends, using the hole group id and the hole counter.
            foreach (var holeGroup in holeGroups.Values)
            {
                var firstHole = (HoleFace)holeGroup[0];
                var groupKey = firstHole.GetHoleGroupId() != Guid.Empty ? (object)firstHole.GetHoleGroupId() : (object)firstHole.GetIndex();
                var holeLabel = ToLetters(countersByType[typeof(HoleFace)]++);
                labelsByType[typeof(HoleFace)][groupKey] = holeLabel;
                foreach (var holeMember in holeGroup)
                {
                    holeMember.SetLabel(holeLabel);
                }
            }
        }

        /// <summary>
        /// A null key falls back to the face's hash code; an existing key reuses its label without
        /// advancing the counter.
        /// </summary>
        private void AssignLabel(FaceNode face, object? key, Type faceType)
        {
            var labelKey = key ?? (object)face.GetHashCode();
            var labels = labelsByType[faceType];
            if (labels.ContainsKey(labelKey))
            {
                face.SetLabel(labels[labelKey]);
                return;
            }
            var index = countersByType[faceType]++;
            var text = ToLetters(index);
            labels.Add(labelKey, text);
            face.SetLabel(text);
        }

        /// <summary>
        /// Converts the index to bijective base-26 letters: 0 gives A, 25 gives Z, and 26 gives AA.
        /// Tracing 27: 27 % 26 = 1 gives 'B', then 27 / 26 - 1 = 0; next 0 gives 'A', then index
        /// becomes -1 and the loop stops, so the result is "AB".
        /// </summary>
        private string ToLetters(int index)
        {
            var text = string.Empty;
            do
            {
                text = (char)(65 + (index % 26)) + text;
                index = (index / 26) - 1;
            }
            while (index >= 0);
            return text;
        }
    }
}
