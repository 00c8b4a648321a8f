/*
 * Describes a flange on one edge of the sheet body, holding its angle, height, radius, gap, side
 * flag, miter and offset as immutable values. ApplyTo validates the angle, resolves the stored
 * edge signature against the current body, builds the flange Brep with FlangeBuilder and merges it
 * into the body. Each failure returns the input body together with a BuildFault. With produces a
 * modified copy that keeps the edge, id and name.
 */
using System;
using App.Resources;
using Flattening;
using Rhino.Geometry;
using GalneVio.Core.Building;
using GalneVio.Core.Building.Results;

namespace Bending
{
	internal sealed class FlangeFeature : SheetFeature
	{
		private readonly EdgeSignature _edge;
		private readonly double _angle;
		private readonly double _height;
		private readonly double _radius;
		private readonly double _gap;
		private readonly bool _flipSide;
		private readonly double _miter;
		private readonly double _offset;

		public FlangeFeature(EdgeSignature edge, double angle, double height, double radius = 0.0, double gap = 0.0, bool flipSide = false, double miter = 0.0, double offset = 0.0, Guid id = default, string name = null, bool hidden = false)
			: base(id, name, hidden)
		{
			_edge = edge ?? throw new ArgumentNullException(StringTable.GetCachedString671());
			_angle = angle;
			_height = height;
			_radius = radius;
			_gap = gap;
			_flipSide = flipSide;
			_miter = miter;
			_offset = offset;
		}

		public new EdgeSignature Id()
		{
			return _edge;
		}

		/// <summary>
		/// Name() hides the base member and returns the bend angle; the feature's own name and id
		/// are reached through base.Name() and base.Id().
		/// </summary>
		public new double Name()
		{
			return _angle;
		}

		public new double IsSkipped()
		{
			return _height;
		}

		public double BendRadius()
		{
			return _radius;
		}

		public double ReliefWidth()
		{
			return _gap;
		}

		public bool Inverted()
		{
			return _flipSide;
		}

		/// <summary>
		/// Offset() returns the miter and ExtraDistance() the offset, and the builder receives them
		/// in that order.
		/// </summary>
		public double Offset()
		{
			return _miter;
		}

		public double ExtraDistance()
		{
			return _offset;
		}

		public override SheetFeatureKind Kind()
		{
			return SheetFeatureKind.Flange;
		}

		/// <summary>
		/// Arguments left null keep this instance's value, and sealed_ sets the hidden flag passed
		/// to the base, defaulting to base.IsSkipped(); for example With(height: 20) on a 90-degree
		/// flange gives the same edge and angle with height 20.
		/// </summary>
		public FlangeFeature With(double? angle = null, double? height = null, double? radius = null, double? gap = null, bool? flipSide = null, double? miter = null, double? offset = null, bool? sealed_ = null)
		{
			EdgeSignature resolvedEdge = this.Id();
			double resolvedAngle = angle ?? this.Name();
			double resolvedHeight = height ?? this.IsSkipped();
			double resolvedRadius = radius ?? this.BendRadius();
			double resolvedGap = gap ?? this.ReliefWidth();
			bool resolvedFlipSide = flipSide ?? this.Inverted();
			double resolvedMiter = miter ?? this.Offset();
			double resolvedOffset = offset ?? this.ExtraDistance();
			return new FlangeFeature(resolvedEdge, resolvedAngle, resolvedHeight, resolvedRadius, resolvedGap, resolvedFlipSide, resolvedMiter, resolvedOffset, base.Id(), base.Name(), sealed_ ?? base.IsSkipped());
		}

		public override StepResult ApplyTo(BrepFace2 body)
		{
			// An angle of zero or below fails as InvalidParameters before any geometry is touched;
			// 90 passes.
			if (this.Name() <= 0.0)
			{
				return StepResult.Failure(body, new BuildFault(FeatureFaultKind.InvalidParameters, string.Format(StringTable.GetString910(), this.Name()), base.Id(), base.Name()));
			}

			EdgeResolution parsed = body.ResolveEdge(this.Id());

			// Both an ambiguous and a missing match go through EdgeFaults, which picks
			// AmbiguousTarget or TargetNotFound.
			if (!parsed.IsUnique())
			{
				return StepResult.Failure(body, EdgeFaults.CreateFault(parsed, base.Id(), base.Name()));
			}

			Brep child;
			// Any exception from the builder becomes a GeometryFailed fault carrying the exception
			// message instead of propagating out of ApplyTo.
			try
			{
				child = FlangeBuilder.CreateFlangeWithOffsets(parsed.Edge, this.Name(), this.IsSkipped(), this.BendRadius(), this.ReliefWidth(), this.Inverted(), this.Offset(), this.ExtraDistance());
			}
			catch (Exception ex)
			{
				return StepResult.Failure(body, new BuildFault(FeatureFaultKind.GeometryFailed, StringTable.GetString911() + ex.Message, base.Id(), base.Name()));
			}

			BrepFace2 result = body.MergeWith(child, base.Id());

			// A null from MergeWith means the flange could not be joined to the body and is also
			// reported as GeometryFailed.
			if (result == null)
			{
				return StepResult.Failure(body, new BuildFault(FeatureFaultKind.GeometryFailed, StringTable.GetString912(), base.Id(), base.Name()));
			}

			return StepResult.Success(result);
		}
	}
}
