/*
 * Drives Grasshopper components in-process. The static constructor loads the plug-in assembly into
 * the component server, and Place emits components by name into the current document. Static
 * helpers find parameters by name to wire sources, set persistent data and read volatile output.
 * Solve starts a document solution, and WaitUntil keeps waiting on later solutions that background
 * runs trigger. Reopen replaces Doc with a document loaded from a saved copy, so components
 * fetched earlier belong to the old document.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Radiance.Tests;

/// <summary>Plays the canvas for the job tests: places the plug-in's components on a document, wires and solves them.</summary>
internal sealed class Host
{
    /// <summary>
    /// Runs once before Host is first used, so every test can place the plug-in's components by
    /// name.
    /// </summary>
    static Host() => Instances.ComponentServer.LoadAssembly(typeof(MrtSolver).Assembly);

    public GH_Document Doc { get; private set; } = new();

    public GH_Component Place(string name)
    {
        // Takes the first proxy with that name whose type is a component; First throws if none
        // matches.
        var proxy = Instances.ComponentServer.ObjectProxies.First(p => p.Name == name && typeof(GH_Component).IsAssignableFrom(p.Type));
        var c = (GH_Component)Instances.ComponentServer.EmitObject(proxy.Guid);
        Doc.AddObject(c, false);
        return c;
    }

    public static GH_Param In(GH_Component c, string name) => (GH_Param)c.Params.Input.First(p => p.Name == name);
    public static GH_Param Out(GH_Component c, string name) => (GH_Param)c.Params.Output.First(p => p.Name == name);
    /// <summary>
    /// Adds a source rather than replacing, so an input wired twice, as with MrtScene's Surfaces,
    /// collects both.
    /// </summary>
    public static void Wire(GH_Component from, string output, GH_Component to, string input) => In(to, input).AddSource(Out(from, output));
    /// <summary>
    /// Replaces the input's persistent data with the given values, one item per value.
    /// </summary>
    public static void Set(GH_Component c, string input, params object[] values) => In(c, input).SetPersistentData(values);

    /// <summary>Sets a tree on an input: branch i holds branches[i].</summary>
    public static void SetTree(GH_Component c, string input, IEnumerable<IEnumerable<double>> branches)
    {
        var p = In(c, input);
        p.PersistentData.Clear();
        int i = 0;
        // Branch i gets path {i}; for example, three lists give {0}, {1} and {2}.
        foreach (var b in branches) p.PersistentData.AppendRange(b.Select(v => (IGH_Goo)new GH_Number(v)), new GH_Path(i++));
        // Expires the component so that the next Solve recomputes it with the new tree.
        c.ExpireSolution(false);
    }

    public void Solve() => Doc.NewSolution(false);

    /// <summary>Waits for the solutions that background runs ask for until <paramref name="done"/> holds.</summary>
    public void WaitUntil(Func<bool> done, int seconds = 300)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("the canvas did not reach the expected state");
            // Waits up to a second for a solution newer than the current count, then tests done
            // again; only the overall deadline ends the loop on failure.
            Doc.WaitForSolution(Doc.SolutionCount, TimeSpan.FromSeconds(1));
        }
    }

    /// <summary>Saves the document to a file and opens it again as a new document.</summary>
    public void Reopen()
    {
        string path = Path.Combine(TestData.NewDir(), "doc.ghx");
        Doc.SaveToFile(path);
        Open(path);
    }

    public void Open(string path) => Doc = GH_Document.OpenFromFile(path);

    public static List<T> Values<T>(GH_Component c, string output) =>
        Out(c, output).VolatileData.AllData(false).Select(g => GH_Convert.TryCast(g, out T v) ? v : default).ToList();

    /// <summary>
    /// Throws unless the output holds exactly one item.
    /// </summary>
    public static T Value<T>(GH_Component c, string output) => Values<T>(c, output).Single();

    public static IList<string> Errors(GH_Component c) => c.RuntimeMessages(GH_RuntimeMessageLevel.Error);
    public static IList<string> Warnings(GH_Component c) => c.RuntimeMessages(GH_RuntimeMessageLevel.Warning);
    public static IList<string> Remarks(GH_Component c) => c.RuntimeMessages(GH_RuntimeMessageLevel.Remark);
}
