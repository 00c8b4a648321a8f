/*
 * Wraps a surface Brep and a bend-line count as the starting step of a sheet build; ApplyTo
 * ignores the incoming body and returns a new BrepFace2 made from these two stored values.
 */
using System;
using App.Resources;
using Flattening;
using Rhino.Geometry;
using GalneVio.Core.Building;

namespace Bending
{
	public sealed class BaseSurfaceFeature : SheetFeature
	{
		private readonly Brep _surface;
		private readonly int _bendLineCount;

		public BaseSurfaceFeature(Brep surface, int bendLineCount = 0, Guid id = default, string name = null, bool hidden = false)
			: base(id, name ?? StringTable.GetCachedString608(), hidden)
		{
			// A null surface is rejected here, so Id() never returns null.
			_surface = surface ?? throw new ArgumentNullException(StringTable.GetString909());
			_bendLineCount = bendLineCount;
		}

		public new Brep Id()
		{
			return _surface;
		}

		public new int Name()
		{
			return _bendLineCount;
		}

		public override SheetFeatureKind Kind()
		{
			return SheetFeatureKind.BaseSurface;
		}

		public override StepResult ApplyTo(BrepFace2 body)
		{
			return StepResult.Success(BrepFace2.Create(this.Id(), this.Name()));
		}
	}
}
