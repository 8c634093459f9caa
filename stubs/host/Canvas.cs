// Stand-in for the host's visual-programming canvas (Grasshopper.Kernel): components with
// parameters, a document that wires and solves them upstream first, item/list/tree data access,
// runtime messages, menus, preview, and saving to and reading from an archive.
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Display;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Components own input and output parameters that they register in their constructors. A
    /// solution fills each input from its wired sources, or from its persistent values when nothing
    /// is wired. It then calls SolveInstance once per iteration through a data-access object and
    /// gathers the results on the outputs. Write and Read keep parameters, wires and persistent
    /// values in an archive.
    /// </summary>
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }
    [Flags] public enum GH_Exposure { hidden = -1, primary = 2, secondary = 4, tertiary = 8, quarternary = 16 }
    public enum GH_LoadingInstruction { Proceed, Abort }

    public interface IGH_PreviewObject
    {
        bool Hidden { get; set; }
    }

    public interface IGH_PreviewArgs
    {
        DisplayPipeline Display { get; }
    }

    /// <summary>The viewport's preview call.</summary>
    public class GH_PreviewArgs : IGH_PreviewArgs
    {
        public DisplayPipeline Display { get; } = new();
    }

    public interface IGH_Param
    {
        string Name { get; }
        string NickName { get; }
        string Description { get; }
        Guid InstanceGuid { get; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        /// <summary>Items across all branches of the data the last solution handed in or produced.</summary>
        int VolatileDataCount { get; }
        GH_Structure<IGH_Goo> VolatileData { get; }
        /// <summary>What a user set on the parameter; used while nothing is wired in.</summary>
        GH_Structure<IGH_Goo> PersistentData { get; }
        /// <summary>The outputs wired into this input.</summary>
        IList<IGH_Param> Sources { get; }
        void AddSource(IGH_Param source);
        void RemoveAllSources();
    }

    public abstract class GH_DocumentObject
    {
        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; }
        public string SubCategory { get; }
        public Guid InstanceGuid { get; set; } = Guid.NewGuid();
        public virtual Guid ComponentGuid => Guid.Empty;

        internal GH_Document Document { get; set; }
        public GH_Document OnPingDocument() => Document;

        public virtual void AddedToDocument(GH_Document document) { }

        /// <summary>Fills the object's context menu.</summary>
        public virtual bool AppendMenuItems(ToolStripDropDown menu) => true;

        public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler click = null, bool enabled = true, bool @checked = false)
        {
            var item = new ToolStripMenuItem { Text = text, Enabled = enabled, Checked = @checked };
            if (click != null) item.Click += click;
            menu.Items.Add(item);
            return item;
        }

        public static void Menu_AppendSeparator(ToolStripDropDown menu) => menu.Items.Add(new ToolStripSeparator());

        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetGuid("InstanceGuid", InstanceGuid);
            writer.SetString("Name", Name);
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("InstanceGuid")) InstanceGuid = reader.GetGuid("InstanceGuid");
            return true;
        }
    }

    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new();
        public List<IGH_Param> Output { get; } = new();
        /// <summary>Tells the canvas the parameter layout changed.</summary>
        public void OnParametersChanged() { }
    }

    public interface IGH_DataAccess
    {
        int Iteration { get; }
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int paramIndex, object data);
        bool SetDataList(int paramIndex, System.Collections.IEnumerable data);
        bool SetDataTree(int paramIndex, IGH_DataTree tree);
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public abstract partial class GH_Component : GH_DocumentObject, IGH_PreviewObject
    {
        private readonly List<(GH_RuntimeMessageLevel Level, string Text)> _messages = new();

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer();
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public abstract override Guid ComponentGuid { get; }
        public GH_ComponentParamServer Params { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;
        public string Message { get; set; }
        public bool Hidden { get; set; }
        public bool Locked { get; set; }
        /// <summary>True until the next solution has run this component.</summary>
        public bool Expired { get; internal set; } = true;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            lock (_messages) _messages.Add((level, text));
        }

        public void ClearRuntimeMessages()
        {
            lock (_messages) _messages.Clear();
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            lock (_messages) return _messages.Where(m => m.Level == level).Select(m => m.Text).ToList();
        }

        public GH_RuntimeMessageLevel RuntimeMessageLevel
        {
            get { lock (_messages) return _messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : _messages.Max(m => m.Level); }
        }

        /// <summary>
        /// Only the component's own extra items are added here, whereas Grasshopper's component
        /// menu also carries its standard entries such as Preview, Enabled and Bake.
        /// </summary>
        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            AppendAdditionalComponentMenuItems(menu);
            return true;
        }

        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

        public virtual void DrawViewportMeshes(IGH_PreviewArgs args) { }

        /// <summary>
        /// Marks this component and everything downstream as expired; with recompute, solves the
        /// document again (from any thread; solutions run one at a time).
        /// </summary>
        public void ExpireSolution(bool recompute)
        {
            if (Document == null) { Expired = true; return; }
            Document.Expire(this);
            if (recompute) Document.NewSolution(false);
        }

        /// <summary>One solution of this component: collect the inputs, then one SolveInstance per iteration.</summary>
        internal void ComputeData()
        {
            ClearRuntimeMessages();
            foreach (GH_Param p in Params.Input) p.CollectData();
            foreach (GH_Param p in Params.Output) p.VolatileData.Clear();
            Expired = false;

            foreach (var p in Params.Input)
                if (!p.Optional && p.VolatileDataCount == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {p.NickName} failed to collect data");
                    return;
                }

            int iterations = 1;
            foreach (var p in Params.Input)
            {
                if (p.Access == GH_ParamAccess.item) iterations = Math.Max(iterations, p.VolatileDataCount);
                else if (p.Access == GH_ParamAccess.list) iterations = Math.Max(iterations, p.VolatileData.PathCount);
            }

            var da = new GH_DataAccess(this);
            for (int i = 0; i < iterations; i++)
            {
                da.Iteration = i;
                try { SolveInstance(da); }
                catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + ex.Message); }
            }
        }

        /// <summary>Per input and output: name, access, persistent data and wires, in order.</summary>
        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("InputCount", Params.Input.Count);
            for (int i = 0; i < Params.Input.Count; i++)
            {
                var p = Params.Input[i];
                var c = writer.CreateChunk("param_input", i);
                c.SetString("Name", p.Name);
                c.SetGuid("InstanceGuid", p.InstanceGuid);
                c.SetInt32("Access", (int)p.Access);
                c.SetInt32("SourceCount", p.Sources.Count);
                for (int s = 0; s < p.Sources.Count; s++) c.SetGuid("Source" + s, p.Sources[s].InstanceGuid);
                GH_PersistentData.Write(c, p.PersistentData);
            }
            writer.SetInt32("OutputCount", Params.Output.Count);
            for (int i = 0; i < Params.Output.Count; i++)
            {
                var c = writer.CreateChunk("param_output", i);
                c.SetString("Name", Params.Output[i].Name);
                c.SetGuid("InstanceGuid", Params.Output[i].InstanceGuid);
            }
            return true;
        }

        /// <summary>
        /// Restores the saved inputs and outputs by position. Saved inputs beyond today's count are
        /// kept as extra generic inputs so their wires are not lost before a layout migration.
        /// </summary>
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            int inputs = reader.ItemExists("InputCount") ? reader.GetInt32("InputCount") : 0;
            for (int i = 0; i < inputs; i++)
            {
                var c = reader.FindChunk("param_input", i);
                if (c == null) continue;
                if (i >= Params.Input.Count)
                {
                    var extra = new GH_Param("Generic", c.GetString("Name"), c.GetString("Name"), "", GH_ParamAccess.item) { Optional = true, Owner = this };
                    Params.Input.Add(extra);
                }
                var p = (GH_Param)Params.Input[i];
                p.InstanceGuid = c.GetGuid("InstanceGuid");
                p.Access = (GH_ParamAccess)c.GetInt32("Access");
                p.Sources.Clear();
                p.PendingSources.Clear();
                for (int s = 0; s < c.GetInt32("SourceCount"); s++) p.PendingSources.Add(c.GetGuid("Source" + s));
                GH_PersistentData.Read(c, p.PersistentData);
            }
            int outputs = reader.ItemExists("OutputCount") ? reader.GetInt32("OutputCount") : 0;
            for (int i = 0; i < Math.Min(outputs, Params.Output.Count); i++)
                ((GH_Param)Params.Output[i]).InstanceGuid = reader.FindChunk("param_output", i).GetGuid("InstanceGuid");
            return true;
        }

        public class GH_InputParamManager
        {
            private readonly GH_Component _owner;
            internal GH_InputParamManager(GH_Component owner) => _owner = owner;

            public IGH_Param this[int index] => _owner.Params.Input[index];

            public int AddParameter(IGH_Param parameter)
            {
                if (parameter is GH_Param p) p.Owner = _owner;
                _owner.Params.Input.Add(parameter);
                return _owner.Params.Input.Count - 1;
            }

            private int Add(string type, string name, string nickname, string description, GH_ParamAccess access, object[] defaults)
            {
                var p = new GH_Param(type, name, nickname, description, access);
                foreach (var d in defaults) p.PersistentData.Append(p.Cast(GH_Convert.ToGoo(d)), new GH_Path(0));
                return AddParameter(p);
            }

            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => Add("Boolean", name, nickname, description, access, new object[] { @default });
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Boolean", name, nickname, description, access, Array.Empty<object>());
            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Brep", name, nickname, description, access, Array.Empty<object>());
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Generic", name, nickname, description, access, Array.Empty<object>());
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Geometry", name, nickname, description, access, Array.Empty<object>());
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Integer", name, nickname, description, access, Array.Empty<object>());
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) => Add("Integer", name, nickname, description, access, new object[] { @default });
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Mesh", name, nickname, description, access, Array.Empty<object>());
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Number", name, nickname, description, access, Array.Empty<object>());
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => Add("Number", name, nickname, description, access, new object[] { @default });
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, Rhino.Geometry.Plane @default) => Add("Plane", name, nickname, description, access, new object[] { @default });
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Point", name, nickname, description, access, Array.Empty<object>());
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Text", name, nickname, description, access, Array.Empty<object>());
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default) => Add("Text", name, nickname, description, access, new object[] { @default });
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Vector", name, nickname, description, access, Array.Empty<object>());
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access, Rhino.Geometry.Vector3d @default) => Add("Vector", name, nickname, description, access, new object[] { @default });
        }

        public class GH_OutputParamManager
        {
            private readonly GH_Component _owner;
            internal GH_OutputParamManager(GH_Component owner) => _owner = owner;

            public IGH_Param this[int index] => _owner.Params.Output[index];

            private int Add(string type, string name, string nickname, string description, GH_ParamAccess access)
            {
                _owner.Params.Output.Add(new GH_Param(type, name, nickname, description, access) { Owner = _owner });
                return _owner.Params.Output.Count - 1;
            }

            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Colour", name, nickname, description, access);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Generic", name, nickname, description, access);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Geometry", name, nickname, description, access);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Integer", name, nickname, description, access);
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Mesh", name, nickname, description, access);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Number", name, nickname, description, access);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Point", name, nickname, description, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Text", name, nickname, description, access);
        }
    }

    /// <summary>The data access a component's SolveInstance receives for one iteration.</summary>
    internal sealed class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component _component;
        internal GH_DataAccess(GH_Component component) => _component = component;

        public int Iteration { get; internal set; }

        private List<IGH_Goo> Current(IGH_Param p)
        {
            var data = p.VolatileData;
            if (data.DataCount == 0) return new List<IGH_Goo>();
            switch (p.Access)
            {
                case GH_ParamAccess.item:
                    // Item access here indexes one flattened list of all branches and repeats the
                    // last item once it runs out, whereas Grasshopper matches items branch by
                    // branch.
                    var all = data.AllData(false).ToList();
                    return new List<IGH_Goo> { all[Math.Min(Iteration, all.Count - 1)] };
                case GH_ParamAccess.list:
                    return data.Branches[Math.Min(Iteration, data.PathCount - 1)];
                default:
                    return data.AllData(false).ToList();
            }
        }

        private bool Convert<T>(IGH_Param p, IGH_Goo goo, out T value)
        {
            if (GH_Convert.TryCast(goo, out value)) return true;
            _component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                $"Input parameter {p.NickName}: data conversion failed from {goo?.GetType().Name ?? "null"} to {typeof(T).Name}");
            return false;
        }

        public bool GetData<T>(int index, ref T destination)
        {
            var p = _component.Params.Input[index];
            var items = Current(p);
            if (items.Count == 0 || items[0] == null) return false;
            if (!Convert(p, items[0], out T value)) return false;
            destination = value;
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            var p = _component.Params.Input[index];
            var items = Current(p);
            if (items.Count == 0) return false;
            foreach (var goo in items)
                if (goo != null && Convert(p, goo, out T value)) list.Add(value);
            return true;
        }

        /// <summary>The whole tree for tree access; item and list access hand over only this iteration's part.</summary>
        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            var p = _component.Params.Input[index];
            tree = new GH_Structure<T>();
            if (p.Access == GH_ParamAccess.tree)
            {
                foreach (var (path, items) in p.VolatileData.EnumerateBranches())
                {
                    var branch = tree.EnsurePath(path);
                    foreach (IGH_Goo goo in items)
                        if (goo != null && Convert(p, goo, out T v)) branch.Add(v);
                }
            }
            else
            {
                var branch = tree.EnsurePath(new GH_Path(0));
                foreach (var goo in Current(p))
                    if (goo != null && Convert(p, goo, out T v)) branch.Add(v);
            }
            return true;
        }

        private GH_Param Output(int index) => (GH_Param)_component.Params.Output[index];

        public bool SetData(int paramIndex, object data)
        {
            var p = Output(paramIndex);
            // Every item goes to path {0} here whatever the iteration, whereas Grasshopper puts
            // output items on a path derived from the input paths being matched.
            p.VolatileData.Append(p.Cast(GH_Convert.ToGoo(data)), new GH_Path(0));
            return true;
        }

        public bool SetDataList(int paramIndex, System.Collections.IEnumerable data)
        {
            var p = Output(paramIndex);
            // The list lands on path {Iteration} here, whereas Grasshopper derives the output path
            // from the input paths, so the two can differ when inputs carry their own tree
            // structure.
            var branch = p.VolatileData.EnsurePath(new GH_Path(Iteration));
            if (data != null) foreach (var item in data) branch.Add(p.Cast(GH_Convert.ToGoo(item)));
            return true;
        }

        public bool SetDataTree(int paramIndex, IGH_DataTree tree)
        {
            var p = Output(paramIndex);
            if (tree == null) return false;
            foreach (var (path, items) in tree.EnumerateBranches())
            {
                var branch = p.VolatileData.EnsurePath(path);
                foreach (var item in items) branch.Add(p.Cast(GH_Convert.ToGoo(item)));
            }
            return true;
        }
    }

    /// <summary>Writes and reads persistent parameter values.</summary>
    internal static class GH_PersistentData
    {
        internal static void Write(GH_IWriter chunk, GH_Structure<IGH_Goo> data)
        {
            var items = data.AllData(true).ToList();
            int n = 0;
            foreach (var goo in items)
            {
                var c = chunk.CreateChunk("persistent", n);
                switch (goo.ScriptVariable())
                {
                    case double d when goo is GH_Number: c.SetDouble("Number", d); break;
                    case int i when goo is GH_Integer: c.SetInt32("Integer", i); break;
                    case string s: c.SetString("Text", s); break;
                    case bool b: c.SetBoolean("Boolean", b); break;
                    case Rhino.Geometry.Point3d p: c.SetString("Point", p.ToString()); break;
                    case Rhino.Geometry.Vector3d v: c.SetString("Vector", v.ToString()); break;
                    case Rhino.Geometry.Brep b: c.SetString("Brep", string.Join(";", b.Faces.Select(f => string.Join(" ", f.Corners.Select(p => p.ToString()))))); break;
                    case Rhino.Geometry.Mesh m:
                        c.SetString("MeshVertices", string.Join(" ", m.Vertices.Select(p => ((Rhino.Geometry.Point3d)p).ToString())));
                        c.SetString("MeshFaces", string.Join(" ", m.Faces.Select(f => $"{f.A},{f.B},{f.C},{f.D}")));
                        break;
                    default: continue;
                }
                n++;
            }
            chunk.SetInt32("PersistentCount", n);
        }

        internal static void Read(GH_IReader chunk, GH_Structure<IGH_Goo> data)
        {
            if (!chunk.ItemExists("PersistentCount")) return;
            data.Clear();
            static double[] Xyz(string s) => s.Split(',').Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            for (int i = 0; i < chunk.GetInt32("PersistentCount"); i++)
            {
                var c = chunk.FindChunk("persistent", i);
                static Rhino.Geometry.Point3d[] Points(string s) => s.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => Xyz(p)).Select(x => new Rhino.Geometry.Point3d(x[0], x[1], x[2])).ToArray();
                object value =
                    c.ItemExists("Brep") ? Rhino.Geometry.Brep.FromCorners(c.GetString("Brep").Split(';').Select(Points)) :
                    c.ItemExists("MeshVertices") ? Rhino.Geometry.Mesh.FromLists(Points(c.GetString("MeshVertices")),
                        c.GetString("MeshFaces").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(f => f.Split(',').Select(int.Parse).ToArray())) :
                    c.ItemExists("Number") ? c.GetDouble("Number") :
                    c.ItemExists("Integer") ? c.GetInt32("Integer") :
                    c.ItemExists("Text") ? c.GetString("Text") :
                    c.ItemExists("Boolean") ? c.GetBoolean("Boolean") :
                    c.ItemExists("Point") ? new Rhino.Geometry.Point3d(Xyz(c.GetString("Point"))[0], Xyz(c.GetString("Point"))[1], Xyz(c.GetString("Point"))[2]) :
                    new Rhino.Geometry.Vector3d(Xyz(c.GetString("Vector"))[0], Xyz(c.GetString("Vector"))[1], Xyz(c.GetString("Vector"))[2]);
                data.Append(GH_Convert.ToGoo(value), new GH_Path(0));
            }
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    using Grasshopper.Kernel;

    /// <summary>A parameter: an input or output of a component.</summary>
    public class GH_Param : GH_DocumentObject, IGH_Param, IGH_PreviewObject
    {
        public GH_Param(string typeName, string name, string nickname, string description, GH_ParamAccess access)
            : base(name, nickname, description, "Params", "Primitive")
        {
            TypeName = typeName;
            Access = access;
        }

        /// <summary>The kind of data ("Number", "Integer", "Point", "Generic", …).</summary>
        public string TypeName { get; }
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public bool Hidden { get; set; }
        public GH_Component Owner { get; set; }
        public GH_Structure<IGH_Goo> VolatileData { get; } = new();
        public GH_Structure<IGH_Goo> PersistentData { get; } = new();
        public int VolatileDataCount => VolatileData.DataCount;
        public IList<IGH_Param> Sources { get; } = new List<IGH_Param>();
        /// <summary>Source ids read from an archive, wired up once the whole document is read.</summary>
        public List<Guid> PendingSources { get; } = new();

        public void AddSource(IGH_Param source)
        {
            Sources.Add(source);
            Owner?.ExpireSolution(false);
        }

        public void RemoveAllSources() => Sources.Clear();

        /// <summary>Sets the persistent values as a user types them, replacing any before.</summary>
        public void SetPersistentData(params object[] values)
        {
            PersistentData.Clear();
            foreach (var v in values) PersistentData.Append(Cast(GH_Convert.ToGoo(v)), new GH_Path(0));
            Owner?.ExpireSolution(false);
        }

        /// <summary>Numbers and integers are cast into the parameter's own type, as the canvas does.</summary>
        internal IGH_Goo Cast(IGH_Goo goo)
        {
            // Only Number and Integer parameters convert incoming data here, and other kinds keep
            // each item as it arrives, whereas Grasshopper's typed parameters try to convert every
            // item into their own type.
            if (TypeName == "Number" && goo is not GH_Number && GH_Convert.TryCast(goo, out GH_Number n)) return n;
            if (TypeName == "Integer" && goo is not GH_Integer && GH_Convert.TryCast(goo, out GH_Integer i)) return i;
            return goo;
        }

        /// <summary>Gathers the sources' data (paths kept), or the persistent data when nothing is wired.</summary>
        internal void CollectData()
        {
            VolatileData.Clear();
            if (Sources.Count == 0)
            {
                foreach (var (path, items) in PersistentData.EnumerateBranches())
                    VolatileData.AppendRange(items.Cast<IGH_Goo>(), path);
                return;
            }
            foreach (var source in Sources)
                foreach (var (path, items) in source.VolatileData.EnumerateBranches())
                    VolatileData.AppendRange(items.Cast<IGH_Goo>().Select(Cast), path);
        }
    }

}
