// Stand-in for GH_IO, the file format of Grasshopper (the visual editor of the CAD system Rhino), which can't be had
// here. It is not Grasshopper: a chunk store that keeps what is written under a name, with nested chunks, so a
// document's objects can be written and read back.
using System;
using System.Collections.Generic;

namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        void SetGuid(string item_name, Guid item_value);
        void SetInt32(string item_name, int item_value);
        void SetDouble(string item_name, double item_value);
        void SetString(string item_name, string item_value);
        GH_IWriter CreateChunk(string name, int index);
    }

    public interface GH_IReader
    {
        bool ItemExists(string name);
        Guid GetGuid(string item_name);
        int GetInt32(string item_name);
        double GetDouble(string item_name);
        string GetString(string item_name);
        /// <summary>The chunk written under this name and index, or null.</summary>
        GH_IReader FindChunk(string name, int index);
    }

    /// <summary>One chunk of an archive: named items and nested chunks, kept in memory.</summary>
    public sealed class GH_Archive : GH_IWriter, GH_IReader
    {
        private readonly Dictionary<string, object> _items = new Dictionary<string, object>();
        private readonly Dictionary<string, GH_Archive> _chunks = new Dictionary<string, GH_Archive>();

        public void SetGuid(string item_name, Guid item_value) => _items[item_name] = item_value;
        public void SetInt32(string item_name, int item_value) => _items[item_name] = item_value;
        public void SetDouble(string item_name, double item_value) => _items[item_name] = item_value;
        public void SetString(string item_name, string item_value) => _items[item_name] = item_value;

        public GH_IWriter CreateChunk(string name, int index) => _chunks[name + ":" + index] = new GH_Archive();

        public bool ItemExists(string name) => _items.ContainsKey(name);

        // A missing item or one of another type throws, as reading a damaged file would.
        public Guid GetGuid(string item_name) => (Guid)Get(item_name);
        public int GetInt32(string item_name) => (int)Get(item_name);
        public double GetDouble(string item_name) => (double)Get(item_name);
        public string GetString(string item_name) => (string)Get(item_name);

        public GH_IReader FindChunk(string name, int index) =>
            _chunks.TryGetValue(name + ":" + index, out var chunk) ? chunk : null;

        private object Get(string name)
        {
            if (!_items.TryGetValue(name, out var value))
                throw new KeyNotFoundException("Item '" + name + "' was not written.");
            return value;
        }
    }
}
