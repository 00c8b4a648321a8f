using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Relief;
using GalneVio.Core.Exceptions;
using Common;
using App.Resources;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;

namespace Flattening
{
	/// <summary>
	/// Validates corner reliefs and cuts their outlines into the flat faces
	/// of a B-rep.
	/// </summary>
	internal static class BrepConverter
	{
		// Throws at the first relief that carries an unresolved summary.
		public static void ValidateVertices(IReadOnlyList<CornerRelief> reliefs)
		{
			// Every unresolved relief is listed, and the first one's summary becomes the headline.
			List<CornerRelief> unresolved = reliefs.Where(relief => relief.Summary != null).ToList();
			if(unresolved.Count == 0) return;
			throw new ConversionException(
				unresolved[0].Summary,
				string.Format(StringTable.GetCachedString525(), unresolved.Count) +
					string.Join(StringTable.DN(), unresolved.Select(relief => StringTable.GetString870() + relief.Summary + StringTable.aQ() + relief.Details)));
		}

		// Cuts the relief outlines out of every face that holds corners and
		// joins all faces back into one B-rep. A model without corners
		// yields a copy of the input.
		public static Brep ReliefConvert(Brep brep, IReadOnlyList<CornerRelief> reliefs, double offset)
		{
			double tolerance = UnitSettings.AbsoluteTolerance();
			// This gap is passed as the profile depth. For example, a tolerance of 0.01 gives 0.1.
			double clearance = 10 * tolerance;
			Dictionary<int, List<CornerGeometry>> cornersByFace = reliefs.SelectMany(relief => relief.Geometries())
				.GroupBy(corner => corner.Ordinal())
				.ToDictionary(group => group.Key, group => group.ToList());
			if(cornersByFace.Count == 0) return brep.DuplicateBrep();

			List<Brep> faces = new List<Brep>(), extraPieces = new List<Brep>();
			foreach(BrepFace face in brep.Faces)
			{
				// Corners are keyed by Ordinal, which is matched against the face index.
				if(!cornersByFace.TryGetValue(face.FaceIndex, out List<CornerGeometry> corners))
				{
					// A face without corners joins unchanged.
					faces.Add(face.DuplicateFace(false));
					continue;
				}

				List<Curve> cutters = corners.Select(corner => BuildEdgeProfile(corner, offset, clearance)).ToList();
				// Only faces that touch a seam may split into several regions.
				bool touchesSeam = corners.Any(corner =>
					corner.StartVertex().Kind() == CornerEdgeKind.Seam ||
					corner.EndVertex().Kind() == CornerEdgeKind.Seam);
				// Only seam vertices set back by more than the tolerance splice the boundary, and
				// only the first one per edge counts, so BuildOuterBoundary sees at most one
				// splice per edge.
				List<CornerVertex> splices = corners.SelectMany(corner => new [] { corner.StartVertex(), corner.EndVertex() })
					.Where(vertex => vertex.Kind() == CornerEdgeKind.Seam && vertex.EdgeIndex() >= 0 && vertex.Offset() < -tolerance)
					.GroupBy(vertex => vertex.EdgeIndex())
					.Select(group => group.First())
					.ToList();
				Brep[] pieces = TrimFace(
					face,
					splices.Count > 0 ? BuildOuterBoundary(face, splices, tolerance) : face.OuterLoop.To3dCurve(),
					cutters,
					touchesSeam,
					splices.Count > 0,
					tolerance);
				faces.Add(pieces[0]);
				extraPieces.AddRange(pieces.Skip(1));
			}

			// Every face's first piece is added in face order, and the extra regions from seam
			// faces come after all of them.
			faces.AddRange(extraPieces);
			Brep[] joined = Brep.JoinBreps(faces, tolerance);
			if(joined == null || joined.Length != 1)
			{
				// The message tells apart an input that was already in several pieces from a join
				// that failed.
				int components = brep.GetConnectedComponents()?.Length ?? 0;
				throw new ConversionException(
					StringTable.GetCachedString526(),
					components > 1
						? string.Format(StringTable.GetCachedString528(), components)
						: string.Format(StringTable.GetCachedString527(), joined?.Length ?? 0));
			}

			Brep result = joined[0];
			// JoinBreps may return the shell with any orientation, so it is flipped when its first
			// face points against the input's first face.
			if(FaceNormal(result.Faces[0]) * FaceNormal(brep.Faces[0]) < 0) result.Flip();

			return result;
		}

