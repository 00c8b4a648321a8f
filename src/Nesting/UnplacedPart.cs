/*
 * Holds a part that could not be nested, with how many copies were left over and a reason text.
 * The INestUnplaced members pass through the part's ItemId and SourceIndex.
 */
using System;
using GalneVio.Contracts.Nesting;

namespace Nesting
{
    /// <summary>
    /// Represents a part that could not be placed on any sheet
    /// </summary>
    public class UnplacedPart : INestUnplaced
    {
        private readonly NestItem part;
        private readonly int count;
        private readonly string reason;

        public UnplacedPart(NestItem part, int count, string reason)
        {
            this.part = part;
            this.count = count;
            this.reason = reason;
        }

        public NestItem GetPart() => part;

        public int Count => count;

        public string Reason => reason;

        /// <summary>
        /// This is the part's ItemId, not a sheet's identifier.
        /// </summary>
        Guid? INestUnplaced.SheetId => GetPart().ItemId;

        int INestUnplaced.SourceIndex => GetPart().SourceIndex;

        public override string ToString()
        {
            return $"{GetPart().Name}: {Count} unplaced - {Reason}";
        }
    }
}
