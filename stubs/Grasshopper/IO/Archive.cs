// Stand-in for GH_IO (Grasshopper's file format): archives of named, typed items in nested chunks, kept as plain XML. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace GH_IO
{
    public interface GH_ISerializable
    {
        bool Write(Serialization.GH_IWriter writer);
        bool Read(Serialization.GH_IReader reader);
    }
}

namespace GH_IO.Serialization
{
    public interface GH_IChunk
    {
        string Name { get; }
        int ItemCount { get; }
        bool ItemExists(string item_name);
    }

    public interface GH_IWriter : GH_IChunk
    {
        void SetBoolean(string item_name, bool item_value);
        void SetInt32(string item_name, int item_value);
        void SetDouble(string item_name, double item_value);
        void SetString(string item_name, string item_value);
        void SetGuid(string item_name, Guid item_value);
        void SetByteArray(string item_name, byte[] item_value);
        GH_IWriter CreateChunk(string name);
    }

    public interface GH_IReader : GH_IChunk
    {
        bool GetBoolean(string item_name);
        int GetInt32(string item_name);
        double GetDouble(string item_name);
        string GetString(string item_name);
        Guid GetGuid(string item_name);
        byte[] GetByteArray(string item_name);
        GH_IReader FindChunk(string name);
    }

    /// <summary>One chunk: items by name (each with its type) and child chunks.</summary>
    public partial class GH_Chunk : GH_IWriter, GH_IReader
    {
        private readonly List<KeyValuePair<string, object>> m_items = new List<KeyValuePair<string, object>>();
        private readonly List<GH_Chunk> m_chunks = new List<GH_Chunk>();

        public GH_Chunk(string name) { Name = name; }
        public string Name { get; }
        public int ItemCount => m_items.Count;
        public bool ItemExists(string item_name) => m_items.Any(i => i.Key == item_name);

        private void Set(string name, object value)
        {
            m_items.RemoveAll(i => i.Key == name);
            m_items.Add(new KeyValuePair<string, object>(name, value));
        }
        private T Get<T>(string name)
        {
            foreach (var i in m_items)
                if (i.Key == name)
                {
                    if (i.Value is T t || i.Value == null) return (T)i.Value;
                    throw new InvalidCastException($"Item '{name}' in chunk '{Name}' is a {i.Value.GetType().Name}, not a {typeof(T).Name}");
                }
            throw new KeyNotFoundException($"Item '{name}' does not exist in chunk '{Name}'");
        }

        public void SetBoolean(string item_name, bool item_value) => Set(item_name, item_value);
        public void SetInt32(string item_name, int item_value) => Set(item_name, item_value);
        public void SetDouble(string item_name, double item_value) => Set(item_name, item_value);
        public void SetString(string item_name, string item_value) => Set(item_name, item_value);
        public void SetGuid(string item_name, Guid item_value) => Set(item_name, item_value);
        public void SetByteArray(string item_name, byte[] item_value) => Set(item_name, item_value);
        public bool GetBoolean(string item_name) => Get<bool>(item_name);
        public int GetInt32(string item_name) => Get<int>(item_name);
        public double GetDouble(string item_name) => Get<double>(item_name);
        public string GetString(string item_name) => Get<string>(item_name);
        public Guid GetGuid(string item_name) => Get<Guid>(item_name);
        public byte[] GetByteArray(string item_name) => Get<byte[]>(item_name);

        public GH_IWriter CreateChunk(string name)
        {
            var c = new GH_Chunk(name);
            m_chunks.Add(c);
            return c;
        }
        public GH_IReader FindChunk(string name) => m_chunks.FirstOrDefault(c => c.Name == name);

        internal XElement ToXml()
        {
            var e = new XElement("chunk", new XAttribute("name", Name));
            foreach (var i in m_items)
            {
                var v = i.Value;
                string kind = v is bool ? "bool" : v is int ? "int32" : v is long ? "int64" : v is double ? "double"
                    : v is string ? "string" : v is Guid ? "guid" : v is byte[] ? "bytes" : "null";
                string text = v is byte[] b ? Convert.ToBase64String(b) : v is double d ? d.ToString("R", CultureInfo.InvariantCulture)
                    : v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v?.ToString() ?? "";
                e.Add(new XElement("item", new XAttribute("name", i.Key), new XAttribute("type", kind), text));
            }
            foreach (var c in m_chunks) e.Add(c.ToXml());
            return e;
        }

        internal static GH_Chunk FromXml(XElement e)
        {
            var c = new GH_Chunk((string)e.Attribute("name"));
            foreach (var i in e.Elements("item"))
            {
                string t = i.Value, kind = (string)i.Attribute("type");
                object v;
                switch (kind)
                {
                    case "bool": v = bool.Parse(t); break;
                    case "int32": v = int.Parse(t, CultureInfo.InvariantCulture); break;
                    case "int64": v = long.Parse(t, CultureInfo.InvariantCulture); break;
                    case "double": v = double.Parse(t, CultureInfo.InvariantCulture); break;
                    case "string": v = t; break;
                    case "guid": v = Guid.Parse(t); break;
                    case "bytes": v = Convert.FromBase64String(t); break;
                    case "null": v = null; break;
                    default: throw new FormatException($"Unknown item type '{kind}'");
                }
                c.Set((string)i.Attribute("name"), v);
            }
            foreach (var child in e.Elements("chunk")) c.m_chunks.Add(FromXml(child));
            return c;
        }
    }

    /// <summary>An archive: a root chunk, written to and read from XML text (Serialize_Binary gives the same text as UTF-8).</summary>
    public partial class GH_Archive
    {
        public GH_Archive() { Root = new GH_Chunk("Archive"); }
        public GH_Chunk Root { get; private set; }

        /// <summary>Writes the object into a new chunk of that name.</summary>
        public bool AppendObject(GH_ISerializable obj, string name) => obj.Write(Root.CreateChunk(name));

        /// <summary>Reads the object from the chunk of that name.</summary>
        public bool ExtractObject(GH_ISerializable obj, string name)
        {
            var chunk = Root.FindChunk(name);
            return chunk != null && obj.Read(chunk);
        }

        /// <summary>
        /// The chunk and item element layout here is this stub's own, unlike GH_IO, which writes
        /// its own XML schema, so archive text does not move between the two.
        /// </summary>
        public string Serialize_Xml() => Root.ToXml().ToString();
        public bool Deserialize_Xml(string xml)
        {
            Root = GH_Chunk.FromXml(XElement.Parse(xml));
            return true;
        }
        /// <summary>
        /// Gives the UTF-8 bytes of the XML text, unlike GH_IO, whose binary form is its own
        /// encoding rather than the XML.
        /// </summary>
        public byte[] Serialize_Binary() => Encoding.UTF8.GetBytes(Serialize_Xml());
        public bool Deserialize_Binary(byte[] data) => Deserialize_Xml(Encoding.UTF8.GetString(data));
    }
}