		// Checks that the two sections through the B-rep halfway between each
		// relief apex and its seam vertex stay at least the given spacing apart.
		public static void ValidateSeamSpacing(Brep brep, IReadOnlyList<CornerRelief> reliefs, double minimumSpacing)
		{
			double tolerance = UnitSettings.AbsoluteTolerance();
			List<string> problems = new List<string>();
			// A seam vertex that several corners share at the same apex is checked only once.
			foreach(var pair in reliefs.SelectMany(relief => relief.Geometries()
					.SelectMany(corner => new [] { corner.StartVertex(), corner.EndVertex() })
					.Where(vertex => vertex.Kind() == CornerEdgeKind.Seam)
					.Select(vertex => (relief.Apex(), vertex)))
				.GroupBy(x => (x.Item1, x.Item2.Position()))
				.Select(g => g.First()))
			{
				Point3d apex = pair.Item1;
				CornerVertex vertex = pair.Item2;

				// The section plane sits halfway along the vertex and is normal to its direction.
				Point3d midpoint = apex + ((vertex.Position() - apex) / 2);
				Intersection.BrepPlane(brep, new Plane(midpoint, vertex.Direction()),
					tolerance, out Curve[] sections, out Point3d[] sectionPoints);
				// Keep the two joined sections nearest the midpoint.
				List<Curve> nearest = Curve.JoinCurves(sections ?? Array.Empty<Curve>(), tolerance)
					.Where(curve => curve.ClosestPoint(midpoint, out double _))
					.OrderBy(curve => curve.PointAt(curve.ClosestPoint(midpoint, out double t) ? t : 0).DistanceTo(midpoint))
					.Take(2)
					.ToList();
				double spacing = nearest.Count == 2 && nearest[0].ClosestPoints(nearest[1],
					out Point3d first, out Point3d second)
						? first.DistanceTo(second) : 0d;
				// A shortfall of up to ten tolerances is accepted. With fewer than two sections
				// the spacing counts as 0 and is reported whenever the minimum exceeds that slack.
				if(spacing < minimumSpacing - (10 * tolerance))
					problems.Add(string.Format(StringTable.GetCachedString529(), CornerClassifier.FormatPoint(apex), spacing) + string.Format(StringTable.GetCachedString530(), CornerClassifier.FormatPoint(midpoint), minimumSpacing));
			}

			if(problems.Count > 0) throw new ConversionException(StringTable.GetCachedString531(), string.Format(StringTable.GetCachedString532(), problems.Count, string.Join(StringTable.GetCachedString483(), problems)));
		}

		// Builds the closed relief outline of one corner: the wall points
		// along both flanking vertices, shifted away from the edges they lie
		// on, with the marked points rounded.
		internal static Curve BuildEdgeProfile(CornerGeometry corner, double filletRadius, double depth)
		{
			double tolerance = UnitSettings.AbsoluteTolerance();
			Point3d origin = corner.Origin();
			CornerVertex[] vertices = new CornerVertex[] { corner.StartVertex(), corner.EndVertex() };
			// The loop runs from the origin out along the start vertex, to the marked anchor, then
			// back along the end vertex, so the closing segment returns to the origin.
			List<LoopPoint> points = new List<LoopPoint> { new LoopPoint(origin) };
			AppendEdgePoints(points, corner.StartVertex(), corner.Anchor(), origin, depth, false);
			points.Add(new LoopPoint(corner.Anchor(), true));
			AppendEdgePoints(points, corner.EndVertex(), corner.Anchor(), origin, depth, true);
			points = MergePoints(points, tolerance);
			int count = points.Count;
			Vector3d[] shifts = new Vector3d[count];
			for(int i = 0; i < count; i++)
			{
				Point3d start = points[i].GetPosition(), end = points[(i + 1) % count].GetPosition();
				// A segment is an edge segment only when both of its ends lie on the same vertex
				// line. Such a segment is pushed against the cross direction by the depth plus any
				// seam allowance. All other segments stay in place.
				CornerVertex edgeVertex = vertices.FirstOrDefault(vertex => IsCollinear(start, origin, vertex.Direction(), tolerance) && IsCollinear(end, origin, vertex.Direction(), tolerance));
				shifts[i] = edgeVertex == null
					? Vector3d.Zero
					: -(depth + SeamAllowance(edgeVertex)) * edgeVertex.CrossDirection();
			}

			List<LoopPoint> shifted = new List<LoopPoint>();
			for(int i = 0; i < count; i++)
			{
				int previous = (i + count - 1) % count;
				// A point on a vertex line is kept sharp.
				Point3d position = points[i].GetPosition();
				bool marked = points[i].IsMarked() && !LiesOnVertexLine(position, origin, vertices, tolerance);
				// A point between two unshifted segments stays where it is.
				if(shifts[previous].IsZero && shifts[i].IsZero)
				{
					shifted.Add(new LoopPoint(position, marked));
					continue;
				}

				Line incoming = new Line(
					points[previous].GetPosition() + shifts[previous], position + shifts[previous]);
				Line outgoing = new Line(position + shifts[i],
					points[(i + 1) % count].GetPosition() + shifts[i]);
				// When the shifted lines are parallel or do not meet, the point is moved by the
				// sum of both shifts.
				shifted.Add(new LoopPoint(
					Intersection.LineLine(
						incoming, outgoing, out double incomingParameter, out double outgoingParameter, tolerance, false)
							? incoming.PointAt(incomingParameter) : position + shifts[previous] + shifts[i], marked));
			}

			// This normal decides which turns count as convex in BuildOutline.
			Vector3d normal = Vector3d.CrossProduct(
				corner.StartVertex().Direction(), corner.StartVertex().CrossDirection());
			return BuildOutline(shifted, filletRadius, origin, normal, vertices, tolerance);
		}

