/*
 * Immutable record of one face's render mesh. It notes whether the mesh received flat-space
 * texture coordinates and whether its flat-map match came from the relaxed matching pass. Index is
 * the face's group id, which CombineMeshes filters textured parts by.
 */
using System;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;

namespace Common
{
	internal sealed class MeshPart
	{
		internal MeshPart(FaceNode face, Mesh mesh, bool isTextured, bool isFlipped = false)
		{
			this.face = face;
			this.mesh = mesh;
			this.isTextured = isTextured;
			this.isFlipped = isFlipped;
		}

		public FaceNode Face
		{
			get
			{
				return this.face;
			}
		}

		public int Index
		{
			get
			{
				return this.Face.GetGroupId();
			}
		}

		public Mesh Mesh
		{
			get
			{
				return this.mesh;
			}
		}

		public bool IsTextured
		{
			get
			{
				return this.isTextured;
			}
		}

		public bool IsFlipped
		{
			get
			{
				return this.isFlipped;
			}
		}

		private readonly FaceNode face;

		private readonly Mesh mesh;

		private readonly bool isTextured;

		private readonly bool isFlipped;
	}
}
