// Stand-in for the host canvas's document and component server (Grasshopper): holds components
// and wires, solves them upstream first, saves to and reads from an archive, and loads plug-in
// assemblies the way the host does.
using System.Reflection;
using GH_IO.Serialization;
using Grasshopper.Kernel.Parameters;

namespace Grasshopper.Kernel
{
    public class GH_Document
    {
        private readonly object _solutionLock = new();
        private bool _solving, _again;

        public Guid DocumentID { get; private set; } = Guid.NewGuid();
        public List<GH_DocumentObject> Objects { get; } = new();
        /// <summary>Number of finished solutions.</summary>
        public int SolutionCount { get; private set; }
        public event EventHandler SolutionEnd;

        public void AddObject(GH_DocumentObject obj, bool update)
        {
            lock (_solutionLock)
            {
                obj.Document = this;
                Objects.Add(obj);
            }
            obj.AddedToDocument(this);
            if (obj is GH_Component c) c.Expired = true;
            if (update) NewSolution(false);
        }

        private IEnumerable<GH_Component> Components => Objects.OfType<GH_Component>();

        private static GH_Component OwnerOf(IGH_Param p) => (p as GH_Param)?.Owner;

        /// <summary>Marks a component and everything wired downstream of it as expired.</summary>
        internal void Expire(GH_Component component)
        {
            lock (_solutionLock)
            {
                var stack = new Stack<GH_Component>();
                stack.Push(component);
                var seen = new HashSet<GH_Component>();
                while (stack.Count > 0)
                {
                    var c = stack.Pop();
                    if (!seen.Add(c)) continue;
                    c.Expired = true;
                    foreach (var other in Components)
                        if (other.Params.Input.Any(i => i.Sources.Any(s => OwnerOf(s) == c))) stack.Push(other);
                }
            }
        }

        /// <summary>Solves every expired component, upstream first. Solutions run one at a time.</summary>
        public void NewSolution(bool expireAllObjects)
        {
            lock (_solutionLock)
            {
                if (expireAllObjects) foreach (var c in Components) c.Expired = true;
                // A solution asked for from inside a solution runs right after it.
                if (_solving) { _again = true; return; }
                _solving = true;
                try
                {
                    do
                    {
                        _again = false;
                        var done = new HashSet<GH_Component>();
                        foreach (var c in Components.ToList()) Solve(c, done, new HashSet<GH_Component>());
                    } while (_again);
                }
                finally { _solving = false; }
                SolutionCount++;
                Monitor.PulseAll(_solutionLock);
            }
            SolutionEnd?.Invoke(this, EventArgs.Empty);
        }

        private void Solve(GH_Component c, HashSet<GH_Component> done, HashSet<GH_Component> path)
        {
            if (done.Contains(c) || !path.Add(c)) return;
            foreach (var input in c.Params.Input)
                foreach (var s in input.Sources)
                    if (OwnerOf(s) is GH_Component up) Solve(up, done, path);
            if (c.Expired) c.ComputeData();
            done.Add(c);
        }

        /// <summary>Waits until more than <paramref name="solutionCount"/> solutions have finished.</summary>
        public bool WaitForSolution(int solutionCount, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            lock (_solutionLock)
            {
                while (SolutionCount <= solutionCount)
                {
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) return false;
                    Monitor.Wait(_solutionLock, left);
                }
                return true;
            }
        }

        public bool Write(GH_IWriter writer)
        {
            writer.SetGuid("DocumentID", DocumentID);
            writer.SetInt32("ObjectCount", Objects.Count);
            for (int i = 0; i < Objects.Count; i++)
            {
                var c = writer.CreateChunk("Object", i);
                c.SetGuid("GUID", Objects[i].ComponentGuid);
                c.SetString("Name", Objects[i].Name);
                Objects[i].Write(c.CreateChunk("Container", 0));
            }
            return true;
        }

