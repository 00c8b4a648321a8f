/*
 * Declares read-only contracts for a sheet metal part and its classified contents: faces, flanges,
 * holes and bends, each described through an interface. Two concrete carriers sit beside them.
 * SheetIssue pairs a code with a message and an optional detail, and GrainMeshes holds the front,
 * back and joined grain meshes together with their warnings.
 */
using System.Collections.Generic;
using GalneVio.Core.Domain;
using GalneVio.Core.FaceNodes.Enums;
using Rhino.Geometry;

namespace GalneVio.Contracts.Domain
{
    /// <summary>A sheet metal part as other code sees it.</summary>
    public interface ISheet
    {
        double Thickness { get; }
        double BendRadius { get; }
        Brep Brep { get; }
        SheetMetadata Metadata { get; }
        IReadOnlyList<SheetIssue> Issues { get; }
        IReadOnlyList<IBendInfo> Bends { get; }
        IReadOnlyList<IFlangeInfo> Flanges { get; }
        IReadOnlyList<IHoleInfo> Holes { get; }
        IReadOnlyList<IFaceInfo> Faces { get; }
        ISheet WithMetadata(SheetMetadata metadata);
    }

    /// <summary>A note or problem found while building or unrolling a sheet.</summary>
    public sealed class SheetIssue
    {
        /// <summary>
        /// Detail defaults to null, and no argument is checked, so the code and message may also be
        /// null.
        /// </summary>
        public SheetIssue(string code, string message, string detail = null)
        {
            Code = code;
            Message = message;
            Detail = detail;
        }

        public string Code { get; }
        public string Message { get; }
        public string Detail { get; }

        /// <summary>
        /// Detail is left out, so code E1, message Open edge and detail face 3 print as 'E1: Open
        /// edge'. A null code or message concatenates as an empty string.
        /// </summary>
        public override string ToString() => Code + ": " + Message;
    }

    /// <summary>
    /// Unknown is listed first, so it is the value of default(FaceKind) and of any unset field of
    /// this type.
    /// </summary>
    public enum FaceKind { Unknown, Flange, Bendable, Hem, Hole, Thickness }

    /// <summary>
    /// Prebuilt is an alias of Isolated with the same underlying value, so the two compare equal,
    /// and ToString on that value may print either name.
    /// </summary>
    public enum HoleKind { Isolated, NonIsolated, CounterSink, Prebuilt = Isolated }

    public interface IFaceInfo
    {
        int FaceIndex { get; }
        FaceKind Kind { get; }
        int SideIndex { get; }
        string OwnerId { get; }
    }

    public interface IFlangeInfo
    {
        string Id { get; }
        Plane Plane { get; }
        double Area { get; }
        int SideIndex { get; }
    }

    public interface IHoleInfo
    {
        string Id { get; }
        string FlangeId { get; }
        HoleKind Kind { get; }
        Point3d Center { get; }
        Vector3d Axis { get; }
        double Radius { get; }
        bool IsRound { get; }
    }

    public interface IBendInfo
    {
        string Id { get; }
        bool IsHem { get; }
        double Angle { get; }
        double Radius { get; }
        BendDirection Direction { get; }
    }

    /// <summary>The grain meshes of a sheet: each side, and both with grain texture coordinates.</summary>
    public sealed class GrainMeshes
    {
        private readonly Mesh _joined;

        public GrainMeshes(Mesh front, Mesh back, Mesh joined, IReadOnlyList<string> warnings)
        {
            Front = front;
            Back = back;
            _joined = joined;
            Warnings = warnings;
        }

        public Mesh Front { get; }
        public Mesh Back { get; }
        public IReadOnlyList<string> Warnings { get; }

        /// <summary>Both sides in one mesh, with grain texture coordinates.</summary>
        public Mesh Joined() => _joined;
    }
}
