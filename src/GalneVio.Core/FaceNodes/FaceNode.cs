/*
 * Base node of a graph of Brep faces. Each node holds a fixed index, its BrepFace, a label, a
 * group id, a root flag, and its adjacent faces and edge links. The anchor point, the normal taken
 * at that anchor and two area results are computed on first request and cached. ReplaceFace swaps
 * the face and calls ResetCache, which subclasses extend to clear their own caches. Subclasses
 * supply GetFaceType and may be built from an existing node through the copy constructor.
 */
using Nesting;
using App.Resources;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace GalneVio.Core.FaceNodes;

public abstract partial class FaceNode
{
    /// <summary>
    /// Set once the first-moment area result used by ComputeAnchor has been attempted, even if it
    /// came back null, so a failed compute is not retried until ResetCache.
    /// </summary>
    private bool _hasAreaMassProperties;

    private bool _hasVolumeMassProperties;

    private AreaMassProperties _areaMassProperties;

    /// <summary>
    /// Area properties of the whole owning Brep, served by GetAreaMass with its own flag.
    /// </summary>
    private AreaMassProperties _volumeMassProperties;

    /// <summary>
    /// Lookup of edges by the other face's index, checked first by TryGetEdge when non-null.
    /// </summary>
    private Dictionary<int, EdgeLink> _hashEdges;

    private Dictionary<Guid, EdgeLink> _guidEdges;

    /// <summary>
    /// When non-null, TryGetEdge scans this array instead of a snapshot of _edges.
    /// </summary>
    private EdgeLink[] _adjacencies;

    private bool _isRootFace;

    private readonly int _index;

    private string _name = string.Empty;
    private BrepFace _face;

    private Point3d? _normalPoint;

    private Vector3d? _normal;

    private readonly List<FaceNode> _adjacentFaces = [];

    private readonly List<EdgeLink> _edges = [];

    /// <summary>
    /// Default -1 means no group; FilterByGroupId treats -1 as selecting every face.
    /// </summary>
    private int _group = -1;

    public abstract global::GalneVio.Core.FaceNodes.Enums.FaceType GetFaceType();

    public FaceNode(int id, BrepFace face)
    {
        _index = id;
        // A null face throws before any state is set.
        SetBrepFace(face ?? throw new ArgumentNullException(global::App.Resources.StringTable.GetFaceArgumentString()));
    }

    protected FaceNode(FaceNode faceNode)
    {
        if (faceNode == null)
        {
            throw new ArgumentNullException(global::App.Resources.StringTable.GetCachedString368());
        }

        _index = faceNode.GetIndex();
        SetBrepFace(faceNode.GetBrepFace());
        SetRootFace(faceNode.IsRootFace());
        SetAnchorValue(faceNode.GetAnchorValue());
        // The lists are new, so adding or removing entries on the copy leaves the source's lists
        // alone, but the FaceNode and EdgeLink objects in them are shared.
        _adjacentFaces = new List<FaceNode>(faceNode.GetAdjacentFaces());
        _edges = new List<EdgeLink>(faceNode.GetEdges());
        SetGroupId(faceNode.GetGroupId());
        SetLabel(faceNode.GetLabel());
        // Cached results are taken over as they are; they match because the copy keeps the same
        // BrepFace.
        _areaMassProperties = faceNode._areaMassProperties;
        _hasAreaMassProperties = faceNode._hasAreaMassProperties;
        _volumeMassProperties = faceNode._volumeMassProperties;
        _hasVolumeMassProperties = faceNode._hasVolumeMassProperties;
        SetNormalValue(faceNode.GetNormalValue());
    }

    public bool IsRootFace()
    {
        return _isRootFace;
    }

    public void SetRootFace(bool isRootFace)
    {
        _isRootFace = isRootFace;
    }

    public int GetIndex()
    {
        return _index;
    }

    public int FaceIndex => GetIndex();

    public BrepFace GetBrepFace()
    {
        return _face;
    }

    private void SetBrepFace(BrepFace face)
    {
        _face = face;
    }

    public string GetLabel()
    {
        return _name;
    }

    public void SetLabel(string name)
    {
        _name = name;
    }

    private Point3d? GetAnchorValue()
    {
        return _normalPoint;
    }

    private void SetAnchorValue(Point3d? p)
    {
        _normalPoint = p;
    }

    private Vector3d? GetNormalValue()
    {
        return _normal;
    }

    private void SetNormalValue(Vector3d? v)
    {
        _normal = v;
    }

    /// <summary>
    /// Computed on first call and kept until SetAnchor or ResetCache; GetNormal depends on it.
    /// </summary>
    public Point3d GetAnchor()
    {
        if (!GetAnchorValue().HasValue)
        {
            SetAnchorValue(ComputeAnchor());
        }

        return GetAnchorValue()!.Value;
    }

    public void SetAnchor(Point3d p)
    {
        SetAnchorValue(p);
    }

