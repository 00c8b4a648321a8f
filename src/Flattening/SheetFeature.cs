using System;
using Rhino.Geometry;

namespace Flattening
{
    /// <summary>Base of every feature in a sheet feature tree: identity, display name and skip flag, plus how the feature applies to a sheet.</summary>
    public abstract class SheetFeature
    {
        /// <summary>The kind of this feature.</summary>
        public abstract GalneVio.Core.Building.SheetFeatureKind Kind { get; }

        /// <summary>Apply this feature to the given sheet state.</summary>
        public abstract StepResult ApplyTo(BrepFace2 parent);

        private readonly Guid _id;
        private readonly string _name;
        private readonly bool _skipped;

        protected SheetFeature(Guid id, string name, bool skipped)
        {
            // An empty Guid means no id was supplied, so a fresh one is drawn. FindFeature relies
            // on ids to tell features apart.
            _id = id == default ? Guid.NewGuid() : id;
            // Null becomes empty, so Name is never null.
            _name = name ?? string.Empty;
            _skipped = skipped;
        }

        /// <summary>Identity of this one feature in the tree. Auto-generated when the caller did not supply one.</summary>
        public Guid Id => _id;

        /// <summary>Friendly identity of this one feature in diagnostics and edge selection.</summary>
        public string Name => _name;

        /// <summary><c>true</c> when this feature is left out when the tree is built.</summary>
        public bool IsSkipped => _skipped;
    }
}