		// A seam vertex with a negative weight widens the shift by that amount.
		static double SeamAllowance(CornerVertex vertex)
		{
			return vertex.Kind() == CornerEdgeKind.Seam
				? Math.Max(0, -vertex.Offset()) : 0;
		}

		// Appends the wall points contributed by one flanking vertex, in
		// reverse order for the closing side.
		static void AppendEdgePoints(List<LoopPoint> points, CornerVertex vertex, Point3d anchor, Point3d origin, double depth, bool reversed)
		{
			switch(vertex.Kind())
			{
			case CornerEdgeKind.Bend:
				Point3d bendBase = origin + (vertex.Extent() * vertex.Direction());
				Point3d bendTip = bendBase + (vertex.Offset() * vertex.CrossDirection());
				points.AddRange(reversed
					? new [] { new LoopPoint(bendTip, true), new LoopPoint(bendBase) }
					: new [] { new LoopPoint(bendBase), new LoopPoint(bendTip, true) });
				break;
			case CornerEdgeKind.Seam:
				// A seam that is not offset outward contributes one unmarked point: the anchor's
				// foot on the vertex line, assuming a unit direction.
				if(vertex.Offset() <= 0)
				{
					// Project the anchor onto the vertex line.
					points.Add(new LoopPoint(origin + ((anchor - origin) * vertex.Direction() * vertex.Direction())));
					break;
				}

				Point3d seamBase = vertex.Position() + (depth * vertex.Direction());
				Point3d seamTip = seamBase + (vertex.Offset() * vertex.CrossDirection());
				points.AddRange(reversed
					? new [] { new LoopPoint(seamTip), new LoopPoint(seamBase) }
					: new [] { new LoopPoint(seamBase), new LoopPoint(seamTip) });
				break;
			}
		}

		// Merges points closer than the tolerance to their predecessor,
		// also across the closing end, then removes points lying between
		// two collinear neighbours.
		static List<LoopPoint> MergePoints(List<LoopPoint> points, double tolerance)
		{
			List<LoopPoint> merged = new List<LoopPoint>();
			foreach(LoopPoint point in points)
			{
				if(merged.Count > 0)
				{
					Point3d lastPosition = merged[merged.Count - 1].GetPosition();
					if(lastPosition.DistanceTo(point.GetPosition()) <= tolerance)
					{
						LoopPoint last = merged[merged.Count - 1];
						merged[merged.Count - 1] = new LoopPoint(last.GetPosition(), last.IsMarked() || point.IsMarked());
						continue;
					}
				}

				merged.Add(point);
			}

			// Several trailing points can collapse onto the first one, so this repeats until the
			// ends differ.
			while(merged.Count > 1 && merged[merged.Count - 1].GetPosition().DistanceTo(merged[0].GetPosition()) <= tolerance)
			{
				merged[0] = new LoopPoint(merged[0].GetPosition(), merged[0].IsMarked() || merged[merged.Count - 1].IsMarked());
				merged.RemoveAt(merged.Count - 1);
			}

			bool removed = true;
			// The loop never goes below three points. The scan restarts after each removal.
			while(removed && merged.Count > 3)
			{
				removed = false;
				for(int i = 0; i < merged.Count; i++)
				{
					LoopPoint previous = merged[(i + merged.Count - 1) % merged.Count];
					Vector3d incoming = merged[i].GetPosition() - previous.GetPosition();
					Vector3d outgoing = merged[(i + 1) % merged.Count].GetPosition() - merged[i].GetPosition();
					// This removes only a point where the path continues in the same direction. A
					// point where it doubles back, such as a spike, is kept.
					if(Vector3d.CrossProduct(incoming, outgoing).Length <= tolerance * Math.Max(incoming.Length, outgoing.Length) && incoming * outgoing > 0)
					{
						merged.RemoveAt(i);
						removed = true;
						break;
					}
				}
			}

			return merged;
		}

