/*
 * Applies one fixed Transform to points and curves, and maps points back through its inverse,
 * which is computed on first use and cached in a nullable field.
 */
using System;
using Rhino.Geometry;
using Common;
using App.Resources;

namespace FaceTraversal
{
	internal sealed class TransformOperator : TransformFaceMap
	{
		public TransformOperator(Transform transform)
		{
			this.transform = transform;
		}

		public override Point3d TransformPoint(Point3d point)
		{
			return this.transform * point;
		}

		public override Curve TransformCurve(Curve curve)
		{
			// Transforming a duplicate leaves the caller's curve unchanged.
			Curve duplicate = curve.DuplicateCurve();
			duplicate.Transform(this.transform);
			return duplicate;
		}

		public override bool TryGetTransform(out Transform transform)
		{
			transform = this.transform;
			return true;
		}

		public override Point3d UntransformPoint(Point3d point)
		{
			// The inverse is cached only once found, so a non-invertible transform throws on every
			// call.
			bool noInverse = this.inverse == null;
			if (noInverse)
			{
				Transform inverseTransform;
				bool notInvertible = !this.transform.TryGetInverse(out inverseTransform);
				if (notInvertible)
				{
					throw new InvalidOperationException(StringTable.GetString735());
				}
				this.inverse = new Transform?(inverseTransform);
			}
			return this.inverse.Value * point;
		}

		private readonly Transform transform;

		private Transform? inverse;
	}
}