        /// <summary>Reads the objects through the component server, adds them, then restores the wires.</summary>
        public bool Read(GH_IReader reader)
        {
            DocumentID = reader.GetGuid("DocumentID");
            for (int i = 0; i < reader.GetInt32("ObjectCount"); i++)
            {
                var c = reader.FindChunk("Object", i);
                // An unknown GUID throws here and stops the whole read, where the host reports the
                // unrecognized objects and goes on loading the rest of the file.
                var obj = Instances.ComponentServer.EmitObject(c.GetGuid("GUID"))
                          ?? throw new InvalidOperationException($"No component is known for '{c.GetString("Name")}' ({c.GetGuid("GUID")}).");
                obj.Read(c.FindChunk("Container", 0));
                AddObject(obj, false);
            }
            var byId = new Dictionary<Guid, IGH_Param>();
            foreach (var comp in Components)
                foreach (var p in comp.Params.Input.Concat(comp.Params.Output))
                    byId[p.InstanceGuid] = p;
            foreach (var comp in Components)
                foreach (GH_Param p in comp.Params.Input)
                {
                    foreach (var id in p.PendingSources)
                        if (byId.TryGetValue(id, out var source)) p.Sources.Add(source);
                    p.PendingSources.Clear();
                }
            return true;
        }

        public void SaveToFile(string path)
        {
            var archive = new GH_Archive();
            Write(archive.Root.CreateChunk("Definition", 0));
            archive.WriteToFile(path);
        }

        public static GH_Document OpenFromFile(string path)
        {
            var archive = new GH_Archive();
            archive.ReadFromFile(path);
            var doc = new GH_Document();
            doc.Read(archive.Root.FindChunk("Definition", 0));
            return doc;
        }
    }

    /// <summary>A kind of object the canvas can place.</summary>
    public interface IGH_ObjectProxy
    {
        Guid Guid { get; }
        string Name { get; }
        Type Type { get; }
    }

    public class GH_ObjectProxy : IGH_ObjectProxy
    {
        public GH_ObjectProxy(GH_DocumentObject emitter)
        {
            Guid = emitter.ComponentGuid;
            Name = emitter.Name;
            Type = emitter.GetType();
        }

        public Guid Guid { get; }
        public string Name { get; }
        public Type Type { get; }
    }

    /// <summary>Loads plug-in assemblies and knows the objects they provide.</summary>
    public class GH_ComponentServer
    {
        private readonly HashSet<Assembly> _loaded = new();

        public List<IGH_ObjectProxy> ObjectProxies { get; } = new();

        public void AddProxy(IGH_ObjectProxy proxy) => ObjectProxies.Add(proxy);

        /// <summary>
        /// Runs the assembly's priority loaders, then registers each component it defines. An
        /// assembly loads once; a second call returns false.
        /// </summary>
        public bool LoadAssembly(Assembly assembly)
        {
            if (!_loaded.Add(assembly)) return false;
            var types = assembly.GetTypes().Where(t => !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();
            foreach (var t in types.Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t)))
                if (((GH_AssemblyPriority)Activator.CreateInstance(t)).PriorityLoad() == GH_LoadingInstruction.Abort)
                    return false;
            // Only GH_Component subclasses get a proxy here, so parameter types an assembly
            // defines cannot be emitted, where the host also registers plug-in parameters.
            foreach (var t in types.Where(t => typeof(GH_Component).IsAssignableFrom(t)))
                AddProxy(new GH_ObjectProxy((GH_DocumentObject)Activator.CreateInstance(t)));
            return true;
        }

        public IGH_ObjectProxy FindObjectProxy(Guid id) => ObjectProxies.FirstOrDefault(p => p.Guid == id);

        /// <summary>A new instance of the object registered under <paramref name="id"/>, or null.</summary>
        public GH_DocumentObject EmitObject(Guid id)
        {
            var proxy = FindObjectProxy(id);
            return proxy?.Type.GetConstructor(Type.EmptyTypes) == null ? null : (GH_DocumentObject)Activator.CreateInstance(proxy.Type);
        }
    }
}

namespace Grasshopper
{
    public static class Instances
    {
        public static Kernel.GH_ComponentServer ComponentServer { get; } = new();
    }
}
