using System;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.FaceNodes.Enums;
using GalneVio.Core.Graph;

namespace Nesting;

/// <summary>
/// Represents a geometric relationship (edge/curve) between two faces in the B-Rep.
/// Captures the two adjacent faces, the edge curve and its midpoint.
/// </summary>
public class EdgeLink
{
    private int _edgeIndex;
    private FaceNode _faceA;
    private FaceNode _faceB;
    private Curve _curve;
    private Point3d _midPoint;
    /// <summary>
    /// A new link counts as FlangeFlange until SetRelationship changes it.
    /// </summary>
    private EdgeRelationshipType _relationshipType = EdgeRelationshipType.FlangeFlange;
    /// <summary>
    /// The id is new for every instance. Two links for the same edge index still get different ids.
    /// </summary>
    private readonly Guid _edgeId = Guid.NewGuid();

    /// <summary>
    /// Initializes a new instance of the EdgeLink class.
    /// </summary>
    /// <param name="faceA">First adjacent face in the relationship.</param>
    /// <param name="faceB">Second adjacent face in the relationship.</param>
    /// <param name="curve">The edge curve connecting the two faces; a duplicate is stored.</param>
    /// <param name="edgeIndex">Index of the edge in the B-Rep.</param>
    /// <exception cref="ArgumentNullException">
    /// Thrown if faceA, faceB, or curve is null.
    /// </exception>
    public EdgeLink(FaceNode faceA, FaceNode faceB, Curve curve, int edgeIndex)
    {
        SetFirstFace(faceA ?? throw new ArgumentNullException(nameof(faceA)));
        SetSecondFace(faceB ?? throw new ArgumentNullException(nameof(faceB)));

        // The curve is duplicated so that later changes to the caller's curve leave this link
        // unaffected.
        var crv = curve?.DuplicateCurve();
        if (crv == null) throw new ArgumentNullException(nameof(curve));
        SetCurve(crv);
        SetEdgeIndex(edgeIndex);
    }

    /// <summary>
    /// Gets the index of the edge in the B-Rep.
    /// </summary>
    public int GetEdgeIndex() => _edgeIndex;

    /// <summary>
    /// Sets the index of the edge in the B-Rep.
    /// </summary>
    public void SetEdgeIndex(int edgeIndex) => _edgeIndex = edgeIndex;

    /// <summary>
    /// Gets the first adjacent face in the relationship.
    /// </summary>
    public FaceNode GetFirstFace() => _faceA;

    /// <summary>
    /// Sets the first adjacent face in the relationship.
    /// </summary>
    public void SetFirstFace(FaceNode face) => _faceA = face;

    /// <summary>
    /// Gets the second adjacent face in the relationship.
    /// </summary>
    public FaceNode GetSecondFace() => _faceB;

    /// <summary>
    /// Sets the second adjacent face in the relationship.
    /// </summary>
    public void SetSecondFace(FaceNode face) => _faceB = face;

    /// <summary>
    /// Gets the edge curve geometry of this relationship.
    /// </summary>
    public Curve GetCurve() => _curve;

    /// <summary>
    /// The curve is set only by the constructor and ReplaceCurve, and both reject null.
    /// </summary>
    private void SetCurve(Curve curve) => _curve = curve;

    /// <summary>
    /// Gets the type of relationship.
    /// </summary>
    public EdgeRelationshipType GetRelationship() => _relationshipType;

    /// <summary>
    /// Sets the type of relationship.
    /// </summary>
    public void SetRelationship(EdgeRelationshipType relationshipType) => _relationshipType = relationshipType;

    /// <summary>
    /// Gets the midpoint of the edge.
    /// </summary>
    public Point3d GetMidpoint() => _midPoint;

    /// <summary>
    /// Sets the midpoint of the edge.
    /// </summary>
    public void SetMidpoint(Point3d midPoint) => _midPoint = midPoint;

    /// <summary>
    /// Gets the unique identifier generated for this relationship.
    /// </summary>
    public Guid GetId() => _edgeId;

    /// <summary>
    /// Determines whether the angle between the adjacent faces lies below the given limit.
    /// </summary>
    /// <param name="tolerance">Upper limit for the angle between the faces.</param>
    /// <returns>True if the angle is non-negative and below the limit; false otherwise.</returns>
    public bool IsBelowLimit(double tolerance) => IsConcaveBend(tolerance);

    /// <summary>
    /// Checks whether the angle between the two adjacent faces at the midpoint is non-negative and below the limit.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown if the midpoint is invalid.</exception>
    private bool IsConcaveBend(double limit)
    {
        // Only a midpoint set to an invalid value such as Point3d.Unset throws. The default
        // (0,0,0) passes this check.
        if (!GetMidpoint().IsValid) throw new InvalidOperationException("MidPoint is invalid !");

        double angle = SurfaceMath.AngleBetweenFaces(GetFirstFace().GetBrepFace(), GetSecondFace().GetBrepFace(), GetMidpoint());
        // Negative angles never count as below the limit, and an angle equal to the limit does not
        // either.
        if (angle < 0) return false;
        return angle < limit;
    }

    /// <summary>
    /// Determines the direction that the inner face is to be moved to create the desired bend.
    /// </summary>
    /// <param name="angle">Outputs the bend angle between the two connected faces.</param>
    /// <returns>
    /// A value of type <see cref="BendDirection"/> indicating the direction of the bend.
    /// Returns <see cref="BendDirection.Up"/> for a positive angle,
    /// <see cref="BendDirection.Down"/> for a negative angle,
    /// or <see cref="BendDirection.Unknown"/> if the angle is zero.
    /// </returns>
    public BendDirection GetBendDirection(out double angle)
    {
        // Only the angle output decides the direction. An angle of exactly 0 gives Unknown.
        FilletRepair.TryGetBendAngle(this, out angle);
        if (angle > 0) return BendDirection.Up;

        if (angle < 0) return BendDirection.Down;

        return BendDirection.Unknown;
    }

    /// <summary>
    /// The given instance is stored as is, unlike the constructor's duplicate. The midpoint is not
    /// updated.
    /// </summary>
    public void ReplaceCurve(Curve curve)
    {
        if (curve == null) throw new ArgumentNullException(nameof(curve));
        SetCurve(curve);
    }
}
