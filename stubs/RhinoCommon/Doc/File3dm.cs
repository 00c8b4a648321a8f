// Stand-in for RhinoCommon (Rhino 3D SDK): File3dm. It writes and reads the stand-in's own plain text format, not openNURBS:
// a header line "GalneVio stand-in 3dm <version>", lines "units=", "absolute_tolerance=", "angle_tolerance_degrees=",
// then per object a line "object <id> <length>" followed by the object's CommonObject.ToJSON text of that length.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Rhino.FileIO
{
    public partial class File3dmSettings
    {
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceDegrees { get; set; } = 1.0;
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
    }

    public partial class File3dmObject
    {
        internal File3dmObject(Guid id, GeometryBase geometry) { Id = id; Geometry = geometry; }
        public Guid Id { get; }
        public GeometryBase Geometry { get; }
    }

    public partial class File3dmObjectTable : IEnumerable<File3dmObject>
    {
        private readonly List<File3dmObject> m_objects = new List<File3dmObject>();
        public int Count => m_objects.Count;
        internal Guid Add(GeometryBase geometry, Guid id)
        {
            m_objects.Add(new File3dmObject(id, geometry));
            return id;
        }
        public Guid AddBrep(Brep brep) => brep == null ? Guid.Empty : Add(brep.DuplicateBrep(), Guid.NewGuid());
        public IEnumerator<File3dmObject> GetEnumerator() => m_objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class File3dm : IDisposable
    {
        private const string Header = "GalneVio stand-in 3dm";

        public File3dm() { }
        /// <summary>
        /// Dispose does nothing in this stub; in RhinoCommon it frees the unmanaged model behind
        /// the object.
        /// </summary>
        public void Dispose() { }
        public File3dmSettings Settings { get; } = new File3dmSettings();
        public File3dmObjectTable Objects { get; } = new File3dmObjectTable();

        /// <summary>
        /// This stub always returns true, and a failed write throws from File.WriteAllText;
        /// RhinoCommon's Write reports a failed write by returning false.
        /// </summary>
        public bool Write(string path, int version)
        {
            var sb = new StringBuilder();
            var inv = CultureInfo.InvariantCulture;
            sb.Append(Header).Append(' ').Append(version).Append('\n');
            sb.Append("units=").Append(Settings.ModelUnitSystem).Append('\n');
            sb.Append("absolute_tolerance=").Append(Settings.ModelAbsoluteTolerance.ToString("R", inv)).Append('\n');
            sb.Append("angle_tolerance_degrees=").Append(Settings.ModelAngleToleranceDegrees.ToString("R", inv)).Append('\n');
            foreach (var o in Objects)
            {
                var json = o.Geometry.ToJSON();
                sb.Append("object ").Append(o.Id).Append(' ').Append(json.Length).Append('\n').Append(json).Append('\n');
            }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            return true;
        }

        /// <summary>
        /// A file that cannot be read or parsed throws here (an I/O, format or parse exception);
        /// RhinoCommon's Read returns null instead.
        /// </summary>
        public static File3dm Read(string path)
        {
            var text = File.ReadAllText(path, Encoding.UTF8);
            var f = new File3dm();
            int pos = 0;
            string Line()
            {
                int end = text.IndexOf('\n', pos);
                var l = text.Substring(pos, end - pos);
                pos = end + 1;
                return l;
            }
            if (!Line().StartsWith(Header)) throw new InvalidDataException($"{path} is not a {Header} file");
            f.Settings.ModelUnitSystem = (UnitSystem)Enum.Parse(typeof(UnitSystem), Line().Substring("units=".Length));
            f.Settings.ModelAbsoluteTolerance = double.Parse(Line().Substring("absolute_tolerance=".Length), CultureInfo.InvariantCulture);
            f.Settings.ModelAngleToleranceDegrees = double.Parse(Line().Substring("angle_tolerance_degrees=".Length), CultureInfo.InvariantCulture);
            while (pos < text.Length)
            {
                var head = Line().Split(' ');
                int len = int.Parse(head[2], CultureInfo.InvariantCulture);
                var json = text.Substring(pos, len);
                pos += len + 1;
                f.Objects.Add(CommonObject.FromJSON(json) as GeometryBase, Guid.Parse(head[1]));
            }
            return f;
        }
    }
}
