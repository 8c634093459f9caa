// Stand-in for the host's file format (GH_IO.Serialization): named items in nested chunks,
// saved to and read from an XML file.
using System.Globalization;
using System.Xml.Linq;

namespace GH_IO.Serialization
{
    /// <summary>
    /// This stub always writes the archive as XML, whatever the file name. Grasshopper's archive
    /// writes its binary format unless the file is a .ghx.
    /// </summary>
    public interface GH_IWriter
    {
        void SetBoolean(string itemName, bool itemValue);
        void SetInt32(string itemName, int itemValue);
        void SetDouble(string itemName, double itemValue);
        void SetString(string itemName, string itemValue);
        void SetGuid(string itemName, Guid itemValue);
        void SetByteArray(string itemName, byte[] itemValue);
        GH_IWriter CreateChunk(string name, int index);
    }

    public interface GH_IReader
    {
        bool ItemExists(string itemName);
        bool GetBoolean(string itemName);
        int GetInt32(string itemName);
        double GetDouble(string itemName);
        string GetString(string itemName);
        Guid GetGuid(string itemName);
        byte[] GetByteArray(string itemName);
        /// <summary>The nested chunk of that name and index, or null.</summary>
        GH_IReader FindChunk(string name, int index);
    }

    /// <summary>One chunk of an archive: named items and nested chunks.</summary>
    public sealed class GH_Chunk : GH_IWriter, GH_IReader
    {
        private readonly Dictionary<string, object> _items = new();
        private readonly List<GH_Chunk> _chunks = new();

        public GH_Chunk(string name, int index) { Name = name; Index = index; }
        public string Name { get; }
        public int Index { get; }

        public void SetBoolean(string itemName, bool itemValue) => _items[itemName] = itemValue;
        public void SetInt32(string itemName, int itemValue) => _items[itemName] = itemValue;
        public void SetDouble(string itemName, double itemValue) => _items[itemName] = itemValue;
        public void SetString(string itemName, string itemValue) => _items[itemName] = itemValue ?? "";
        public void SetGuid(string itemName, Guid itemValue) => _items[itemName] = itemValue;
        public void SetByteArray(string itemName, byte[] itemValue) => _items[itemName] = itemValue ?? Array.Empty<byte>();

        public GH_IWriter CreateChunk(string name, int index)
        {
            var c = new GH_Chunk(name, index);
            _chunks.Add(c);
            return c;
        }

        public bool ItemExists(string itemName) => _items.ContainsKey(itemName);
        public bool GetBoolean(string itemName) => (bool)Get(itemName);
        public int GetInt32(string itemName) => (int)Get(itemName);
        public double GetDouble(string itemName) => (double)Get(itemName);
        public string GetString(string itemName) => (string)Get(itemName);
        public Guid GetGuid(string itemName) => (Guid)Get(itemName);
        public byte[] GetByteArray(string itemName) => (byte[])Get(itemName);
        public GH_IReader FindChunk(string name, int index) => _chunks.FirstOrDefault(c => c.Name == name && c.Index == index);

        private object Get(string itemName) =>
            _items.TryGetValue(itemName, out var v) ? v : throw new KeyNotFoundException($"Item '{itemName}' not found in chunk '{Name}'.");

        internal XElement ToXml()
        {
            var e = new XElement("chunk", new XAttribute("name", Name), new XAttribute("index", Index));
            foreach (var (key, value) in _items)
            {
                (string type, string text) = value switch
                {
                    bool b => ("bool", b ? "true" : "false"),
                    int i => ("int", i.ToString(CultureInfo.InvariantCulture)),
                    double d => ("double", d.ToString("R", CultureInfo.InvariantCulture)),
                    Guid g => ("guid", g.ToString()),
                    byte[] bytes => ("bytes", Convert.ToBase64String(bytes)),
                    _ => ("string", (string)value),
                };
                e.Add(new XElement("item", new XAttribute("name", key), new XAttribute("type", type), text));
            }
            foreach (var c in _chunks) e.Add(c.ToXml());
            return e;
        }

        internal static GH_Chunk FromXml(XElement e)
        {
            var c = new GH_Chunk((string)e.Attribute("name"), (int)e.Attribute("index"));
            foreach (var item in e.Elements("item"))
            {
                string text = item.Value;
                c._items[(string)item.Attribute("name")] = (string)item.Attribute("type") switch
                {
                    "bool" => text == "true",
                    "int" => int.Parse(text, CultureInfo.InvariantCulture),
                    "double" => double.Parse(text, CultureInfo.InvariantCulture),
                    "guid" => Guid.Parse(text),
                    "bytes" => Convert.FromBase64String(text),
                    _ => text,
                };
            }
            foreach (var child in e.Elements("chunk")) c._chunks.Add(FromXml(child));
            return c;
        }
    }

    /// <summary>A whole archive: a root chunk that can be written to a file and read back.</summary>
    public sealed class GH_Archive
    {
        public GH_Chunk Root { get; private set; } = new("Archive", 0);

        public bool WriteToFile(string path)
        {
            new XDocument(Root.ToXml()).Save(path);
            return true;
        }

        public bool ReadFromFile(string path)
        {
            Root = GH_Chunk.FromXml(XDocument.Load(path).Root);
            return true;
        }
    }
}