    public Vector3d GetNormal()
    {
        if (!GetNormalValue().HasValue)
        {
            SetNormalValue(ComputeNormal());
        }

        return GetNormalValue()!.Value;
    }

    public void SetNormal(Vector3d v)
    {
        SetNormalValue(v);
    }

    public List<FaceNode> GetAdjacentFaces()
    {
        return _adjacentFaces;
    }

    public List<EdgeLink> GetEdges()
    {
        return _edges;
    }

    public int GetGroupId()
    {
        return _group;
    }

    public void SetGroupId(int g)
    {
        _group = g;
    }

    /// <summary>
    /// Like TryGetEdge, but throws InvalidOperationException naming both indices when no edge links
    /// the two faces.
    /// </summary>
    public EdgeLink? GetEdge(FaceNode other)
    {
        if (!TryGetEdge(other, out var result))
        {
            throw new InvalidOperationException(string.Format(global::App.Resources.StringTable.GetCachedString369(), GetIndex(), other.GetIndex()));
        }

        return result;
    }

    /// <summary>
    /// Lookup order: the index dictionary first, then a linear scan that matches an edge holding
    /// the two faces in either order.
    /// </summary>
    public bool TryGetEdge(FaceNode other, out EdgeLink? result)
    {
        if (_hashEdges != null && _hashEdges.TryGetValue(other.GetIndex(), out result))
        {
            return true;
        }

        foreach (var hashEdges in _adjacencies ?? GetEdges().ToArray())
        {
            if ((hashEdges.GetFirstFace() == this && hashEdges.GetSecondFace() == other) ||
                (hashEdges.GetFirstFace() == other && hashEdges.GetSecondFace() == this))
            {
                result = hashEdges;
                return true;
            }
        }

        result = null;
        return false;
    }

    /// <summary>
    /// Keeps the index, edges and group, but clears every cached value so the anchor, normal and
    /// areas are recomputed from the new face.
    /// </summary>
    public void ReplaceFace(BrepFace face)
    {
        if (face == null)
        {
            throw new ArgumentNullException(global::App.Resources.StringTable.GetCachedString370());
        }

        SetBrepFace(face);
        ResetCache();
    }

    public virtual void ApplyTransform(Transform transform)
    {
    }

    /// <summary>
    /// Area-only properties of the face's whole Brep, not just this face, cached in the
    /// _volumeMassProperties fields.
    /// </summary>
    public AreaMassProperties GetAreaMass()
    {
        if (!_hasVolumeMassProperties || _volumeMassProperties == null)
        {
            _volumeMassProperties = AreaMassProperties.Compute(GetBrepFace().Brep, true, false, false, false);
            _hasVolumeMassProperties = true;
        }

        return _volumeMassProperties;
    }

    protected virtual void ResetCache()
    {
        SetAnchorValue((Point3d?)null);
        SetNormalValue((Vector3d?)null);
        _areaMassProperties = null;
        _hasAreaMassProperties = false;
        _volumeMassProperties = null;
        _hasVolumeMassProperties = false;
        _adjacencies = null;
        _hashEdges = null;
        _guidEdges = null;
    }

    /// <summary>
    /// A non-planar face uses its parameter-domain midpoint when that point lies inside the trimmed
    /// face. Otherwise it uses the face's area centroid, falling back to the untrimmed surface. A
    /// planar face, or one whose centroid cannot be computed, gets the domain midpoint, which may
    /// fall outside the trims.
    /// </summary>
    private Point3d ComputeAnchor()
    {
        if (!GetBrepFace().IsPlanar(global::Common.UnitSettings.AbsoluteTolerance()))
        {
            var unsetValue = (GetBrepFace().Domain(0));
            var unsetValue2 = (GetBrepFace().Domain(1));
            if (GetBrepFace().IsPointOnFace((unsetValue).Mid, (unsetValue2).Mid) ==
                PointFaceRelation.Interior)
            {
                return GetBrepFace().PointAt((unsetValue).Mid, (unsetValue2).Mid);
            }

            if (!_hasAreaMassProperties)
            {
                _areaMassProperties =
                    (AreaMassProperties.Compute(GetBrepFace(), false, true, false, false) ??
                     AreaMassProperties.Compute(GetBrepFace().UnderlyingSurface(), false, true, false, false));
                _hasAreaMassProperties = true;
            }

            if (_areaMassProperties != null)
            {
                return _areaMassProperties.Centroid;
            }
        }

        return GetDomainMidPoint();
    }

    private Point3d GetDomainMidPoint()
    {
        var domain = GetBrepFace().Domain(0);
        var domain2 = GetBrepFace().Domain(1);
        return GetBrepFace().PointAt(domain.Mid, domain2.Mid);
    }

    private Vector3d ComputeNormal()
    {
        // The normal is evaluated at the parameters of the point on the untrimmed surface closest
        // to the anchor; GetAnchor computes the anchor first if needed.
        GetBrepFace().UnderlyingSurface().ClosestPoint(GetAnchor(), out var u, out var v);
        return GetBrepFace().NormalAt(u, v);
    }
}
