/*
 * Meshes each face of an unrolled part and gives each mesh texture coordinates measured in the
 * flat layout, along and across the grain. Faces held by the flat map are mapped directly. Any
 * other face is paired by FaceMatcher with a nearby flat-map face by probing points offset one
 * thickness along the mesh normals; faces with no pair keep an untextured mesh. CombineMeshes then
 * joins parts per group, and CombineMeshesWithTexture joins the untextured parts and borrows
 * coordinates from another textured mesh by closest-point interpolation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Model;
using Nesting;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Unroller;

namespace Common
{
	internal static class PartMeshBuilder
	{
		public static IReadOnlyList<MeshPart> BuildPartMeshes(GalneVio.Core.Unroller.UnrollerResult result, Transform transform, Vector3d grainDirection, MeshingParameters meshingParameters = null)
		{
			if (result == null)
			{
				throw new ArgumentNullException(StringTable.ae());
			}
			FlatMap flatMap = result.Source ?? throw new InvalidOperationException(StringTable.bk());
			// A grain with no XY component is rejected here, before any meshing.
			grainDirection.Z = 0.0;
			bool invalidDirection = !grainDirection.Unitize();
			if (invalidDirection)
			{
				throw new ArgumentException(StringTable.bL(), StringTable.bl());
			}
			Vector3d perpendicular = Vector3d.CrossProduct(Vector3d.ZAxis, grainDirection);
			if (meshingParameters == null)
			{
				meshingParameters = MeshingParameters.QualityRenderMesh;
			}
			FaceTopology unfoldMapping = result.Spec.FaceGraph;
			HashSet<FaceNode> flatFaces = new HashSet<FaceNode>(flatMap.Faces);
			PartMeshBuilder.FaceMatcher matcher = new PartMeshBuilder.FaceMatcher(flatFaces, result.Spec.Thickness);
			List<MeshPart> parts = new List<MeshPart>();
			IOrderedEnumerable<FaceNode> faces = from f in unfoldMapping.GetFaceNodes().Values
			orderby f.GetIndex()
			select f;
			using (IEnumerator<FaceNode> enumerator = faces.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					FaceNode faceNode = enumerator.Current;
					Mesh mesh = PartMeshBuilder.CreateFaceMesh(faceNode, meshingParameters);
					bool hasMesh = mesh != null;
					if (hasMesh)
					{
						bool isFlipped = false;
						// Faces present in the flat map map to themselves unflipped. For the rest,
						// isFlipped reports that the strict same-kind pass found nothing and the
						// relaxed pass was used.
						FaceNode matched = flatFaces.Contains(faceNode) ? faceNode : matcher.FindMatch(faceNode, mesh, out isFlipped);
						bool noMatch = matched == null;
						if (noMatch)
						{
							// Clearing leftover coordinates marks the mesh as untextured, so it
							// lands in the group-less bucket of CombineMeshes.
							mesh.TextureCoordinates.Clear();
							parts.Add(new MeshPart(faceNode, mesh, false, false));
						}
						else
						{
							Point2f[] textureCoordinates = new Point2f[mesh.Vertices.Count];
							for (int i = 0; i < textureCoordinates.Length; i++)
							{
								// Each vertex goes through the matched face's flat mapping, then
								// the placement transform. u is the distance along the grain and v
								// along its perpendicular, both in model units; a placed point at
								// (10, 5) with the grain along X gets (10, 5).
								Point3d flatPoint = flatMap.MapPoint(matched, (Point3d)mesh.Vertices[i]);
								flatPoint.Transform(transform);
								Vector3d position = (Vector3d)flatPoint;
								textureCoordinates[i] = new Point2f((float)(position * grainDirection), (float)(position * perpendicular));
							}
							mesh.TextureCoordinates.Clear();
							mesh.TextureCoordinates.SetTextureCoordinates(textureCoordinates);
							parts.Add(new MeshPart(faceNode, mesh, true, isFlipped));
						}
					}
				}
			}
			return parts;
		}

		public static Mesh CombineMeshes(IEnumerable<MeshPart> parts, int group)
		{
			Mesh mesh = new Mesh();
			foreach (MeshPart part in parts)
			{
				bool untextured = !part.IsTextured;
				// A negative group selects only untextured parts; zero or above selects textured
				// parts with that Index.
				bool include = (group < 0) ? untextured : (!untextured && part.Index == group);
				if (include)
				{
					mesh.Append(part.Mesh);
				}
			}
			return mesh;
		}

		public static Mesh CombineMeshesWithTexture(IEnumerable<MeshPart> parts, Mesh textureSource)
		{
			Mesh mesh = PartMeshBuilder.CombineMeshes(parts, -1);
			// Texturing needs a non-empty result, a source with faces, and one source coordinate
			// per source vertex, because InterpolateTextureCoordinate reads coordinates by vertex
			// index; otherwise the plain combined mesh is returned.
			bool cannotTexture = mesh.Vertices.Count == 0 || textureSource.Faces.Count == 0 || textureSource.TextureCoordinates.Count != textureSource.Vertices.Count;
			Mesh combined;
			if (cannotTexture)
			{
				combined = mesh;
			}
			else
			{
				Point2f[] textureCoordinates = new Point2f[mesh.Vertices.Count];
				for (int i = 0; i < textureCoordinates.Length; i++)
				{
					textureCoordinates[i] = PartMeshBuilder.InterpolateTextureCoordinate(textureSource, (Point3d)mesh.Vertices[i]);
				}
				mesh.TextureCoordinates.Clear();
				mesh.TextureCoordinates.SetTextureCoordinates(textureCoordinates);
				combined = mesh;
			}
			return combined;
		}

		/// <summary>
		/// Blends the closest source face's corner coordinates using the mesh point's barycentric
		/// weights T, reading all four corner indices. A missing closest point yields (0, 0).
		/// </summary>
		private static Point2f InterpolateTextureCoordinate(Mesh source, Point3d point)
		{
			MeshPoint meshPoint = source.ClosestMeshPoint(point, 0.0);
			bool notFound = meshPoint == null;
			Point2f coordinate;
			if (notFound)
			{
				coordinate = new Point2f(0f, 0f);
			}
			else
			{
				MeshFace meshFace = source.Faces[meshPoint.FaceIndex];
				int[] vertexIndices = new int[]
				{
					meshFace.A,
					meshFace.B,
					meshFace.C,
					meshFace.D
				};
				double u = 0.0;
				double v = 0.0;
				for (int i = 0; i < 4; i++)
				{
					Point2f vertexCoordinate = source.TextureCoordinates[vertexIndices[i]];
					u += meshPoint.T[i] * (double)vertexCoordinate.X;
					v += meshPoint.T[i] * (double)vertexCoordinate.Y;
				}
				coordinate = new Point2f((float)u, (float)v);
			}
			return coordinate;
		}

		/// <summary>
		/// Meshes a detached single-face copy and computes vertex normals, because FaceMatcher
		/// rejects meshes whose normal count differs from the vertex count.
		/// </summary>
		private static Mesh CreateFaceMesh(FaceNode face, MeshingParameters meshingParameters)
		{
			Brep brep = face.GetBrepFace()?.DuplicateFace(false);
			bool noBrep = brep == null;
			Mesh result;
			if (noBrep)
			{
				result = null;
			}
			else
			{
				Mesh[] meshes = Mesh.CreateFromBrep(brep, meshingParameters);
				bool noMeshes = meshes == null || meshes.Length == 0;
				if (noMeshes)
				{
					result = null;
				}
				else
				{
					Mesh mesh = new Mesh();
					mesh.Append(meshes);
					mesh.Normals.ComputeNormals();
					mesh.Compact();
					result = mesh;
				}
			}
			return result;
		}

		/// <summary>
		/// Pairs a face with a flat-map face by geometry. Candidates are duplicated once, in index
		/// order, with inflated bounding boxes so distance queries can be skipped for distant
		/// points.
		/// </summary>
		private sealed class FaceMatcher
		{
			private const int SampleCount = 7;

			public FaceMatcher(IEnumerable<FaceNode> faces, double thickness)
			{
				this.thickness = thickness;
				// With a thickness of 2 and an absolute tolerance of 0.01 this is max(1.0, 0.04) =
				// 1.0, and candidate boxes are inflated by max(1.0, 2) = 2.
				this.strictTolerance = Math.Max(0.5 * thickness, 4.0 * UnitSettings.AbsoluteTolerance());
				this.candidates = (from f in faces
				orderby f.GetIndex()
				select new ValueTuple<FaceNode, Brep>(f, f.GetBrepFace().DuplicateFace(false)) into c
				where c.Item2 != null
				select c).Select(delegate(ValueTuple<FaceNode, Brep> c)
				{
					BoundingBox boundingBox = c.Item2.GetBoundingBox(false);
					boundingBox.Inflate(Math.Max(this.strictTolerance, thickness));
					return new ValueTuple<FaceNode, Brep, BoundingBox>(c.Item1, c.Item2, boundingBox);
				}).ToList();
			}

			public FaceNode FindMatch(FaceNode face, Mesh mesh, out bool usedFallback)
			{
				// The first pass demands the same flange kind and the strict tolerance; only when
				// it finds nothing does a second pass accept any kind within a full thickness.
				FaceNode match = this.FindBestMatch(face, mesh, true, this.strictTolerance);
				usedFallback = (match == null);
				return match ?? this.FindBestMatch(face, mesh, false, this.thickness);
			}

			private FaceNode FindBestMatch(FaceNode face, Mesh mesh, bool sameKindOnly, double tolerance)
			{
				// Only unrollable faces are matched; a zero or negative thickness, or missing
				// per-vertex normals, also give no match.
				bool notUnrollable = !(face is UnrollableFace);
				FaceNode result;
				if (notUnrollable)
				{
					result = null;
				}
				else
				{
					bool cannotSample = this.thickness <= 0.0 || mesh.Normals.Count != mesh.Vertices.Count;
					if (cannotSample)
					{
						result = null;
					}
					else
					{
						List<ValueTuple<Point3d, Point3d>> samples = new List<ValueTuple<Point3d, Point3d>>();
						// Samples about seven evenly spaced vertices: 100 vertices give a step of
						// 14 and samples at 0, 14, …, 98, eight in all. Each sample is a pair of
						// points one thickness below and above the surface, so one of them can
						// reach the opposite side of the sheet.
						int step = Math.Max(1, mesh.Vertices.Count / SampleCount);
						for (int i = 0; i < mesh.Vertices.Count; i += step)
						{
							Point3d point = (Point3d)mesh.Vertices[i];
							Vector3d offset = (Vector3d)mesh.Normals[i] * this.thickness;
							samples.Add(new ValueTuple<Point3d, Point3d>(point - offset, point + offset));
						}
						FaceNode bestFace = null;
						int bestHits = 0;
						double bestDistance = double.MaxValue;
						foreach (ValueTuple<FaceNode, Brep, BoundingBox> candidate in this.candidates)
						{
							FaceNode candidateFace = candidate.Item1;
							Brep brep = candidate.Item2;
							BoundingBox bounds = candidate.Item3;
							bool kindMismatch = sameKindOnly && (candidateFace is FlangeFace) != (face is FlangeFace);
							if (!kindMismatch)
							{
								int hits = 0;
								double totalDistance = 0.0;
								foreach (ValueTuple<Point3d, Point3d> sample in samples)
								{
									Point3d below = sample.Item1;
									Point3d above = sample.Item2;
									double distance = Math.Min(PartMeshBuilder.FaceMatcher.DistanceWithinBounds(brep, bounds, below), PartMeshBuilder.FaceMatcher.DistanceWithinBounds(brep, bounds, above));
									bool withinTolerance = distance <= tolerance;
									if (withinTolerance)
									{
										hits++;
										totalDistance += distance;
									}
								}
								// More samples within tolerance wins; equal hit counts fall to the
								// smaller summed distance, and a candidate with no hits never
								// replaces an earlier one.
								bool better = hits > bestHits || (hits == bestHits && hits > 0 && totalDistance < bestDistance);
								if (better)
								{
									bestFace = candidateFace;
									bestHits = hits;
									bestDistance = totalDistance;
								}
							}
						}
						result = bestFace;
					}
				}
				return result;
			}

			private static double DistanceWithinBounds(Brep brep, BoundingBox bounds, Point3d point)
			{
				// Points outside the inflated box get MaxValue, which fails any tolerance test
				// without a closest-point query.
				bool outside = !bounds.Contains(point);
				double distance;
				if (outside)
				{
					distance = double.MaxValue;
				}
				else
				{
					distance = brep.ClosestPoint(point).DistanceTo(point);
				}
				return distance;
			}

			private readonly List<ValueTuple<FaceNode, Brep, BoundingBox>> candidates;

			private readonly double strictTolerance;

			private readonly double thickness;
		}
	}
}
