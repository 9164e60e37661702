// Stand-in for GH_IO (not the real library): an in-memory chunk tree - named items and named,
// indexed child chunks - that a component writes and reads back.
using System;
using System.Collections.Generic;

namespace GH_IO.Serialization
{
    public interface GH_IChunk
    {
        string Name { get; }
        int Index { get; }
        bool ItemExists(string name);
    }

    /// <summary>
    /// Only five typed setters are declared here, while the library's writer has many more, such as
    /// ones for colours, points and byte arrays.
    /// </summary>
    public interface GH_IWriter : GH_IChunk
    {
        void SetString(string name, string value);
        void SetInt32(string name, int value);
        void SetDouble(string name, double value);
        void SetBoolean(string name, bool value);
        void SetGuid(string name, Guid value);
        GH_IWriter CreateChunk(string name);
        GH_IWriter CreateChunk(string name, int index);
    }

    public interface GH_IReader : GH_IChunk
    {
        string GetString(string name);
        int GetInt32(string name);
        Guid GetGuid(string name);
        bool TryGetString(string name, ref string value);
        bool TryGetInt32(string name, ref int value);
        bool TryGetDouble(string name, ref double value);
        bool TryGetBoolean(string name, ref bool value);
        GH_IReader FindChunk(string name);
        GH_IReader FindChunk(string name, int index);
    }

    /// <summary>A chunk both written and read: items by name, child chunks by name and index.</summary>
    public class GH_Chunk : GH_IWriter, GH_IReader
    {
        private readonly Dictionary<string, object> _items = new Dictionary<string, object>(StringComparer.Ordinal);
        private readonly List<GH_Chunk> _chunks = new List<GH_Chunk>();

        public GH_Chunk(string name) : this(name, -1) { }
        public GH_Chunk(string name, int index) { Name = name; Index = index; }

        public string Name { get; }
        public int Index { get; }

        public bool ItemExists(string name) => _items.ContainsKey(name);

        public void SetString(string name, string value) => _items[name] = value;
        public void SetInt32(string name, int value) => _items[name] = value;
        public void SetDouble(string name, double value) => _items[name] = value;
        public void SetBoolean(string name, bool value) => _items[name] = value;
        public void SetGuid(string name, Guid value) => _items[name] = value;
        // Any object, kept as it is: the chunk lives in memory only.
        internal void SetObject(string name, object value) => _items[name] = value;
        internal object GetObject(string name) => _items.TryGetValue(name, out var v) ? v : null;

        private T Get<T>(string name)
        {
            if (!_items.TryGetValue(name, out var v)) throw new KeyNotFoundException("Item '" + name + "' not found in chunk '" + Name + "'");
            return (T)v;
        }

        private bool TryGet<T>(string name, ref T value)
        {
            if (!_items.TryGetValue(name, out var v) || !(v is T t)) return false;
            value = t;
            return true;
        }

        public string GetString(string name) => Get<string>(name);
        public int GetInt32(string name) => Get<int>(name);
        public Guid GetGuid(string name) => Get<Guid>(name);
        public bool TryGetString(string name, ref string value) => TryGet(name, ref value);
        public bool TryGetInt32(string name, ref int value) => TryGet(name, ref value);
        public bool TryGetDouble(string name, ref double value) => TryGet(name, ref value);
        public bool TryGetBoolean(string name, ref bool value) => TryGet(name, ref value);

        public GH_IWriter CreateChunk(string name) => CreateChunk(name, -1);
        public GH_IWriter CreateChunk(string name, int index)
        {
            _chunks.RemoveAll(c => c.Name == name && c.Index == index);
            var c = new GH_Chunk(name, index);
            _chunks.Add(c);
            return c;
        }

        public GH_IReader FindChunk(string name) => _chunks.Find(c => c.Name == name);
        public GH_IReader FindChunk(string name, int index) => _chunks.Find(c => c.Name == name && c.Index == index);
    }

    /// <summary>
    /// Only a constructor here, unlike the library's loose chunk, which can also serialize itself
    /// to and from XML or binary.
    /// </summary>
    public class GH_LooseChunk : GH_Chunk
    {
        public GH_LooseChunk(string name) : base(name) { }
    }
}
