// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Rhino.Runtime
{
    public abstract partial class CommonObject : IDisposable
    {
        public virtual bool IsValid => true;
        public void Dispose() { }

        public bool IsValidWithLog(out string log)
        {
            bool ok = IsValid;
            log = ok ? string.Empty : GetType().Name + " is not valid.";
            return ok;
        }

        // ToJSON/FromJSON (for File3dm and the Grasshopper stand-in's archives) use the stand-in's own plain text format:
        //   {"type":"<class name in Rhino.Geometry>","data":"<text>"}
        // where <text> is what the class writes in ToText() and reads back in its static FromText(string)
        // (the nearest one up its base classes: Curve and Surface read all their kinds).
        internal string ToJSON() =>
            "{\"type\":\"" + GetType().Name + "\",\"data\":\"" + Escape(ToText()) + "\"}";

        internal static CommonObject FromJSON(string json)
        {
            string type = Field(json, "type"), data = Field(json, "data");
            Type t = type == null ? null : typeof(CommonObject).Assembly.GetType("Rhino.Geometry." + type);
            MethodInfo read = null;
            for (; t != null && read == null; t = t.BaseType)
                read = t.GetMethod("FromText", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { typeof(string) }, null);
            if (read == null || data == null) return null;
            return read.Invoke(null, new object[] { data }) as CommonObject;
        }

        internal virtual string ToText() => throw new NotSupportedException("ToJSON of " + GetType().Name);

        static string Escape(string s)
        {
            var b = new StringBuilder();
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c < ' ') b.Append("\\u").Append(((int)c).ToString("x4"));
                else b.Append(c);
            }
            return b.ToString();
        }

        // The string value of "name" in a flat JSON object; null if absent.
        static string Field(string json, string name)
        {
            if (json == null) return null;
            int i = json.IndexOf("\"" + name + "\"", StringComparison.Ordinal);
            if (i < 0) return null;
            i = json.IndexOf('"', json.IndexOf(':', i) + 1);
            if (i < 0) return null;
            var b = new StringBuilder();
            for (i++; i < json.Length && json[i] != '"'; i++)
            {
                if (json[i] != '\\') { b.Append(json[i]); continue; }
                char e = json[++i];
                if (e == 'u') { b.Append((char)int.Parse(json.Substring(i + 1, 4), NumberStyles.HexNumber)); i += 4; }
                else b.Append(e == 'n' ? '\n' : e == 'r' ? '\r' : e == 't' ? '\t' : e);
            }
            return b.ToString();
        }
    }
}
