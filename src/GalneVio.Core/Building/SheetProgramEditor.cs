/*
 * Applies single edits to a build program without evaluating anything. Replace, Remove, Reorder
 * and SetSuppressed find the feature's position with a linear IndexOf scan. They throw
 * ArgumentException when the id is absent and InvalidOperationException when it sits at index 0,
 * the base surface position. They then change a copy of the feature list and wrap it, with the
 * original Globals, in a new SheetBuildProgram. Suppression is changed by asking a flange or hem
 * for an altered copy. SheetBuilder replays the returned feature list to rebuild geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalneVio.Core.Building.Features;

namespace GalneVio.Core.Building
{
    /// <summary>
    /// Editing operations over an immutable <see cref="SheetBuildProgram"/>.
    /// Every method returns a new program; callers rebuild from it afterward.
    /// </summary>
    public static class SheetProgramEditor
    {
        /// <summary>
        /// Replace a feature by id (position unchanged). The base surface feature
        /// (index 0) cannot be replaced this way.
        /// </summary>
        public static SheetBuildProgram Replace(SheetBuildProgram program, SheetFeature edited)
        {
            if (program == null) throw new ArgumentNullException(nameof(program));
            if (edited == null) throw new ArgumentNullException(nameof(edited));

            // The lookup uses the edited feature's Id, so an edited copy must keep the Id of the
            // feature it replaces.
            int index = IndexOf(program, edited.Id);
            if (index < 0)
            {
                throw new ArgumentException($"No feature with id {edited.Id} exists in the program.", nameof(edited));
            }
            if (index == 0)
            {
                throw new InvalidOperationException("The base surface feature cannot be replaced via Replace().");
            }

            // The list is copied, so the input program's features are not changed.
            var features = program.Features.ToList();
            features[index] = edited;
            // The same Globals instance is shared by the old and new programs.
            return new SheetBuildProgram(program.Globals, features);
        }

        /// <summary>Append a new feature.</summary>
        public static SheetBuildProgram Add(SheetBuildProgram program, SheetFeature feature)
        {
            if (program == null) throw new ArgumentNullException(nameof(program));
            // The feature is passed to Append without a null check here.
            return program.Append(feature);
        }

        /// <summary>
        /// Remove a feature by id. The base surface feature cannot be removed.
        /// </summary>
        public static SheetBuildProgram Remove(SheetBuildProgram program, Guid featureId)
        {
            if (program == null) throw new ArgumentNullException(nameof(program));
            int index = IndexOf(program, featureId);
            if (index < 0)
            {
                throw new ArgumentException($"No feature with id {featureId} exists in the program.", nameof(featureId));
            }
            if (index == 0)
            {
                throw new InvalidOperationException("The base surface feature cannot be removed.");
            }

            var features = program.Features.ToList();
            // Later features shift down one index, and their relative order is kept.
            features.RemoveAt(index);
            return new SheetBuildProgram(program.Globals, features);
        }

        /// <summary>
        /// Move a feature to a new index. Positional order is the step order; the base
        /// surface stays at index 0.
        /// </summary>
        public static SheetBuildProgram Reorder(SheetBuildProgram program, Guid featureId, int newIndex)
        {
            if (program == null) throw new ArgumentNullException(nameof(program));
            int index = IndexOf(program, featureId);
            if (index < 0)
            {
                throw new ArgumentException($"No feature with id {featureId} exists in the program.", nameof(featureId));
            }
            if (index == 0)
            {
                throw new InvalidOperationException("The base surface feature cannot be reordered.");
            }
            // The bound uses the count before removal. For [base, A, B, C], moving C from 3 to 1
            // gives [base, A, B] after removal, then [base, C, A, B]; newIndex 3 would put it back
            // at the end.
            if (newIndex < 1 || newIndex >= program.Features.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(newIndex), "New index must be between 1 and the last feature index (the base surface stays at 0).");
            }

            var features = program.Features.ToList();
            SheetFeature moving = features[index];
            features.RemoveAt(index);
            features.Insert(newIndex, moving);
            return new SheetBuildProgram(program.Globals, features);
        }

        /// <summary>Suppress/un-suppress a feature without deleting it.</summary>
        public static SheetBuildProgram SetSuppressed(SheetBuildProgram program, Guid featureId, bool suppressed)
        {
            if (program == null) throw new ArgumentNullException(nameof(program));
            int index = IndexOf(program, featureId);
            if (index < 0)
            {
                throw new ArgumentException($"No feature with id {featureId} exists in the program.", nameof(featureId));
            }
            if (index == 0)
            {
                throw new InvalidOperationException("The base surface feature cannot be suppressed.");
            }

            var features = program.Features.ToList();
            // The copy from WithSuppressed replaces the original at the same index.
            features[index] = WithSuppressed(features[index], suppressed);
            return new SheetBuildProgram(program.Globals, features);
        }

        /// <summary>
        /// Features that depend on the given feature. Features do not reference each
        /// other yet, so this always returns an empty list.
        /// </summary>
        public static IReadOnlyList<Guid> DependentsOf(SheetBuildProgram program, Guid featureId)
        {
            if (program == null) throw new ArgumentNullException(nameof(program));
            // featureId is not looked up, so an unknown id also yields an empty list.
            return new List<Guid>();
        }

        private static int IndexOf(SheetBuildProgram program, Guid featureId)
        {
            // Returns the first position whose Id matches, or -1 when none does.
            for (int i = 0; i < program.Features.Count; i++)
            {
                if (program.Features[i].Id == featureId)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Only flanges and hems can give a copy with changed suppression; any other kind throws.
        /// </summary>
        private static SheetFeature WithSuppressed(SheetFeature feature, bool suppressed)
        {
            switch (feature)
            {
                case FlangeFeature flange:
                    return flange.With(suppressed: suppressed);
                case HemFeature hem:
                    return hem.With(suppressed: suppressed);
                default:
                    throw new InvalidOperationException($"Cannot change suppression on feature kind {feature.Kind}.");
            }
        }
    }
}