		// Builds a closed curve through the points, rounding each marked
		// convex point with a fillet. The fillet is limited by half the
		// shorter neighbouring segment and, near each bend vertex line, to
		// 0.8 of the remaining distance from that line.
		static Curve BuildOutline(List<LoopPoint> points, double radius, Point3d origin, Vector3d normal, CornerVertex[] vertices, double tolerance)
		{
			int count = points.Count;
			PolyCurve outline = new PolyCurve();
			Point3d current = points[0].GetPosition();
			for(int step = 1; step <= count; step++)
			{
				int index = step % count;
				Point3d corner = points[index].GetPosition();
				Point3d previous = points[(index + count - 1) % count].GetPosition();
				Point3d next = points[(index + 1) % count].GetPosition();
				Vector3d toPrevious = previous - corner;
				Vector3d toNext = next - corner;
				double angle = Vector3d.VectorAngle(toPrevious, toNext);
				bool convex = Vector3d.CrossProduct(corner - previous, next - corner) * normal > 0;
				// The limit keeps each fillet's reach within half the shorter leg. For example, at
				// 90° with legs 4 and 6 and radius 5, the fillet is min(5, 0.5·4·tan 45°) = 2 and
				// its reach is 2. Points whose angle is within 0.001 of a straight line are never
				// filleted, because tan(angle/2) grows without bound there.
				double fillet = points[index].IsMarked() && convex && radius > tolerance && angle < 3.1405926535897932
					? Math.Min(radius, 0.5 * Math.Min(toPrevious.Length, toNext.Length) * Math.Tan(angle / 2))
					: 0.0;
				// Clamp the fillet near bend vertex lines.
				foreach(CornerVertex vertex in vertices.Where(v => v.Kind() == CornerEdgeKind.Bend))
				{
					// This is the point's distance from the bend line through the origin, less the
					// setback. A point inside the setback gives 0 and therefore no fillet.
					double distance = Vector3d.CrossProduct(corner - origin, vertex.Direction()).Length - vertex.Setback();
					fillet = Math.Min(fillet, 0.8 * Math.Max(0, distance) * Math.Tan(angle / 2));
				}

				if(fillet <= tolerance)
				{
					AppendLine(outline, ref current, corner, tolerance);
					continue;
				}

				double reach = fillet / Math.Tan(angle / 2);
				toPrevious.Unitize();
				toNext.Unitize();
				Point3d arcStart = corner + (reach * toPrevious), arcEnd = corner + (reach * toNext);
				AppendLine(outline, ref current, arcStart, tolerance);
				// The tangent at the arc's start follows the direction of travel into the corner.
				outline.Append(new Arc(arcStart, -toPrevious, arcEnd));
				current = arcEnd;
			}

			outline.MakeClosed(tolerance);
			return outline;
		}

		static void AppendLine(PolyCurve curve, ref Point3d current, Point3d next, double tolerance)
		{
			// Zero-length segments are skipped, but current still advances, so the next segment
			// starts at the right place.
			if(current.DistanceTo(next) > tolerance) curve.Append(new Line(current, next));
			current = next;
		}

