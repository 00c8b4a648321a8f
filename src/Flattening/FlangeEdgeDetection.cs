/*
 * Carries the outcome of a face lookup by index: either a found face or an error text, always with
 * the requested index. The private constructor leaves ForFace and ForError as the only builders,
 * so IsFace true comes with a face and null error, false with null face and an error. The
 * extension readers omit Face.
 */
using System;
using Rhino.Geometry;

namespace Flattening
{
    /// <summary>
    /// Immutable Ergebnis einer Face-Suche: Index + Face oder Fehlertext.
    /// </summary>
    internal class FaceLookupResult
    {
        public bool IsFace { get; }
        public string Error { get; }
        public int Index { get; }
        public BrepFace Face { get; }

        private FaceLookupResult(bool isFace, int index, BrepFace face, string error)
        {
            IsFace = isFace;
            Index = index;
            Face = face;
            Error = error;
        }

        public static FaceLookupResult ForFace(int index, BrepFace face)
        {
            return new FaceLookupResult(true, index, face, null);
        }

        public static FaceLookupResult ForError(int index, string error)
        {
            return new FaceLookupResult(false, index, null, error);
        }
    }

    /// <summary>
    /// The accessor-method reads of <see cref="FaceLookupResult"/>.
    /// </summary>
    internal static class FaceLookupResultReads
    {
        public static bool IsFace(this FaceLookupResult result) => result.IsFace;
        public static int Index(this FaceLookupResult result) => result.Index;
        public static string Error(this FaceLookupResult result) => result.Error;
    }
}
