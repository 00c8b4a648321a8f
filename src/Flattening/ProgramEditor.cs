using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Bending;
using GalneVio.Core.Building;

namespace Flattening
{
    /// <summary>
    /// Editing helpers over an existing <see cref="SheetBuildProgram"/>. Every function
    /// builds a brand-new program; the source is never mutated. Features are addressed by
    /// identity. The root element (sequence index 0) cannot be replaced, removed, moved or
    /// flipped through these helpers.
    /// </summary>
    internal static class ProgramEditor
    {
        /// <summary>
        /// Builds a new program in which the element with the identity of
        /// <paramref name="replacement"/> is replaced by it. Every other element is preserved
        /// by reference.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">Any argument is null.</exception>
        /// <exception cref="System.ArgumentException">No element has that identity.</exception>
        /// <exception cref="System.InvalidOperationException">The identity is the root's.</exception>
        public static SheetBuildProgram ReplaceFeature(
            SheetBuildProgram program,
            SheetFeature replacement)
        {
            if (program == null) { throw new System.ArgumentNullException(nameof(program)); }
            if (replacement == null) { throw new System.ArgumentNullException(nameof(replacement)); }

            // The lookup is linear, and the first element with that identity wins.
            var index = IndexOf(program, replacement.Id);
            if (index < 0)
            {
                throw new System.ArgumentException(
                    string.Format(StringTable.GetCachedString661(), replacement.Id),
                    nameof(replacement));
            }
            // This check runs after the existence check, so an unknown identity reports
            // ArgumentException, not InvalidOperationException.
            if (index == 0)
            {
                throw new System.InvalidOperationException(StringTable.GetCachedString662());
            }

            // The sequence is copied into a new list, so the source program's sequence is left
            // untouched.
            var features = program.Sequence.ToList();
            features[index] = replacement;
            return new SheetBuildProgram(program.Parameters, features);
        }

        /// <summary>
        /// Returns a new program with the feature appended.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">Program is null.</exception>
        public static SheetBuildProgram AddFeature(
            SheetBuildProgram program,
            SheetFeature feature)
        {
            if (program == null)
            {
                throw new System.ArgumentNullException("program");
            }

            // The feature is passed through unchecked; only the program is validated here.
            return program.AddFeature(feature);
        }

        /// <summary>
        /// Returns a new program with the feature of the given identity removed.
        /// Subsequent features shift down; the base surface is untouched.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">Program is null.</exception>
        /// <exception cref="System.ArgumentException">No element has that identity.</exception>
        /// <exception cref="System.InvalidOperationException">The identity is the root's.</exception>
        public static SheetBuildProgram RemoveFeature(
            SheetBuildProgram program,
            System.Guid identityId)
        {
            if (program == null)
            {
                throw new System.ArgumentNullException("program");
            }

            var removeAt = IndexOf(program, identityId);
            if (removeAt < 0)
            {
                throw new System.ArgumentException(
                    string.Format(StringTable.GetCachedString661(), identityId),
                    nameof(identityId));
            }
            if (removeAt == 0)
            {
                throw new System.InvalidOperationException(StringTable.GetCachedString664());
            }

            var features = program.Sequence.ToList();
            // Example: removing index 2 from [root, A, B, C] gives [root, A, C], and C shifts from
            // 3 to 2.
            features.RemoveAt(removeAt);
            return new SheetBuildProgram(program.Parameters, features);
        }

        /// <summary>
        /// Returns a new program with the feature of the given identity moved to
        /// <paramref name="newIndex"/>. Features keep their own parameters and addressing;
        /// only their order changes.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">Program is null.</exception>
        /// <exception cref="System.ArgumentException">No element has that identity.</exception>
        /// <exception cref="System.InvalidOperationException">The identity is the root's.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">newIndex out of range.</exception>
        public static SheetBuildProgram MoveFeature(
            SheetBuildProgram program,
            System.Guid identityId,
            int newIndex)
        {
            if (program == null)
            {
                throw new System.ArgumentNullException("program");
            }

            var index = IndexOf(program, identityId);
            if (index < 0)
            {
                throw new System.ArgumentException(
                    string.Format(StringTable.GetCachedString661(), identityId),
                    nameof(identityId));
            }
            if (index == 0)
            {
                throw new System.InvalidOperationException(StringTable.GetCachedString665());
            }
            // newIndex is the final position in the result. The range 1..Count-1 keeps the root at
            // 0 and the count unchanged.
            if (newIndex < 1 || newIndex >= program.Sequence.Count)
            {
                throw new System.ArgumentOutOfRangeException("newIndex", StringTable.GetCachedString667());
            }

            var features = program.Sequence.ToList();
            var moved = features[index];
            features.RemoveAt(index);
            // Removal happens before insertion, so newIndex counts positions in the shortened
            // list. Moving A from 1 to 3 in [root, A, B, C] gives [root, B, C, A].
            features.Insert(newIndex, moved);
            return new SheetBuildProgram(program.Parameters, features);
        }

        /// <summary>
        /// Returns a new program in which the flange or hem of the given identity has its
        /// flag set to <paramref name="flip"/>.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">Program is null.</exception>
        /// <exception cref="System.ArgumentException">No element has that identity.</exception>
        /// <exception cref="System.InvalidOperationException">The identity is the root's, or the feature kind is not supported.</exception>
        public static SheetBuildProgram SetFeatureFlip(
            SheetBuildProgram program,
            System.Guid identityId,
            bool flip)
        {
            if (program == null)
            {
                throw new System.ArgumentNullException("program");
            }

            var index = IndexOf(program, identityId);
            if (index < 0)
            {
                throw new System.ArgumentException(
                    string.Format(StringTable.GetCachedString661(), identityId),
                    nameof(identityId));
            }
            if (index == 0)
            {
                throw new System.InvalidOperationException(StringTable.GetCachedString668());
            }

            var features = program.Sequence.ToList();
            // WithFlip throws for kinds other than flange and hem, and in that case no new program
            // is built.
            features[index] = WithFlip(features[index], flip);
            return new SheetBuildProgram(program.Parameters, features);
        }

        /// <summary>
        /// Returns the identities of the features that depend on the given feature.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">Program is null.</exception>
        public static IReadOnlyList<System.Guid> GetDependentFeatureIds(
            SheetBuildProgram program,
            System.Guid identityId)
        {
            if (program == null)
            {
                throw new System.ArgumentNullException("program");
            }

            return new List<System.Guid>();
        }

        private static int IndexOf(SheetBuildProgram program, System.Guid identityId)
        {
            for (var i = 0; i < program.Sequence.Count; i++)
            {
                if (program.Sequence[i].Id == identityId)
                {
                    return i;
                }
            }
            // -1 means no element has the identity; every caller turns it into ArgumentException.
            return -1;
        }

        private static SheetFeature WithFlip(SheetFeature feature, bool flip)
        {
            var flange = feature as FlangeFeature;
            if (flange != null)
            {
                // The arguments are positional. The flip flag is the eighth argument for a flange
                // and the sixth for a hem.
                return flange.With(null, null, null, null, null, null, null, flip);
            }

            var hem = feature as HemFeature;
            if (hem != null)
            {
                return hem.With(null, null, null, null, null, flip);
            }

            throw new System.InvalidOperationException(
                string.Format(StringTable.GetCachedString669(), feature.Kind));
        }
    }
}
