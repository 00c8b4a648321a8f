/*
 * Gives every bendable face a local bend radius, working on the topology passed to the
 * constructor. Faces that share a non-empty bend group id all get the smallest positive radius
 * found in their group, and ungrouped faces keep their own radius. The run first throws if any
 * bendable face lacks a positive radius, so no face has been changed when it throws. It ends by
 * throwing if any bendable face was not adjusted or ends with a non-positive local radius.
 * adjustedFaces is the state shared between these steps.
 */
using App.Resources;
using Flattening;
using Model;
using Nesting;
using GalneVio.Core.FaceNodes;
using System;
using System.Collections.Generic;
using System.Linq;

#nullable enable

namespace Bending
{
    internal class BendGroupAdjuster : FeatureBase, IBendFeature
    {
        private readonly FaceTopology faceTopology;

        /// <summary>
        /// Indexes of the faces given a local radius during the current run; Validate reports every
        /// bendable face missing from this set.
        /// </summary>
        private readonly HashSet<int> adjustedFaces = new HashSet<int>();

        public BendGroupAdjuster(FaceTopology topology)
        {
            faceTopology = topology ?? throw new ArgumentNullException(StringTable.GetCachedString568());
        }

        public string Name
        {
            get
            {
                return StringTable.GetCachedString612();
            }
        }

        public void Execute(FaceTopology topology, Sheet sheet)
        {
            ApplyBendGroups();
        }

        public IReadOnlyList<Type> DependencyTypes
        {
            get
            {
                return new Type[1]
                {
                    typeof(BendGroupResolver)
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
                    StringTable.GetString883()
                };
            }
        }

        public IReadOnlyList<string> ProducedNames
        {
            get
            {
                return new string[1]
                {
                    StringTable.GetCachedString612()
                };
            }
        }

        private void ApplyBendGroups()
        {
            // Indexes left over from an earlier run would otherwise hide faces that this run never
            // adjusted.
            adjustedFaces.Clear();
            // Must run before any radius is written, so a failure leaves every local radius
            // untouched.
            EnsureRadiusPresent();
            // Buckets faces by their non-empty group id; ToDictionary only collects the buckets,
            // so each list is non-empty and holds one group.
            foreach (List<BendableFace> bendGroup in (from f in faceTopology.GetFaceNodes().Values.OfType<BendableFace>()
                                                      where f.GetBendGroupId() != Guid.Empty
                                                      group f by f.GetBendGroupId()).ToDictionary((IGrouping<System.Guid, BendableFace> g) => g.Key, (IGrouping<System.Guid, BendableFace> g) => g.ToList()).Values)
            {
                // Example: a group with radii 2.0, 1.5 and 3.0 gets 1.5 on all three faces.
                var num = FindSmallestRadius(bendGroup);
                // double.MaxValue means no positive radius was found; such a group is skipped, its
                // faces stay out of adjustedFaces, and Validate then throws for them.
                if (num < double.MaxValue)
                {
                    ApplyToGroup(bendGroup, num);
                    foreach (BendableFace item in bendGroup)
                    {
                        adjustedFaces.Add(item.GetIndex());
                    }
                }
            }
            ApplyUngrouped();
            Validate();
        }

        /// <summary>
        /// Ignores zero and negative radii and returns double.MaxValue when no face qualifies,
        /// including for an empty sequence.
        /// </summary>
        private double FindSmallestRadius(IEnumerable<BendableFace> faces)
        {
            double result = double.MaxValue;
            foreach (BendableFace item in faces)
            {
                var num = item.GetBendRadius();
                if (num > 0.0 && num < result)
                {
                    result = num;
                }
            }
            return result;
        }

        private void ApplyToGroup(IEnumerable<BendableFace> faces, double value)
        {
            foreach (BendableFace item in faces)
            {
                item.SetLocalBendRadius(value);
            }
        }

        /// <summary>
        /// Copies each ungrouped face's own radius into its local radius and records it as
        /// adjusted.
        /// </summary>
        private void ApplyUngrouped()
        {
            var list = (from f in faceTopology.GetFaceNodes().Values.OfType<BendableFace>()
                        where f.GetBendGroupId() == Guid.Empty
                        select f).ToList();
            foreach (BendableFace item in list)
            {
                item.SetLocalBendRadius(item.GetBendRadius());
                adjustedFaces.Add(item.GetIndex());
            }
        }

        /// <summary>
        /// The message lists the offending indexes joined by ", ", for example "3, 7", between two
        /// table strings.
        /// </summary>
        private void EnsureRadiusPresent()
        {
            var list = (from f in faceTopology.GetFaceNodes().Values.OfType<BendableFace>()
                        where f.GetBendRadius() <= 0.0
                        select f).ToList();
            if (list.Any())
            {
                var message = string.Join(", ", list.Select((BendableFace f) => f.GetIndex()));
                throw new InvalidOperationException(StringTable.GetString885() + message + StringTable.GetCachedString520());
            }
        }

        /// <summary>
        /// Runs two checks in order: missing faces are reported first, and only if none are missing
        /// are non-positive local radii checked.
        /// </summary>
        private void Validate()
        {
            var list = faceTopology.GetFaceNodes().Values.OfType<BendableFace>().ToList();
            var unassigned = (from f in list
                              where !adjustedFaces.Contains(f.GetIndex())
                              select f).ToList();
            if (unassigned.Any())
            {
                var message = string.Join(", ", unassigned.Select((BendableFace f) => f.GetIndex()));
                throw new InvalidOperationException(StringTable.GetString902() + message + StringTable.GetCachedString520());
            }
            var invalid = (from f in list
                           where f.GetLocalBendRadius() <= 0.0
                           select f).ToList();
            if (!invalid.Any())
            {
                return;
            }
            var message2 = string.Join(", ", invalid.Select((BendableFace f) => f.GetIndex()));
            throw new InvalidOperationException(StringTable.GetString903() + message2 + StringTable.GetString904());
        }
    }
}