		// Trims one flat face by the relief outlines and rebuilds it as
		// planar B-reps, keeping the face's inner loops. The outlines are
		// united first; with spliced seams the trimmed regions are
		// simplified. Several regions are only allowed when the face touches
		// a seam. Every piece is oriented like the original face.
		static Brep[] TrimFace(
			BrepFace face,
			Curve boundary,
			List<Curve> cutters,
			bool allowMultiple,
			bool simplify,
			double tolerance)
		{
			IEnumerable<Curve> holes = face.Loops.Where(loop => loop.LoopType == BrepLoopType.Inner).Select(loop => loop.To3dCurve());
			// If the union fails, the outlines are subtracted one by one instead.
			Curve[] cutterRegions = cutters.Count > 1
				? Curve.CreateBooleanUnion(cutters, tolerance)
				: cutters.ToArray();
			if(cutterRegions == null || cutterRegions.Length <= 0)
			{
				cutterRegions = cutters.ToArray();
			}

			Curve[] regions = Curve.CreateBooleanDifference(boundary, cutterRegions, tolerance);
			if(regions == null || regions.Length <= 0)
			{
				throw new ConversionException(
					StringTable.GetCachedString526(),
					string.Format(StringTable.GetCachedString533(), face.FaceIndex));
			}

			if(simplify)
			{
				// Simplify returns null when it cannot improve the curve; in that case the region
				// is kept as is.
				regions = regions.Select(
					region => region.Simplify(
						CurveSimplifyOptions.RebuildLines | CurveSimplifyOptions.Merge,
						tolerance,
						UnitSettings.AngleTolerance()) ?? region).ToArray();
			}

			if(regions.Length > 1 && !allowMultiple)
			{
				throw new ConversionException(
					StringTable.GetCachedString526(),
					string.Format(
						StringTable.GetCachedString534(),
						face.FaceIndex,
						regions.Length));
			}

			Brep[] pieces = Brep.CreatePlanarBreps(regions.Concat(holes), tolerance);
			// The counts must match so that each inner loop becomes a hole inside a region and not
			// a separate piece.
			if(pieces == null || pieces.Length <= 0 || pieces.Length != regions.Length)
			{
				throw new ConversionException(
					StringTable.GetCachedString526(),
					string.Format(StringTable.GetCachedString535(), face.FaceIndex));
			}

			Vector3d faceNormal = FaceNormal(face);
			foreach(Brep piece in pieces.Where(p => FaceNormal(p.Faces[0]) * faceNormal < 0))
			{
				piece.Flip();
			}

			return pieces;
		}

		// Builds the face's outer boundary, replacing each edge that a seam
		// vertex belongs to by a polyline lifted along that vertex's tangent.
		static Curve BuildOuterBoundary(BrepFace face, List<CornerVertex> splices, double tolerance)
		{
			List<Curve> segments = new List<Curve>();
			foreach(BrepTrim trim in face.OuterLoop.Trims)
			{
				// Trims without an edge add nothing to the 3D boundary.
				if(trim.Edge == null) continue;
				Curve segment = trim.Edge.DuplicateCurve();
				// The edge is reversed to follow the loop direction, so the segments join head to
				// tail.
				if(trim.IsReversed()) segment.Reverse();
				CornerVertex splice = splices.FirstOrDefault(vertex => vertex.EdgeIndex() == trim.Edge.EdgeIndex);
				if(splice == null)
				{
					segments.Add(segment);
					continue;
				}

				// Splices only carry negative offsets, so the lift runs against the cross
				// direction.
				Vector3d lift = splice.Offset() * splice.CrossDirection();
				segments.Add(new PolylineCurve(
					new []
					{
						segment.PointAtStart, segment.PointAtStart + lift,
						segment.PointAtEnd + lift, segment.PointAtEnd
					}));
			}

			Curve[] joined = Curve.JoinCurves(segments, tolerance);
			// Anything other than one closed curve cannot serve as a boundary for the boolean
			// difference.
			if(joined == null || joined.Length != 1 || !joined[0].IsClosed)
			{
				throw new ConversionException(
					StringTable.GetCachedString526(),
					string.Format(StringTable.GetCachedString536(), face.FaceIndex));
			}

			return joined[0];
		}

		static Vector3d FaceNormal(BrepFace face)
		{
			// A planar face has the same normal everywhere, so the domain midpoint is enough.
			return face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid);
		}

		// Whether the point lies on the line through the origin along the
		// given direction, within the tolerance.
		static bool IsCollinear(Point3d point, Point3d origin, Vector3d direction, double tolerance)
		{
			return Vector3d.CrossProduct(point - origin, direction).Length <= tolerance;
		}

		// Whether the point lies on the line of any of the vertices.
		static bool LiesOnVertexLine(
			Point3d point,
			Point3d origin,
			CornerVertex[] vertices,
			double tolerance)
		{
			return vertices.Any(vertex => IsCollinear(point, origin, vertex.Direction(), tolerance));
		}

		private readonly struct LoopPoint
		{
			readonly Point3d position;
			readonly bool marked;

			public LoopPoint(Point3d position, bool marked = false)
			{
				this.position = position;
				this.marked = marked;
			}

			public Point3d GetPosition()
			{
				return position;
			}

			public bool IsMarked()
			{
				return marked;
			}
		}
	}
}
