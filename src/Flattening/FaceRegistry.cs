/*
 * Holds a mutable map from int keys to FaceType; Faces returns that same dictionary, so callers
 * change it in place.
 */
using GalneVio.Core.FaceNodes.Enums;
using System.Collections.Generic;

#nullable enable

namespace Flattening
{
    internal class FaceRegistry
    {
        private readonly Dictionary<int, FaceType> faces = new Dictionary<int, FaceType>();

        public Dictionary<int, FaceType> Faces
        {
            get
            {
                return faces;
            }
        }
    }
}
