/*
 * Builds the rigid planar transform that lays one unrolled face against another along the junction
 * edge they share. BrepTransform checks its arguments and finds the junction in each face's edge
 * map by id. It then takes each side's outline from its start point to its end point and returns a
 * translation followed by a rotation about the world Z axis, so both outlines start at the same
 * point and point the same way. The face indices serve only the error messages, and the sheet
 * parameters are never read.
 */
using Common;
using Nesting;
using Rhino.Geometry;
using GalneVio.Core.Exceptions;
using GalneVio.Core;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Unroller;
using GalneVio.Core.Unroller.CompensationStrategies;
using System.Linq;
using Transform = Rhino.Geometry.Transform;

namespace Model
{
    /// <summary>
    /// Specifies mechanics of junction reconstruction between <see cref="FaceNode"/>?s.
    /// </summary>
    internal class CurveAligner : PlacementSolver
    {
        /// <summary>
        /// Computes a transformation matrix that aligns transformed face to fixed face by a matching junction.
        /// </summary>
        /// <param name="fixedNode">The face to align to.</param>
        /// <param name="transformedNode">The face to align.</param>
        /// <param name="intermediaryNode">The junction edge between both.</param>
        /// <param name="parameters">Sheet parameters, not used by the alignment.</param>
        /// <returns>A transformation matrix.</returns>
        /// <exception cref="UnrollException">
        /// Thrown when the junction is not among the edges of either face, its curves are missing, or a curve is degenerate.
        /// </exception>
        public Transform BrepTransform(UnrolledFace fixedNode, UnrolledFace transformedNode, EdgeLink intermediaryNode, SheetParameters parameters = null)
        {
            if (fixedNode == null)
            {
                throw new System.ArgumentNullException(LocalizationHelper.Instance.fixedNodeCannotBeNullFor2DTransformationMatrix);
            }
            if (transformedNode == null)
            {
                throw new System.ArgumentNullException(LocalizationHelper.Instance.transformedNodeCannotBeNullFor2DTransformationMatrix);
            }
            if (intermediaryNode == null)
            {
                throw new System.ArgumentNullException(LocalizationHelper.Instance.intermediaryNodeCannotBeNullFor2DTransformationMatrix);
            }

            // Извлекаем просто tag внутренних ключей.
            int fixedNumber = fixedNode.Face?.GetIndex() ?? -1;
            int transformedNumber = transformedNode.Face?.GetIndex() ?? -1;

            // FirstOrDefault on the dictionary yields a default pair with a null Key when no edge
            // key has the junction's id. The next check turns that into an UnrollException naming
            // the fixed face index, or -1 when the face is missing.
            var keyValue1 = fixedNode.Edges.FirstOrDefault(d => d.Key.GetId() == intermediaryNode.GetId());
            if (keyValue1.Key is null)
            {
                throw new UnrollException(LocalizationHelper.Instance.missingFaceNumberOrArea, LocalizationHelper.Instance.node +
                                          intermediaryNode.GetId().ToString().Substring(0, 8) + LocalizationHelper.Instance.presentInFaceWithNumber +
                                          string.Format(LocalizationHelper.Instance.theReferenceFaceWasNotTrackedByFaceNodePartition, fixedNumber) +
                                          string.Format(LocalizationHelper.Instance.faceSurfaceArea, fixedNode.Edges.Count));
            }

            // Same lookup on the transformed face; both faces must carry the junction, since their
            // two outlines are matched against each other.
            var keyValue2 = transformedNode.Edges.FirstOrDefault(d => d.Key.GetId() == intermediaryNode.GetId());
            if (keyValue2.Key is null)
            {
                throw new UnrollException(LocalizationHelper.Instance.missingFaceNumberOrArea, LocalizationHelper.Instance.node +
                                          intermediaryNode.GetId().ToString().Substring(0, 8) + LocalizationHelper.Instance.presentInFaceWithNumber +
                                          string.Format(LocalizationHelper.Instance.theTransformedFaceWasNotTrackedByFaceNodePartition, transformedNumber) +
                                          string.Format(LocalizationHelper.Instance.faceSurfaceArea, transformedNode.Edges.Count));
            }
            var limitingLine1 = keyValue1.Value.Outline;
            var limitingLine2 = keyValue2.Value.Outline;

            if (limitingLine1 is null || limitingLine2 is null)
            {
                throw new UnrollException(LocalizationHelper.Instance.topSurfacesMustHaveNonEmptyCurves, LocalizationHelper.Instance.matchingSurfaceInNumberFace +
                                          string.Format(LocalizationHelper.Instance.face, fixedNumber, transformedNumber, limitingLine1 is null) +
                                          string.Format(LocalizationHelper.Instance.innerFace, limitingLine2 is null));
            }
            // Generate transform matrix from common limiting line.
            Point3d origin1 = limitingLine1.PointAtStart;
            // Only the outline's end points set the direction, so the curve's shape between them
            // is ignored. The two start points are matched to each other, so each outline's
            // orientation decides which end lands where.
            Vector3d direction1 = limitingLine1.PointAtEnd - origin1;

            Point3d origin2 = limitingLine2.PointAtStart;
            Vector3d direction2 = limitingLine2.PointAtEnd - origin2;

            // Unitize returns false for a zero-length vector, as when start and end coincide, so
            // no angle is ever computed from a zero direction.
            if (!direction1.Unitize() || !direction2.Unitize())
            {
                throw new UnrollException(LocalizationHelper.Instance.endPointsMustNotBeCoincidentOrShorterThanLengthTolerance, string.Format(LocalizationHelper.Instance.lineOnFace, fixedNumber) + string.Format(LocalizationHelper.Instance.havingDirection1Direction2, transformedNumber, limitingLine1.GetLength()) + string.Format(LocalizationHelper.Instance.havingDirection1Direction2, limitingLine2.GetLength()));
            }
            // Moves the transformed face so that its outline start lands on origin1.
            var translation = Transform.Translation(origin1 - origin2);
            // Angle measured in the world XY plane from direction2 to direction1; for example,
            // direction2 = (0,1) and direction1 = (1,0) give 3π/2, which turns +Y onto +X.
            var angle = Vector3d.VectorAngle(direction2, direction1, Plane.WorldXY);
            // In a Rhino transform product the right operand applies first: translate, then rotate
            // about Z through origin1, which stays fixed. Any Z components of the directions are
            // not brought into line by this rotation.
            return Transform.Rotation(angle, Vector3d.ZAxis, origin1) * translation;

        }
    }
}
