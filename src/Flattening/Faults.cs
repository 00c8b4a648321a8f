/*
 * Finds candidate edges on a sheet body and reports build errors. EdgeReference collects the
 * body's linear naked edges and sorts them by midpoint X, then Y, then Z, so a sorted index picks
 * the same edge for the same geometry. It then selects one by index, length, direction, axis,
 * proximity, height or closeness to a previously used edge, and scores tied within 1e-06 become an
 * error unless multiple matches are allowed. BuildFault carries one failure's kind, message, id
 * and name; BuildFaultException bundles a BuildResult's faults, and EdgeFaults turns an unresolved
 * edge lookup into a fault.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Common;
using Rhino.Geometry;
using GalneVio.Core.Exceptions;
using GalneVio.Core.Building.Results;
using GalneVio.Core.Building.State;

namespace Flattening
{
	internal sealed class EdgeReference
	{
		/// <summary>
		/// Sorted once in the constructor; every query reads this list and none changes it.
		/// </summary>
		private readonly IReadOnlyList<EdgeSample> _candidates;
		private readonly Vector3d? _refDirection;
		private readonly Point3d? _refPoint;
		private readonly bool _allowMultiple;

		/// <summary>
		/// lastUsed may be null; both reference values then stay null and ReferenceNearLastUsed
		/// reports no match.
		/// </summary>
		internal EdgeReference(BrepFace2 source, EdgeSignature lastUsed, bool allowMultiple = false)
		{
			_candidates = CollectLinearEdges(source.Brep())
				.OrderBy((EdgeSample c) => c.Midpoint.X)
				.ThenBy((EdgeSample c) => c.Midpoint.Y)
				.ThenBy((EdgeSample c) => c.Midpoint.Z)
				.ToList();

			_refPoint = lastUsed?.Midpoint();
			_refDirection = lastUsed?.Direction();
			_allowMultiple = allowMultiple;
		}

		public int Count()
		{
			return _candidates.Count;
		}

		public EdgeMatchResult ReferenceAt(int sortedIndex)
		{
			if (_candidates.Count == 0)
			{
				return EdgeMatchResult.NoMatch(StringTable.GetCachedString673());
			}

			if (sortedIndex < 0 || sortedIndex >= _candidates.Count)
			{
				// The message gets the index, the count and the highest valid index, e.g. index 5
				// on 3 candidates gives 5, 3 and 2.
				return EdgeMatchResult.NoMatch(string.Format(StringTable.GetCachedString674(), sortedIndex, _candidates.Count, _candidates.Count - 1));
			}

			return EdgeMatchResult.FromMatch(_candidates[sortedIndex].ToSegment());
		}

		public EdgeMatchResult ReferenceAll()
		{
			if (_candidates.Count == 0)
			{
				return EdgeMatchResult.NoMatch(StringTable.GetCachedString673());
			}

			return EdgeMatchResult.FromMatches(_candidates.Select(c => c.ToSegment()));
		}

		public EdgeMatchResult LongestEdge()
		{
			// ByExtreme keeps the lowest score, so negating the length makes the longest edge win.
			return this.ByExtreme(StringTable.GetCachedString675(), c => -c.Length);
		}

		public EdgeMatchResult ShortestEdge()
		{
			return this.ByExtreme(StringTable.GetCachedString676(), c => c.Length);
		}

		public EdgeMatchResult ReferenceByDirection(Vector3d direction)
		{
			Vector3d normalized = direction;

			if (!normalized.Unitize())
			{
				return EdgeMatchResult.NoMatch(StringTable.GetCachedString677());
			}

			// The score is minus the dot product of the edge's outward normal with the unit
			// direction, so the edge facing most nearly along the direction wins.
			return this.ByExtreme(StringTable.GetCachedString678() + FormatVector(normalized), c => -(c.Normal * normalized));
		}

		public EdgeMatchResult ReferenceByAxis(Vector3d normal)
		{
			Vector3d normalized = normal;

			if (!normalized.Unitize())
			{
				return EdgeMatchResult.NoMatch(StringTable.GetCachedString679());
			}

			// The absolute dot product divided by the edge direction's length is the cosine to the
			// axis regardless of sign, so an edge running either way along the axis scores -1 and
			// wins.
			return this.ByExtreme(StringTable.GetCachedString680() + FormatVector(normalized), c => -System.Math.Abs(c.Direction * normalized) / c.Direction.Length);
		}

		public EdgeMatchResult ReferenceNearPoint(Point3d point)
		{
			return this.ByExtreme(StringTable.GetCachedString681() + FormatPoint(point), c => c.Midpoint.DistanceTo(point));
		}

		public EdgeMatchResult TopEdge()
		{
			return this.ByExtreme(StringTable.GetCachedString682(), c => -c.Midpoint.Z);
		}

		public EdgeMatchResult BottommostEdge()
		{
			return this.ByExtreme(StringTable.GetCachedString683(), c => c.Midpoint.Z);
		}

		public EdgeMatchResult ReferenceNearLastUsed()
		{
			if (!_refPoint.HasValue || !_refDirection.HasValue)
			{
				return EdgeMatchResult.NoMatch(StringTable.GetCachedString684());
			}

			Vector3d direction = _refDirection.Value;
			Point3d referencePoint = _refPoint.Value;
			// Alignment is weighted by 1000 against distance; with unit directions, a parallel
			// edge 50 away scores -(1000 + 50) = -1050 and beats a perpendicular edge at distance
			// 0, which scores 0. The dot product is not normalized, so edge length also raises
			// alignment.
			return this.ByExtreme(StringTable.GetCachedString685(), c =>
			{
				double alignment = System.Math.Abs(c.Direction * direction);
				double distance = c.Midpoint.DistanceTo(referencePoint);
				return -((alignment * 1000.0) + distance);
			});
		}

		public EdgeReference WithContext(SheetFeatureKey context)
		{
			return this;
		}

		private EdgeMatchResult ByExtreme(string criterion, System.Func<EdgeSample, double> score)
		{
			if (_candidates.Count == 0)
			{
				return EdgeMatchResult.NoMatch(StringTable.GetCachedString686() + criterion + StringTable.GetCachedString520());
			}

			// Each score is computed once and sorted ascending; OrderBy is stable, so equal scores
			// keep the midpoint order from the constructor.
			List<(EdgeSample Candidate, double Score)> ordered = _candidates.Select(c => (Candidate: c, Score: score(c)))
				.OrderBy(t => t.Score)
				.ToList();

			(EdgeSample best, double bestScore) = ordered[0];
			// Counts every candidate within 1e-06 of the best score, the best included, so tied is
			// at least 1.
			int tied = ordered.Count(t => System.Math.Abs(t.Score - bestScore) <= 1e-06);

			// With ties and no permission for multiple matches, the error lists the tied
			// midpoints; when _allowMultiple is set, the first in sorted order is returned.
			if (tied > 1 && !_allowMultiple)
			{
				List<EdgeSample> tiedCandidates = ordered.Take(tied).Select(t => t.Candidate).ToList();
				string formatted = string.Join(StringTable.CandidateSeparator(), tiedCandidates.Select(c => FormatPoint(c.Midpoint)));
				return EdgeMatchResult.Error(string.Format(StringTable.GetCachedString687(), criterion, tied, formatted) + StringTable.GetCachedString688());
			}

			return EdgeMatchResult.FromMatch(best.ToSegment());
		}

		private static IReadOnlyList<EdgeSample> CollectLinearEdges(Brep body)
		{
			List<EdgeSample> candidates = new List<EdgeSample>();

			foreach (BrepEdge edge in body.Edges)
			{
				// Only naked edges with exactly one trim that are linear within the angle
				// tolerance qualify.
				if (edge.Valence == EdgeAdjacency.Naked && edge.TrimCount == 1 && edge.IsLinear(UnitSettings.AngleTolerance()))
				{
					candidates.Add(EdgeSample.FromEdge(edge));
				}
			}

			return candidates;
		}

		private static string FormatVector(Vector3d v)
		{
			return string.Format(StringTable.GetCachedString689(), v.X, v.Y, v.Z);
		}

		private static string FormatPoint(Point3d p)
		{
			return string.Format(StringTable.GetCachedString689(), p.X, p.Y, p.Z);
		}

		private sealed class EdgeSample
		{
			private EdgeSample(Point3d midpoint, Vector3d direction, double length, Vector3d normal)
			{
				Midpoint = midpoint;
				Direction = direction;
				Length = length;
				Normal = normal;
			}

			internal Point3d Midpoint { get; }

			internal Vector3d Direction { get; }

			internal double Length { get; }

			internal Vector3d Normal { get; }

			internal static EdgeSample FromEdge(BrepEdge edge)
			{
				Point3d midpoint = edge.PointAtNormalizedLength(0.5);
				// The direction is the chord from start to end and is not unitized, so for a
				// straight edge its length equals the edge length.
				Vector3d direction = edge.PointAtEnd - edge.PointAtStart;
				double length = edge.GetLength();
				Vector3d outwardNormal = ComputeOutwardNormal(edge, midpoint, direction);

				return new EdgeSample(midpoint, direction, length, outwardNormal);
			}

			internal EdgeSignature ToSegment()
			{
				return new EdgeSignature(this.Midpoint, this.Direction, this.Length, System.Guid.Empty);
			}

			private static Vector3d ComputeOutwardNormal(BrepEdge edge, Point3d midpoint, Vector3d direction)
			{
				int[] trims = edge.TrimIndices();
				if (trims == null || trims.Length == 0)
				{
					return Vector3d.Unset;
				}

				// Only the first trim's face is used.
				BrepFace face = edge.Brep.Trims[trims[0]].Face;

				if (face == null || !face.ClosestPoint(midpoint, out double u, out double v))
				{
					return Vector3d.Unset;
				}

				Vector3d surfaceNormal = face.NormalAt(u, v);
				Vector3d up = direction;
				up.Unitize();

				// Crossing the surface normal with the edge direction gives a tangent vector
				// perpendicular to the edge, pointing either into or out of the face.
				Vector3d outward = Vector3d.CrossProduct(surfaceNormal, up);
				outward.Unitize();

				// A point one linear tolerance along that vector is tested; if it lies in the face
				// interior, the vector pointed inward and is reversed.
				Point3d probe = midpoint + (outward * UnitSettings.LinearTolerance());

				face.ClosestPoint(probe, out double pu, out double pv);
				if (face.IsPointOnFace(pu, pv, UnitSettings.AbsoluteTolerance()) == PointFaceRelation.Interior)
				{
					outward.Reverse();
				}

				return outward;
			}
		}
	}

	public sealed class BuildFault
	{
		private readonly FeatureFaultKind _kind;
		private readonly string _message;
		private readonly Guid _id;
		private readonly string _featureName;

		public BuildFault(FeatureFaultKind kind, string message, Guid id = default, string featureName = null)
		{
			_kind = kind;
			_message = message ?? string.Empty;
			_id = id;
			_featureName = featureName;
		}

		public FeatureFaultKind Kind()
		{
			return _kind;
		}

		public string Message()
		{
			return _message;
		}

		public Guid Id()
		{
			return _id;
		}

		public string FeatureName
		{
			get
			{
				return _featureName;
			}
		}

		public override string ToString()
		{
			// Faults without a name are labelled by their id.
			string label = string.IsNullOrEmpty(this.FeatureName) ? this.Id().ToString() : this.FeatureName;
			return string.Format(StringTable.GetCachedString690(), this.Kind(), label, this.Message());
		}
	}

	internal class BuildFaultException : SheetMetalException
	{
		private readonly IReadOnlyList<BuildFault> _faults;

		public BuildFaultException(string title, string message, IReadOnlyList<BuildFault> faults)
			: base(title, message, StringTable.GetCachedString691())
		{
			// A null list becomes empty, so Faults() never returns null.
			_faults = faults ?? new List<BuildFault>();
		}

		public IReadOnlyList<BuildFault> Faults()
		{
			return _faults;
		}

		public static BuildFaultException FromResult(BuildResult result)
		{
			// With no faults a fixed text is used instead of an empty join.
			string details = result.Faults.Count == 0
				? StringTable.GetCachedString692()
				: string.Join(StringTable.GetCachedString483(), result.Faults.Select(f => f.ToString()));
			return new BuildFaultException(StringTable.GetCachedString693(), StringTable.GetCachedString694() + details, result.Faults);
		}
	}

	internal static class EdgeFaults
	{
		public static BuildFault CreateFault(EdgeResolution resolution, Guid featureId, string featureName)
		{
			// Ambiguous resolutions list their matching indices; any other status becomes
			// TargetNotFound.
			if (resolution.Status() == EdgeResolutionStatus.Ambiguous)
			{
				string indices = string.Join(StringTable.CandidateSeparator(), resolution.MatchingIndices());
				return new BuildFault(FeatureFaultKind.AmbiguousTarget, string.Format(StringTable.GetCachedString695(), resolution.MatchingIndices().Count) + StringTable.GetCachedString696() + indices + StringTable.GetCachedString697(), featureId, featureName);
			}

			return new BuildFault(FeatureFaultKind.TargetNotFound, StringTable.GetCachedString698(), featureId, featureName);
		}
	}
}
