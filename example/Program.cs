// The host's part: load the plug-in through the component server, build a small scene, place
// and wire the components, set inputs as a user would, solve, wait for the runs that report back,
// and print every component's outputs and messages.
//
// usage: Example <weather.epw> <working folder> [--engines native|docker] [--radiance DIR] [--energyplus DIR]
//   --engines connects MRT Settings (Radiance reflections and EnergyPlus surfaces on) and runs the
//   engines natively or in a container; --radiance and --energyplus set where the native installs are.
using System.Globalization;
using System.Reflection;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: Example <weather.epw> <working folder> [--engines native|docker] [--radiance DIR] [--energyplus DIR]");
    return 2;
}
string epw = Path.GetFullPath(args[0]);
string work = Path.GetFullPath(args[1]);
string Option(string name) => Array.IndexOf(args, name) is int i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
string engines = Option("--engines");
if (Option("--radiance") is string radiance) Radiance.ToolPaths.RadianceDir = Path.GetFullPath(radiance);
if (Option("--energyplus") is string energyPlus) Radiance.ToolPaths.EnergyPlusDir = Path.GetFullPath(energyPlus);
Directory.CreateDirectory(work);

var server = Instances.ComponentServer;
server.LoadAssembly(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Radiance.dll")));
var doc = new GH_Document();

GH_Component Place(string name)
{
    var proxy = server.ObjectProxies.First(p => p.Name == name);
    var c = (GH_Component)server.EmitObject(proxy.Guid);
    doc.AddObject(c, false);
    return c;
}
GH_Param In(GH_Component c, string name) => (GH_Param)c.Params.Input.First(p => p.Name == name);
GH_Param Out(GH_Component c, string name) => (GH_Param)c.Params.Output.First(p => p.Name == name);
void Wire(GH_Component from, string output, GH_Component to, string input) => In(to, input).AddSource(Out(from, output));
void Set(GH_Component c, string input, params object[] values) => In(c, input).SetPersistentData(values);

// The scene: a 40 m square of ground and a 10 m cube of a building, sensors around it.
var ground = Brep.CreateFromCornerPoints(new Point3d(-20, -20, 0), new Point3d(20, -20, 0), new Point3d(20, 20, 0), new Point3d(-20, 20, 0), 0.01);
var building = Brep.CreateFromBox(new BoundingBox(new Point3d(-5, -5, 0), new Point3d(5, 5, 10)));
var sensorPoints = new object[] { new Point3d(0, -12, 0), new Point3d(0, -8, 0), new Point3d(12, 0, 0), new Point3d(0, 8, 0), new Point3d(0, 12, 0) };

// Weather for the UTCI and Sun Hours inputs, as a weather component would hand it on.
var weather = new MetaFOAM.Weather(epw);

var groundSurface = Place("MRT Surface");
Set(groundSurface, "Geometry", ground);
Set(groundSurface, "Type", 1);
Set(groundSurface, "Patch Size", 5.0);
var buildingSurface = Place("MRT Surface");
Set(buildingSurface, "Geometry", building);
Set(buildingSurface, "Patch Size", 5.0);

var sensors = Place("MRT Sensors");
Set(sensors, "Points", sensorPoints);

var mrt = Place("MRT");
Wire(groundSurface, "Surface", mrt, "Surfaces");
Wire(buildingSurface, "Surface", mrt, "Surfaces");
Wire(sensors, "Sensors", mrt, "Sensors");
Set(mrt, "EPW", epw);
Set(mrt, "Working Directory", Path.Combine(work, "mrt"));
Set(mrt, "Run", true);
if (engines != null)
{
    var settings = Place("MRT Settings");
    Wire(settings, "Settings", mrt, "Settings");
    ((GUI.GH_DropdownParam)In(mrt, "Engine")).Select(engines == "docker" ? "Docker" : "Native");
}

var deconstruct = Place("Deconstruct MRT");
Wire(mrt, "Result", deconstruct, "Result");
Set(deconstruct, "HOY", 4332, 4333);

var utci = Place("UTCI (Simulation)");
Wire(mrt, "Result", utci, "MRT");
Set(utci, "Air Temperature", weather.DryBulbTemp.Cast<object>().ToArray());
Set(utci, "Relative Humidity", weather.RelativeHumidity.Cast<object>().ToArray());
Set(utci, "Run", true);

var legend = Place("UTCI/PET Legend");
// One legend per hour: each branch of the UTCI tree holds that hour's value at every sensor.
Wire(utci, "UTCI", legend, "Values");
Wire(sensors, "Points", legend, "Sensor Points");

var sunHours = Place("Sun Hours");
Wire(buildingSurface, "Mesh", sunHours, "Context");
Wire(sensors, "Points", sunHours, "Points");
Set(sunHours, "Sun Elevation", weather.SolarElevation.Cast<object>().ToArray());
Set(sunHours, "Sun Azimuth", weather.SolarAzi.Cast<object>().ToArray());

var material = Place("SurfaceTemp Material");
var surfaceTemp = Place("SurfaceTemp");
Set(surfaceTemp, "Points", new Point3d(0, -5, 5), new Point3d(0, 5, 5), new Point3d(0, -12, 0));
Set(surfaceTemp, "Vectors", new Vector3d(0, -1, 0), new Vector3d(0, 1, 0), new Vector3d(0, 0, 1));
Set(surfaceTemp, "EPW", epw);
Wire(material, "Material", surfaceTemp, "Material");
Set(surfaceTemp, "Run", true);
var deconstructTemp = Place("Deconstruct SurfaceTemp");
Wire(surfaceTemp, "Result", deconstructTemp, "Result");

var curator = Place("MRT Dataset Curator");
Wire(mrt, "Probes", curator, "Probes");
Set(curator, "Buildings", building);
Wire(utci, "UTCI", curator, "UTCI");
Set(curator, "EPW", epw);
Set(curator, "Folder", Path.Combine(work, "dataset"));
Set(curator, "Run", true);

// Solve; the MRT run and the export report back through ExpireSolution, which solves again.
doc.NewSolution(false);
var deadline = DateTime.UtcNow.AddMinutes(20);
while (Out(curator, "Files").VolatileDataCount == 0 && !curator.RuntimeMessages(GH_RuntimeMessageLevel.Error).Any()
       && !mrt.RuntimeMessages(GH_RuntimeMessageLevel.Error).Any() && DateTime.UtcNow < deadline)
    doc.WaitForSolution(doc.SolutionCount, TimeSpan.FromSeconds(5));

string Show(IGH_Goo goo) => goo switch
{
    null => "<null>",
    GH_Number n => n.Value.ToString("0.###", CultureInfo.InvariantCulture),
    GH_ObjectWrapper { Value: Mesh m } => $"Mesh({m.Vertices.Count} vertices, {m.Faces.Count} faces)",
    GH_ObjectWrapper { Value: string s } => s.Replace("\n", " | "),
    GH_ObjectWrapper w => w.Value?.GetType().Name == "Color" || w.Value is Point3d || w.Value is bool ? w.Value.ToString() : w.Value?.GetType().Name ?? "<null>",
    _ => goo.ToString(),
};

int failures = 0;
foreach (GH_Component c in doc.Objects.OfType<GH_Component>())
{
    Console.WriteLine($"== {c.Name}" + (string.IsNullOrEmpty(c.Message) ? "" : $" [{c.Message}]"));
    foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
        foreach (string m in c.RuntimeMessages(level))
            Console.WriteLine($"   {level}: {m}");
    failures += c.RuntimeMessages(GH_RuntimeMessageLevel.Error).Count;
    foreach (var o in c.Params.Output)
    {
        var items = o.VolatileData.AllData(false).ToList();
        string sample = string.Join("; ", items.Take(4).Select(Show));
        Console.WriteLine($"   {o.Name}: {items.Count} item(s) in {o.VolatileData.PathCount} branch(es){(items.Count > 0 ? " — " + sample + (items.Count > 4 ? "; …" : "") : "")}");
    }
}
Console.WriteLine(failures == 0 ? "Example finished." : $"Example finished with {failures} error(s).");
return failures == 0 ? 0 : 1;
