using System;

namespace GalneVio.Core.Unroller.Mapping
{
    /// <summary>
    /// Raised by the walker when it tries to map a 3D point or sub-curve through a
    /// face that has no analytic flat map.
    /// </summary>
    public class FaceNotMappedException : InvalidOperationException
    {
        /// <summary>
        /// The message carries only the index; FaceIndex lets callers identify the face without
        /// parsing the message.
        /// </summary>
        public FaceNotMappedException(int faceIndex)
            : base($"Face {faceIndex} has no analytic flat map (likely routed to Rhino fallback).")
        {
            FaceIndex = faceIndex;
        }

        /// <summary>Index of the unmappable face.</summary>
        public int FaceIndex { get; }
    }
}
