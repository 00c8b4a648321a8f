/*
 * Cuts a mesh into line segments at evenly spaced levels of each vertex's texture Y coordinate,
 * like contour lines drawn in texture space. SliceMesh checks the input, splits each face into
 * triangles and passes them to SliceTriangle, which appends any segments to one shared list.
 */
namespace Common {
    internal static class MeshSectioner {
        public static System.Collections.Generic.List<Rhino.Geometry.Line> SliceMesh(Rhino.Geometry.Mesh mesh, double spacing, double offset) {
            System.Collections.Generic.List<Rhino.Geometry.Line> lines = new System.Collections.Generic.List<Rhino.Geometry.Line>();
            // A null mesh, a non-positive spacing, or texture coordinates that do not pair one to
            // one with vertices give an empty list, because each vertex's level is read by its
            // index.
            if (mesh == null || spacing <= 0d || mesh.TextureCoordinates.Count != mesh.Vertices.Count) {
                return lines;
            }
            // Points are pushed along vertex normals by offset only when there is one normal per
            // vertex; otherwise offset is ignored.
            bool hasNormals = mesh.Normals.Count == mesh.Vertices.Count;
            foreach (Rhino.Geometry.MeshFace face in mesh.Faces) {
                SliceTriangle(mesh, face.A, face.B, face.C, spacing, offset, hasNormals, lines);
                if (face.IsQuad) {
                    // A quad is cut as two triangles, A-B-C and A-C-D, which share the A-C
                    // diagonal.
                    SliceTriangle(mesh, face.A, face.C, face.D, spacing, offset, hasNormals, lines);
                }
            }
            return lines;
        }
        private static void SliceTriangle(Rhino.Geometry.Mesh mesh, int index0, int index1, int index2, double spacing, double offset, bool useNormals, System.Collections.Generic.List<Rhino.Geometry.Line> lines) {
            int[] indices = new int[]{index0, index1, index2};
            double[] levels = new double[3];
            Rhino.Geometry.Point3d[] points = new Rhino.Geometry.Point3d[3];
            double maxLevel, epsilon;
            for (int i = 0; i < 3; i++) {
                levels[i] = mesh.TextureCoordinates[indices[i]].Y;
                points[i] = (Rhino.Geometry.Point3d)mesh.Vertices[indices[i]];
                if (useNormals) {
                    points[i] += (Rhino.Geometry.Vector3d)mesh.Normals[indices[i]] * offset;
                }
            }
            double minLevel = System.Math.Min(levels[0], System.Math.Min(levels[1], levels[2]));
            maxLevel = System.Math.Max(levels[0], System.Math.Max(levels[1], levels[2]));
            // Levels are raised by a tiny fraction of spacing so a contour never lies exactly on a
            // vertex. Example: spacing 1 and levels 0.2, 1.5, 2.7 give epsilon 1e-6, a first step
            // of ceil(0.199999) = 1, and contours near 1 and 2; 3 is not below 2.7, so the loop
            // stops.
            epsilon = spacing * 1e-06;
            for (double step = System.Math.Ceiling((minLevel - epsilon) / spacing); step * spacing + epsilon < maxLevel; step++) {
                double level = step * spacing + epsilon;
                System.Collections.Generic.List<Rhino.Geometry.Point3d> crossings = new System.Collections.Generic.List<Rhino.Geometry.Point3d>(2);
                for (int edge = 0; edge < 3; edge++) {
                    int start = edge;
                    int end = (edge + 1) % 3;
                    // A strict sign change means the level passes between the edge's two ends, and
                    // t places the crossing by linear interpolation; a segment is added only when
                    // exactly two edges cross.
                    if ((levels[start] - level) * (levels[end] - level) < 0d) {
                        double t = (level - levels[start]) / (levels[end] - levels[start]);
                        crossings.Add(points[start] + (points[end] - points[start]) * t);
                    }
                }
                if (crossings.Count == 2) {
                    lines.Add(new Rhino.Geometry.Line(crossings[0], crossings[1]));
                }
            }
        }
    }
}
