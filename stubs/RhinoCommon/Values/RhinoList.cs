// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;
using System.Collections.Generic;

namespace Rhino.Collections
{
    public partial class RhinoList<T> : IEnumerable<T>
    {
        internal readonly List<T> m_items;

        protected RhinoList() { m_items = new List<T>(); }
        protected RhinoList(int initialCapacity) { m_items = new List<T>(Math.Max(0, initialCapacity)); }
        protected RhinoList(IEnumerable<T> collection) { m_items = new List<T>(collection); }

        public T this[int index] { get => m_items[index]; set => m_items[index] = value; }
        public int Count => m_items.Count;
        public void Add(T item) => m_items.Add(item);
        public void RemoveAt(int index) => m_items.RemoveAt(index);

        /// <summary>The first item (default when the list is empty); setting it replaces item 0.</summary>
        public T First { get => Count > 0 ? m_items[0] : default(T); set { if (Count > 0) m_items[0] = value; } }
        /// <summary>The last item (default when the list is empty); setting it replaces the last item.</summary>
        public T Last { get => Count > 0 ? m_items[Count - 1] : default(T); set { if (Count > 0) m_items[Count - 1] = value; } }

        public IEnumerator<T> GetEnumerator() => m_items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
