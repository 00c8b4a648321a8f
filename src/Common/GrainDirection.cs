/*
 * Picks a planar grain direction for an unrolled part and measures it after placement.
 * FromResultWithDirection tries three sources in order. First, a declared direction is projected
 * through the best-fitting planar face of the flat map. Next comes a direction across the dominant
 * bend lines, then the principal axis of the flat outline's naked edges, with the X axis as the
 * last resort. When a declared direction exists but cannot be projected, a warning string is kept
 * and travels with whichever fallback wins. Every stored direction is flattened to the XY plane
 * and unitized, and instances are immutable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Rhino;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Unroller.Grain;

namespace Common
{
	internal sealed class GrainDirection
	{
		private GrainDirection(Vector3d direction, GrainSource source, string warning)
		{
			// Dropping Z before unitizing keeps the grain in the sheet's XY plane, so
			// Perpendicular and any texture axes built from Direction are planar too.
			direction.Z = 0.0;
			direction.Unitize();
			this.direction = direction;
			this.source = source;
			this.warning = warning;
		}

		public Vector3d Direction
		{
			get
			{
				return this.direction;
			}
		}

		/// <summary>
		/// Z cross the direction rotates it 90 degrees counterclockwise in XY; a direction of
		/// (1,0,0) gives (0,1,0).
		/// </summary>
		public Vector3d Perpendicular
		{
			get
			{
				return Vector3d.CrossProduct(Vector3d.ZAxis, this.Direction);
			}
		}

		public GrainSource Source
		{
			get
			{
				return this.source;
			}
		}

		public string Warning
		{
			get
			{
				return this.warning;
			}
		}

		public static GrainDirection FromResult(GalneVio.Core.Unroller.UnrollerResult result)
		{
			return GrainDirection.FromResultWithDirection(result, result?.Spec?.Metadata?.GrainDirection);
		}

		public static GrainDirection FromResultWithDirection(GalneVio.Core.Unroller.UnrollerResult result, Vector3d? declaredDirection)
		{
			if (result == null)
			{
				throw new ArgumentNullException(StringTable.ae());
			}
			string warning = null;
			if (declaredDirection != null)
			{
				Vector3d projected;
				bool projectedOk = GrainDirection.TryProjectDeclaredDirection(result, declaredDirection.Value, out projected);
				if (projectedOk)
				{
					return new GrainDirection(projected, GrainSource.Declared, null);
				}
				// The warning choice depends only on whether the flat map is missing; either way
				// the code goes on to the across-bends and long-side fallbacks instead of failing.
				warning = ((result.Source == null) ? StringTable.bK() : StringTable.bj());
			}
			Vector3d acrossBends;
			bool acrossBendsOk = GrainDirection.TryGetAcrossBendsDirection(result, out acrossBends);
			GrainDirection grain;
			if (acrossBendsOk)
			{
				grain = new GrainDirection(acrossBends, GrainSource.AcrossBends, warning);
			}
			else
			{
				grain = new GrainDirection(GrainDirection.GetLongSideDirection(result), GrainSource.LongSide, warning);
			}
			return grain;
		}

		/// <summary>
		/// Returns the acute angle in degrees, 0 to 90, between the transformed grain and the
		/// reference in XY. The absolute dot product makes opposite senses count as aligned, and
		/// Math.Min keeps Acos from seeing a dot just above 1 after rounding. NaN marks a vector
		/// that collapses to zero once Z is dropped.
		/// </summary>
		public double AngleAfterTransform(Transform transform, Vector3d reference)
		{
			Vector3d transformed = this.Direction;
			transformed.Transform(transform);
			transformed.Z = 0.0;
			reference.Z = 0.0;
			bool degenerate = !transformed.Unitize() || !reference.Unitize();
			double angle;
			if (degenerate)
			{
				angle = double.NaN;
			}
			else
			{
				angle = RhinoMath.ToDegrees(Math.Acos(Math.Min(1.0, Math.Abs(transformed * reference))));
			}
			return angle;
		}

		/// <summary>
		/// Chooses the planar face the declared vector tilts least out of, projects the vector into
		/// that face's plane, and carries it into flat space with that face's transform. Faces are
		/// visited in index order, so ties resolve the same way each run.
		/// </summary>
		private static bool TryProjectDeclaredDirection(GalneVio.Core.Unroller.UnrollerResult result, Vector3d declared, out Vector3d projected)
		{
			projected = Vector3d.Unset;
			FlatMap flatMap = result.Source;
			bool unusable = flatMap == null || !declared.Unitize();
			bool found;
			if (unusable)
			{
				found = false;
			}
			else
			{
				Vector3d best = Vector3d.Unset;
				Transform bestTransform = Transform.Identity;
				double bestWeight = double.MinValue;
				double bestLength = 0.0;
				double bestAngle = double.MaxValue;
				IOrderedEnumerable<KeyValuePair<FaceNode, Transform>> faces = from f in flatMap.FaceTransforms
				orderby f.Key.GetIndex()
				select f;
				using (IEnumerator<KeyValuePair<FaceNode, Transform>> enumerator = faces.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						KeyValuePair<FaceNode, Transform> pair = enumerator.Current;
						Plane plane;
						bool isPlanar = pair.Key.GetBrepFace().TryGetPlane(out plane, UnitSettings.AbsoluteTolerance());
						if (isPlanar)
						{
							// Subtracting the normal component leaves the in-plane part. Since
							// declared is unit, its length is the cosine of the tilt, so
							// Acos(length) is the out-of-plane angle: 0 for a vector lying in the
							// plane.
							Vector3d inPlane = declared - declared * plane.Normal * plane.Normal;
							double length = inPlane.Length;
							double angle = Math.Acos(Math.Min(1.0, length));
							double weight = GrainDirection.GetFaceWeight(pair.Key);
							// Angles within the angle tolerance of the current best count as
							// equal, and then the larger face area wins; otherwise only a strictly
							// smaller angle replaces the best. The first planar face always wins
							// because bestAngle starts at MaxValue.
							bool similarAngle = Math.Abs(angle - bestAngle) <= UnitSettings.AngleTolerance();
							if (similarAngle)
							{
								bool heavier = weight > bestWeight;
								if (heavier)
								{
									best = inPlane;
									bestTransform = pair.Value;
									bestWeight = weight;
									bestLength = length;
									bestAngle = angle;
								}
							}
							else
							{
								bool smallerAngle = angle < bestAngle;
								if (smallerAngle)
								{
									best = inPlane;
									bestTransform = pair.Value;
									bestWeight = weight;
									bestLength = length;
									bestAngle = angle;
								}
							}
						}
					}
				}
				// An in-plane part shorter than 0.001 means the declared vector is almost normal
				// to the chosen face, or no face was planar, so there is no usable projection.
				bool tooShort = bestLength < 0.001;
				if (tooShort)
				{
					found = false;
				}
				else
				{
					best.Transform(bestTransform);
					best.Z = 0.0;
					found = best.Unitize();
					if (found)
					{
						projected = best;
					}
				}
			}
			return found;
		}

		/// <summary>
		/// Uses face area. When the area computation returns null, half the squared bounding-box
		/// diagonal stands in, which for a flat square of side s equals s squared.
		/// </summary>
		private static double GetFaceWeight(FaceNode face)
		{
			AreaMassProperties areaMassProperties = AreaMassProperties.Compute(face.GetBrepFace(), true, false, false, false);
			double weight;
			if (areaMassProperties != null)
			{
				weight = areaMassProperties.Area;
			}
			else
			{
				double length = face.GetBrepFace().GetBoundingBox(false).Diagonal.Length;
				weight = length * length / 2.0;
			}
			return weight;
		}

		/// <summary>
		/// Collects each bend face's edge line, flattened to XY, with its length as weight. The
		/// reference is the bend whose parallel group has the greatest total length; a later bend
		/// must beat it by more than the absolute tolerance, so earlier indices win ties.
		/// </summary>
		private static bool TryGetAcrossBendsDirection(GalneVio.Core.Unroller.UnrollerResult result, out Vector3d direction)
		{
			direction = Vector3d.Unset;
			List<ValueTuple<Vector3d, double>> bendVectors = new List<ValueTuple<Vector3d, double>>();
			IOrderedEnumerable<KeyValuePair<FaceNode, UnrolledFace>> faces = from f in result.Faces
			orderby f.Key.GetIndex()
			select f;
			foreach (KeyValuePair<FaceNode, UnrolledFace> pair in faces)
			{
				bool isBend = pair.Key is BendableFace && pair.Value != null;
				if (isBend)
				{
					bool isValid = pair.Value.EdgeLine.IsValid;
					if (isValid)
					{
						Vector3d bendDirection = pair.Value.EdgeLine.Direction;
						bendDirection.Z = 0.0;
						double length = bendDirection.Length;
						bool tooShort = length < UnitSettings.AbsoluteTolerance();
						if (!tooShort)
						{
							bendDirection.Unitize();
							bendVectors.Add(new ValueTuple<Vector3d, double>(bendDirection, length));
						}
					}
				}
			}
			bool noBends = bendVectors.Count == 0;
			bool found;
			if (noBends)
			{
				found = false;
			}
			else
			{
				int bestIndex = 0;
				double bestWeight = double.MinValue;
				for (int i = 0; i < bendVectors.Count; i++)
				{
					Vector3d current = bendVectors[i].Item1;
					double weight = bendVectors.Where((ValueTuple<Vector3d, double> q) => Math.Abs(q.Item1 * current) >= GrainDirection.ParallelCosine).Sum((ValueTuple<Vector3d, double> q) => q.Item2);
					bool heavier = weight > bestWeight + UnitSettings.AbsoluteTolerance();
					if (heavier)
					{
						bestWeight = weight;
						bestIndex = i;
					}
				}
				// The reference group's vectors are summed with their senses aligned, and the
				// grain is that sum rotated 90 degrees, across the bends. For example, X-bends of
				// length 3 and 2 and a Y-bend of length 4 give weights 5, 5 and 4, a sum of
				// (5,0,0) and a grain of (0,1,0).
				Vector3d reference = bendVectors[bestIndex].Item1;
				Vector3d sum = Vector3d.Zero;
				foreach (ValueTuple<Vector3d, double> bendVector in bendVectors)
				{
					Vector3d vector = bendVector.Item1;
					double length = bendVector.Item2;
					double dot = vector * reference;
					bool notParallel = Math.Abs(dot) < GrainDirection.ParallelCosine;
					if (!notParallel)
					{
						sum += ((dot < 0.0) ? (-vector) : vector) * length;
					}
				}
				sum.Unitize();
				direction = Vector3d.CrossProduct(Vector3d.ZAxis, sum);
				found = true;
			}
			return found;
		}

		/// <summary>
		/// Samples the flat brep's naked edges at one four-hundredth of their total length, roughly
		/// 400 points, and returns the major axis of their XY scatter. Missing edges or a zero
		/// total length give the X axis.
		/// </summary>
		private static Vector3d GetLongSideDirection(GalneVio.Core.Unroller.UnrollerResult result)
		{
			Brep brep = result.FlatResult?.Brep;
			Curve[] nakedEdges = (brep != null) ? brep.DuplicateNakedEdgeCurves(true, false) : null;
			Curve[] curves = nakedEdges;
			bool noCurves = curves == null || curves.Length == 0;
			Vector3d direction;
			if (noCurves)
			{
				direction = Vector3d.XAxis;
			}
			else
			{
				List<Point3d> points = new List<Point3d>();
				double step = curves.Sum((Curve q) => q.GetLength()) / 400.0;
				bool noLength = step <= 0.0;
				if (noLength)
				{
					direction = Vector3d.XAxis;
				}
				else
				{
					foreach (Curve curve in curves)
					{
						double[] parameters = curve.DivideByLength(step, true);
						bool notDivided = parameters == null;
						if (notDivided)
						{
							// A curve too short to divide at this step still contributes its start
							// point.
							points.Add(curve.PointAtStart);
						}
						else
						{
							points.AddRange(parameters.Select(new Func<double, Point3d>(curve.PointAt)));
						}
					}
					double meanX = points.Average((Point3d p) => p.X);
					double meanY = points.Average((Point3d p) => p.Y);
					double varianceX = 0.0;
					double varianceY = 0.0;
					double covariance = 0.0;
					foreach (Point3d point in points)
					{
						varianceX += (point.X - meanX) * (point.X - meanX);
						varianceY += (point.Y - meanY) * (point.Y - meanY);
						covariance += (point.X - meanX) * (point.Y - meanY);
					}
					// Half of atan2(2·cov, varX − varY) is the angle of the covariance matrix's
					// major axis. Points along y = x give equal variances and positive covariance,
					// so atan2 returns π/2 and the angle is π/4, giving a direction of (0.707,
					// 0.707). Only the axis is determined, not its sense.
					double angle = 0.5 * Math.Atan2(2.0 * covariance, varianceX - varianceY);
					direction = new Vector3d(Math.Cos(angle), Math.Sin(angle), 0.0);
				}
			}
			return direction;
		}

		private readonly Vector3d direction;

		private readonly GrainSource source;

		private readonly string warning;

		/// <summary>
		/// Cosine of 10 degrees, about 0.985: two unit bend vectors whose absolute dot reaches it
		/// count as parallel, whatever their sense.
		/// </summary>
		private static readonly double ParallelCosine = Math.Cos(RhinoMath.ToRadians(10.0));
	}
}
