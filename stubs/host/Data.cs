// Stand-in for the host canvas's data types (Grasshopper.Kernel.Types / .Data and DataTree):
// goo wrappers, branch paths and data trees, with the type conversions the canvas performs.
using System.Collections;
using System.Globalization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    /// <summary>A value as the canvas carries it.</summary>
    public interface IGH_Goo
    {
        /// <summary>The plain value inside.</summary>
        object ScriptVariable();
    }

    public class GH_Number : IGH_Goo
    {
        public GH_Number() { }
        public GH_Number(double value) => Value = value;
        public double Value { get; set; }
        public object ScriptVariable() => Value;
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    public class GH_Integer : IGH_Goo
    {
        public GH_Integer() { }
        public GH_Integer(int value) => Value = value;
        public int Value { get; set; }
        public object ScriptVariable() => Value;
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Carries any other object, including text, booleans and geometry.</summary>
    public class GH_ObjectWrapper : IGH_Goo
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object value) => Value = value;
        public object Value { get; set; }
        public object ScriptVariable() => Value;
        public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "<null>";
    }
}

namespace Grasshopper.Kernel.Data
{
    /// <summary>A branch address such as {0;2}.</summary>
    public sealed class GH_Path : IEquatable<GH_Path>
    {
        public GH_Path(params int[] indices) => Indices = indices.Length == 0 ? new[] { 0 } : (int[])indices.Clone();
        public int[] Indices { get; }
        public bool Equals(GH_Path other) => other != null && Indices.SequenceEqual(other.Indices);
        public override bool Equals(object obj) => Equals(obj as GH_Path);
        public override int GetHashCode() => Indices.Aggregate(17, (h, i) => h * 31 + i);
        public override string ToString() => "{" + string.Join(";", Indices) + "}";
    }

    /// <summary>Any tree of data the canvas can take as output.</summary>
    public interface IGH_DataTree
    {
        IEnumerable<(GH_Path Path, IList Items)> EnumerateBranches();
    }

    /// <summary>Branches of goo, each at its own path, in insertion order.</summary>
    public class GH_Structure<T> : IGH_DataTree where T : IGH_Goo
    {
        private readonly List<GH_Path> _paths = new();
        private readonly List<List<T>> _branches = new();

        public IList<List<T>> Branches => _branches;
        public IList<GH_Path> Paths => _paths;
        public int PathCount => _paths.Count;
        public int DataCount => _branches.Sum(b => b.Count);

        /// <summary>
        /// A path not seen before is appended after the others, so Paths and Branches stay in
        /// insertion order, where the host's GH_Structure keeps its branches sorted by path.
        /// </summary>
        public List<T> EnsurePath(GH_Path path)
        {
            int i = _paths.IndexOf(path);
            if (i >= 0) return _branches[i];
            _paths.Add(path);
            _branches.Add(new List<T>());
            return _branches[^1];
        }

        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);
        public IEnumerable<T> AllData(bool skipNulls) => _branches.SelectMany(b => b).Where(d => !skipNulls || d != null);
        public void Clear() { _paths.Clear(); _branches.Clear(); }

        public IEnumerable<(GH_Path Path, IList Items)> EnumerateBranches()
        {
            for (int i = 0; i < _paths.Count; i++) yield return (_paths[i], _branches[i]);
        }
    }
}

namespace Grasshopper
{
    /// <summary>A tree of plain values, as scripts and components build their tree outputs.</summary>
    public class DataTree<T> : IGH_DataTree
    {
        private readonly List<GH_Path> _paths = new();
        private readonly List<List<T>> _branches = new();

        /// <summary>
        /// A path not seen before is appended at the end, so branches keep insertion order, where
        /// the host's DataTree keeps its branches sorted by path.
        /// </summary>
        private List<T> EnsurePath(GH_Path path)
        {
            int i = _paths.IndexOf(path);
            if (i >= 0) return _branches[i];
            _paths.Add(path);
            _branches.Add(new List<T>());
            return _branches[^1];
        }

        public void Add(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AddRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);

        public IEnumerable<(GH_Path Path, IList Items)> EnumerateBranches()
        {
            for (int i = 0; i < _paths.Count; i++) yield return (_paths[i], _branches[i]);
        }
    }
}

namespace Grasshopper.Kernel
{
    /// <summary>The conversions the canvas applies between goo and the types a component asks for.</summary>
    public static class GH_Convert
    {
        /// <summary>
        /// Strings, booleans, points and all other values land in a GH_ObjectWrapper here, where
        /// the host's ToGoo gives typed goo such as GH_String or GH_Boolean for them.
        /// </summary>
        public static IGH_Goo ToGoo(object value) => value switch
        {
            null => null,
            IGH_Goo goo => goo,
            double or float => new GH_Number(Convert.ToDouble(value, CultureInfo.InvariantCulture)),
            int or long or short or byte => new GH_Integer(Convert.ToInt32(value, CultureInfo.InvariantCulture)),
            _ => new GH_ObjectWrapper(value),
        };

        public static bool TryCast<T>(IGH_Goo goo, out T value)
        {
            value = default;
            if (goo == null) return false;
            if (goo is T same) { value = same; return true; }
            object raw = goo.ScriptVariable();
            if (raw is T plain) { value = plain; return true; }

            object converted = null;
            var t = typeof(T);
            if (t == typeof(GH_Number) && TryDouble(raw, out double n)) converted = new GH_Number(n);
            else if (t == typeof(GH_Integer) && TryDouble(raw, out double k)) converted = new GH_Integer((int)Math.Round(k));
            else if (t == typeof(GH_ObjectWrapper)) converted = new GH_ObjectWrapper(raw);
            else if (t == typeof(double) && TryDouble(raw, out double d)) converted = d;
            else if (t == typeof(int) && TryDouble(raw, out double i)) converted = (int)Math.Round(i);
            else if (t == typeof(bool) && raw is string s && bool.TryParse(s, out bool b)) converted = b;
            else if (t == typeof(bool) && TryDouble(raw, out double bn)) converted = bn != 0;
            else if (t == typeof(string) && raw != null) converted = Convert.ToString(raw, CultureInfo.InvariantCulture);
            else if (t == typeof(Point3d) && raw is Point3f pf) converted = (Point3d)pf;
            else if (t == typeof(Vector3d) && raw is Point3d pv) converted = new Vector3d(pv.X, pv.Y, pv.Z);
            if (converted == null) return false;
            value = (T)converted;
            return true;
        }

        private static bool TryDouble(object raw, out double d)
        {
            switch (raw)
            {
                case double x: d = x; return true;
                case float f: d = f; return true;
                case int i: d = i; return true;
                case long l: d = l; return true;
                case string s: return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
                default: d = 0; return false;
            }
        }
    }
}
