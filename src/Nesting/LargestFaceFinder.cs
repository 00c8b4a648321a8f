using System;
using Rhino.Geometry;

namespace Nesting;

    /// <summary>
    /// Helper for finding the largest face of a B-Rep.
    /// </summary>
    internal static class LargestFaceFinder
    {
        /// <summary>
        /// Finds the largest face in a Brep based on face area.
        /// </summary>
        /// <param name="brep">The Brep to analyze.</param>
        /// <returns>Index of the largest face.</returns>
        public static int FindLargestFaceIndex(Brep brep)
        {
            if (brep is null || brep.Faces.Count == 0)
                throw new ArgumentException("Brep must not be null and must contain at least one FaceIndex.", nameof(brep));

            int largestIndex = 0;
            // Starting below any real area guarantees the first face becomes the initial
            // candidate, even at zero area.
            double largestArea = -1;

            for (int i = 0; i < brep.Faces.Count; i++)
            {
                double area;
                try
                {
                    // Null mass properties count as zero area.
                    area = AreaMassProperties.Compute(brep.Faces[i], true, false, false, false)?.Area ?? 0;
                }
                catch (Exception ex)
                {
                    throw new Exception($"Failed to compute area for face {i}: {ex.Message}");
                }

                // A later face must beat the best by over one part in a billion, so near-ties keep
                // the earlier index: with 100 best, 100.00000005 loses.
                double tol = 1e-9 * Math.Abs(largestArea);

                if (area > largestArea + tol)
                {
                    largestIndex = i;
                    largestArea = area;
                }
            }

            return largestIndex;
        }
    }
