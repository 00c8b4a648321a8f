/*
 * Describes a hem folded along one edge, storing its length, radius, outer offset, k-factor and
 * side flag. ApplyTo follows the same path as the flange step: reject a non-positive length,
 * resolve the edge uniquely against the body, call FlangeBuilder.CreateHem, then merge. Every
 * failure is returned as a fault alongside the input body.
 */
using System;
using App.Resources;
using Flattening;
using Rhino.Geometry;
using GalneVio.Core.Building;
using GalneVio.Core.Building.Results;

namespace Bending
{
	internal sealed class HemFeature : SheetFeature
	{
		private readonly EdgeSignature _edge;
		private readonly double _length;
		private readonly double _radius;
		private readonly double _outerOffset;
		private readonly double _bodyKFactor;
		private readonly bool _flipSide;

		public HemFeature(EdgeSignature edge, double length, double radius = 0.0, double outerOffset = 0.0, double bodyKFactor = 0.0, bool flipSide = false, Guid id = default, string name = null, bool hidden = false)
			: base(id, name, hidden)
		{
			_edge = edge ?? throw new ArgumentNullException(StringTable.GetCachedString671());
			_length = length;
			_radius = radius;
			_outerOffset = outerOffset;
			_bodyKFactor = bodyKFactor;
			_flipSide = flipSide;
		}

		public new EdgeSignature Id()
		{
			return _edge;
		}

		/// <summary>
		/// The accessors map to fields as follows: Name() is the length, IsSkipped() the radius,
		/// BendRadius() the outer offset and ReliefWidth() the body k-factor.
		/// </summary>
		public new double Name()
		{
			return _length;
		}

		public new double IsSkipped()
		{
			return _radius;
		}

		public double BendRadius()
		{
			return _outerOffset;
		}

		public double ReliefWidth()
		{
			return _bodyKFactor;
		}

		public bool Inverted()
		{
			return _flipSide;
		}

		public override SheetFeatureKind Kind()
		{
			return SheetFeatureKind.Hem;
		}

		/// <summary>
		/// Null arguments keep the current values; the edge, id and name always carry over, and
		/// sealed_ overrides the hidden flag.
		/// </summary>
		public HemFeature With(double? length = null, double? radius = null, double? outerOffset = null, double? bodyKFactor = null, bool? flipSide = null, bool? sealed_ = null)
		{
			EdgeSignature resolvedEdge = this.Id();
			double resolvedLength = length ?? this.Name();
			double resolvedRadius = radius ?? this.IsSkipped();
			double resolvedOuterOffset = outerOffset ?? this.BendRadius();
			double resolvedBodyKFactor = bodyKFactor ?? this.ReliefWidth();
			bool resolvedFlipSide = flipSide ?? this.Inverted();
			return new HemFeature(resolvedEdge, resolvedLength, resolvedRadius, resolvedOuterOffset, resolvedBodyKFactor, resolvedFlipSide, base.Id(), base.Name(), sealed_ ?? base.IsSkipped());
		}

		public override StepResult ApplyTo(BrepFace2 body)
		{
			// A zero or negative length fails here with InvalidParameters, with the length
			// formatted into the message.
			if (this.Name() <= 0.0)
			{
				return StepResult.Failure(body, new BuildFault(FeatureFaultKind.InvalidParameters, string.Format(StringTable.GetString913(), this.Name()), base.Id(), base.Name()));
			}

			EdgeResolution parsed = body.ResolveEdge(this.Id());

			if (!parsed.IsUnique())
			{
				return StepResult.Failure(body, EdgeFaults.CreateFault(parsed, base.Id(), base.Name()));
			}

			Brep child;
			try
			{
				// Arguments go in the order length, radius, outer offset, k-factor, flip flag,
				// matching the accessor mapping above.
				child = FlangeBuilder.CreateHem(parsed.Edge, this.Name(), this.IsSkipped(), this.BendRadius(), this.ReliefWidth(), this.Inverted());
			}
			catch (Exception ex)
			{
				return StepResult.Failure(body, new BuildFault(FeatureFaultKind.GeometryFailed, StringTable.GetString914() + ex.Message, base.Id(), base.Name()));
			}

			BrepFace2 result = body.MergeWith(child, base.Id());
			// MergeWith returning null is reported as GeometryFailed with its own message.
			if (result == null)
			{
				return StepResult.Failure(body, new BuildFault(FeatureFaultKind.GeometryFailed, StringTable.GetString915(), base.Id(), base.Name()));
			}

			return StepResult.Success(result);
		}
	}
}
