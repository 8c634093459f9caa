/*
 * Turns radiation polygons into an EnergyPlus epJSON model and writes it by splicing generated
 * JSON into an embedded template. Build first derives a view-factor threshold from all simulated
 * non-sky polygons. It then keeps the polygons at or above that threshold, names them with a type
 * prefix and running counter, and offsets their vertices. For each distinct name it registers one
 * material or vegetation material plus one construction, and it adds large enough shading polygons
 * as separate shader objects. WriteEpJsonFile serializes each part of Build's result without its
 * outer braces and replaces the matching null placeholder entries in the template text.
 */
using System.Reflection;
using System.Text;
using MetaFOAM;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Radiance;

/// <summary>
/// Builds a complete EnergyPlus epJSON model from Radiance radiation surfaces.
/// </summary>
public static class EpJsonBuilder
{
    /// <summary>
    /// Holds everything WriteEpJsonFile needs; Materials, Constructions and Vegetation are keyed by
    /// the same construction names that the surfaces in Format refer to.
    /// </summary>
    public sealed class BuildResult
    {
        public EpJsonFormat Format { get; init; } = null!;
        public Dictionary<string, EpMaterial> Materials { get; init; } = null!;
        public Dictionary<string, EpConstruction> Constructions { get; init; } = null!;
        public Dictionary<string, EpVegetationMaterial> Vegetation { get; init; } = null!;
        public int SurfaceCount { get; init; }
        public double ViewFactorThreshold { get; init; }
    }

    /// <summary>
    /// cumulativeViewFactorCutoff is a fraction, clamped to 0..1, choosing the percentile of
    /// SeenByProbes below which surfaces are dropped; smallFaceCutoff applies only to
    /// shadingPolygons.
    /// </summary>
    public static BuildResult Build(
        IReadOnlyList<RadPolygon> polys,
        double cumulativeViewFactorCutoff = 0.2,
        double smallFaceCutoff = 0.1,
        IReadOnlyList<Vec3[]>? shadingPolygons = null)
    {
        var epJson = new EpJsonFormat();
        var materials = new Dictionary<string, EpMaterial>();
        var constructions = new Dictionary<string, EpConstruction>();
        var vegetation = new Dictionary<string, EpVegetationMaterial>();

        // The threshold is computed over the whole list before the loop, so the cut is relative to
        // this input set rather than fixed.
        double vfThreshold = CalculateViewFactorCutoffThreshold(polys, cumulativeViewFactorCutoff);
        Console.WriteLine($"[EP] Surface temperature VF cutoff percentile: {cumulativeViewFactorCutoff:P0}, threshold: {vfThreshold:G4}");

        int surfaceCount = 0;
        foreach (var poly in polys)
        {
            // The skip checks run before the vertex check and before naming, so dropped polygons
            // are never named or counted.
            if (ShouldSkipSurface(poly, vfThreshold)) continue;
            if (poly.Vertices == null || poly.Vertices.Length < 3) continue;

            // surfaceCount advances only for kept surfaces, so keys stay consecutive across types:
            // a building, a ground and a vegetation polygon in that order become S_0, G_1 and V_2.
            string prefix = GetSurfacePrefix(poly.Type);
            string surfKey = $"{prefix}_{surfaceCount}";
            // Writes the key back onto the input polygon, which therefore carries its EnergyPlus
            // surface name after Build returns.
            poly.SurfaceName = surfKey;

            var epSurf = CreateDetailedSurface(poly);

            // Both branches overwrite the construction name that CreateDetailedSurface set.
            if (poly.Type == RadiationSurfaceType.Vegetation)
                AddVegetationConstruction(poly.Name, epSurf, vegetation, constructions);
            else
                AddStandardConstruction(poly, epSurf, materials, constructions);

            epJson.AllThermalSurfaces.Add(surfKey, epSurf);
            surfaceCount++;
        }

        // Shaders are numbered independently of thermal surfaces, starting at Shader0.
        AddShadingSurfaces(epJson, shadingPolygons, smallFaceCutoff);

        return new BuildResult
        {
            Format = epJson,
            Materials = materials,
            Constructions = constructions,
            Vegetation = vegetation,
            SurfaceCount = surfaceCount,
            ViewFactorThreshold = vfThreshold
        };
    }

    /// <summary>
    /// Writes an epJSON file by injecting generated JSON into the Box.epJSON template at placeholder tokens.
    /// Returns the path of the written file.
    /// </summary>
    public static string WriteEpJsonFile(BuildResult result, string outputDir, string projectName = "EddySim")
    {
        Directory.CreateDirectory(outputDir);
        string epjPath = Path.Combine(outputDir, projectName + ".epjson");

        string template = LoadTemplate();
        var serialized = SerializeTrimmed(result.Format);
        // Each placeholder must appear in the template exactly as the quoted token followed by ":
        // null,"; with other spacing Replace matches nothing and the token stays in the output.
        var json = template.Replace("\"@@SURFS@@\": null,", serialized);
        json = InjectDictionary(json, "@@MATERIALS@@", result.Materials);
        json = InjectDictionary(json, "@@CONSTRUCTIONS@@", result.Constructions);
        // An empty dictionary removes its placeholder entry entirely instead of leaving an empty
        // property.
        json = InjectDictionary(json, "@@VEGETATION@@", result.Vegetation);

        Console.WriteLine("Writing EnergyPlus input files...");
        // Any existing file at this path is overwritten.
        File.WriteAllText(epjPath, json);
        return epjPath;
    }

    // --------------------------------------------------------------
    // Private helpers
    // --------------------------------------------------------------

    internal static bool ShouldSkipSurface(RadPolygon s, double vfThreshold)
    {
        if (s.Type == RadiationSurfaceType.Sky) return true; // no thermal node for sky
        if (s.SimulationType != SimulationType.Simulated) return true;
        // The test is strict, so a surface exactly at the threshold is kept; with a threshold of 0
        // only negative SeenByProbes values are dropped.
        if (s.SeenByProbes < vfThreshold) return true;
        return false;
    }

    /// <summary>
    /// Returns the given percentile of SeenByProbes by linear interpolation between sorted
    /// neighbours, using the same sky and simulation filter as ShouldSkipSurface, so the threshold
    /// is taken from the set it is tested against. Null or empty input gives 0, which keeps every
    /// simulated surface.
    /// </summary>
    internal static double CalculateViewFactorCutoffThreshold(IReadOnlyList<RadPolygon>? polys, double percentile)
    {
        if (polys == null) return 0.0;
        var values = polys
            .Where(s => s.Type != RadiationSurfaceType.Sky && s.SimulationType == SimulationType.Simulated)
            .Select(s => s.SeenByProbes)
            .OrderBy(v => v)
            .ToList();

        if (values.Count == 0) return 0.0;

        // Out-of-range percentiles are clamped: 0 or less returns 0, and 1 or more returns the
        // maximum, which keeps only surfaces tied at that maximum.
        double p = Math.Max(0.0, Math.Min(1.0, percentile));
        if (p <= 0.0) return 0.0;
        if (p >= 1.0) return values[values.Count - 1];

        // Example: sorted values 0.1, 0.2, 0.4, 0.8, 1.0 with p = 0.2 give position 0.8, lower 0,
        // upper 1, weight 0.8, result 0.1 + 0.1 × 0.8 = 0.18, so only the 0.1 surface is dropped.
        double position = p * (values.Count - 1);
        int lower = (int)Math.Floor(position);
        int upper = (int)Math.Ceiling(position);
        // A whole-number position takes that value directly without interpolating.
        if (lower == upper) return values[lower];

        double weight = position - lower;
        return values[lower] + (values[upper] - values[lower]) * weight;
    }

    /// <summary>
    /// Any type other than the three listed gets X; Sky never reaches here because Build skips it
    /// first.
    /// </summary>
    private static string GetSurfacePrefix(RadiationSurfaceType type) => type switch
    {
        RadiationSurfaceType.Building => "S",
        RadiationSurfaceType.Ground => "G",
        RadiationSurfaceType.Vegetation => "V",
        _ => "X"
    };

    /// <summary>
    /// The construction name set here is provisional; AddStandardConstruction or
    /// AddVegetationConstruction always replace it.
    /// </summary>
    private static EpBuildingSurface CreateDetailedSurface(RadPolygon s)
    {
        var epSurf = new EpBuildingSurface
        {
            Vertices = new List<EpVertex>(),
            ConstructionName = s.Type == RadiationSurfaceType.Vegetation ? "GreenRoofConstruction" : "DefaultConstruction"
        };

        foreach (var v in s.Vertices)
        {
            // Each vertex moves by 0.05 times the polygon normal, so the EnergyPlus surface sits
            // off the Radiance geometry along that normal; vertex order is kept.
            epSurf.Vertices.Add(new EpVertex
            {
                X = v.X + s.Normal.X * 0.05,
                Y = v.Y + s.Normal.Y * 0.05,
                Z = v.Z + s.Normal.Z * 0.05
            });
        }
        epSurf.NumberOfVertices = s.Vertices.Length;
        return epSurf;
    }

    private static void AddStandardConstruction(
        RadPolygon s,
        EpBuildingSurface epSurf,
        Dictionary<string, EpMaterial> materials,
        Dictionary<string, EpConstruction> constructions)
    {
        // Unnamed surfaces fall back to DefaultConstruction, so all unnamed non-vegetation
        // surfaces share one material.
        string constrName = string.IsNullOrEmpty(s.Name) ? "DefaultConstruction" : s.Name;
        epSurf.ConstructionName = constrName;

        // The first surface with a given name fixes the material, including absorptance from its
        // reflectance, and later surfaces with that name reuse it even if their type or refl
        // differ. Because constructions is shared with the vegetation path, a name already taken
        // there adds nothing here.
        if (!materials.ContainsKey(constrName) && !constructions.ContainsKey(constrName))
        {
            materials.Add(constrName, DefaultMaterialFor(s.Type, s.refl));
            // Construction and material share one name; the construction's single layer points at
            // the material entry.
            constructions.Add(constrName, new EpConstruction { OutsideLayer = constrName });
        }
    }

    private static void AddVegetationConstruction(
        string name,
        EpBuildingSurface epSurf,
        Dictionary<string, EpVegetationMaterial> vegetation,
        Dictionary<string, EpConstruction> constructions)
    {
        name = string.IsNullOrEmpty(name) ? "GreenRoofConstruction" : name;
        epSurf.ConstructionName = name;

        // Same rule as the standard path: the first occurrence wins, and a name already used by a
        // standard construction adds no vegetation material.
        if (!vegetation.ContainsKey(name) && !constructions.ContainsKey(name))
        {
            vegetation.Add(name, DefaultVegetationMaterial());
            constructions.Add(name, new EpConstruction { OutsideLayer = name });
        }
    }

    private static void AddShadingSurfaces(EpJsonFormat epJson, IReadOnlyList<Vec3[]>? shadingPolygons, double smallFaceCutoff)
    {
        if (shadingPolygons == null) return;

        int index = 0;
        foreach (var poly in shadingPolygons)
        {
            // Null or degenerate polygons are skipped without consuming a shader index.
            if (poly == null || poly.Length < 3) continue;
            double area = PolygonArea(poly);
            // Shaders need an area of at least smallFaceCutoff plus 0.1; with the default 0.1, a
            // unit square (area 1.0) passes and a 0.4 × 0.4 face (area 0.16) does not.
            if (area < smallFaceCutoff + 0.1) continue;

            // Shader vertices are copied as given, without the normal offset applied to thermal
            // surfaces.
            var epShader = new EpShadingSurface
            {
                Vertices = poly.Select(v => new EpVertex { X = v.X, Y = v.Y, Z = v.Z }).ToList(),
                NumberOfVertices = poly.Length
            };
            epJson.AllShaders.Add($"Shader{index++}", epShader);
        }
    }

    /// <summary>Computes surface area of a convex/ordered polygon using the triangle-fan method.</summary>
    private static double PolygonArea(Vec3[] verts)
    {
        if (verts.Length < 3) return 0.0;
        var v0 = verts[0];
        double area = 0.0;
        // Fans triangles from vertex 0 and adds half the cross-product length of each; for the
        // unit square (0,0,0),(1,0,0),(1,1,0),(0,1,0) the two triangles give 0.5 each, totalling
        // 1.0.
        for (int i = 1; i < verts.Length - 1; i++)
        {
            var a = new Vec3(verts[i].X - v0.X, verts[i].Y - v0.Y, verts[i].Z - v0.Z);
            var b = new Vec3(verts[i + 1].X - v0.X, verts[i + 1].Y - v0.Y, verts[i + 1].Z - v0.Z);
            double cx = a.Y * b.Z - a.Z * b.Y;
            double cy = a.Z * b.X - a.X * b.Z;
            double cz = a.X * b.Y - a.Y * b.X;
            area += Math.Sqrt(cx * cx + cy * cy + cz * cz) * 0.5;
        }
        return area;
    }

    private static EpMaterial DefaultMaterialFor(RadiationSurfaceType type, double refl)
    {
        // Absorptance is the complement of reflectance, so refl 0.3 gives 0.7 for both solar and
        // visible; thermal absorptance is fixed at 0.9.
        double absorptance = 1.0 - refl;
        // Ground gets a thicker, lighter, rough layer; every other type gets the second material.
        if (type == RadiationSurfaceType.Ground)
            return new EpMaterial
            {
                Conductivity = 0.9, Density = 1500.0, SpecificHeat = 840.0,
                Thickness = 0.3, Roughness = EpRoughness.Rough,
                SolarAbsorptance = absorptance, ThermalAbsorptance = 0.9, VisibleAbsorptance = absorptance
            };
        return new EpMaterial
        {
            Conductivity = 1.95, Density = 2240.0, SpecificHeat = 900.0,
            Thickness = 0.1, Roughness = EpRoughness.MediumRough,
            SolarAbsorptance = absorptance, ThermalAbsorptance = 0.9, VisibleAbsorptance = absorptance
        };
    }

    /// <summary>
    /// Returns a new instance on each call, so separate dictionary entries never share one object.
    /// </summary>
    private static EpVegetationMaterial DefaultVegetationMaterial() => new()
    {
        HeightOfPlants = 0.5,
        LeafAreaIndex = 2.5,
        LeafReflectivity = 0.22,
        LeafEmissivity = 0.95,
        MinStomatalResistance = 180,
        Roughness = EpRoughness.MediumSmooth,
        Thickness = 0.3,
        ConductivityOfDrySoil = 0.35,
        DensityOfDrySoil = 1100,
        SpecificHeatOfDrySoil = 1200,
        SolarAbsorptance = 0.7,
        ThermalAbsorptance = 0.9,
        VisibleAbsorptance = 0.7,
        SaturationVolumetric = 0.3,
        ResidualVolumetric = 0.01,
        InitialVolumetric = 0.15
    };

    private static string LoadTemplate()
    {
        var asm = Assembly.GetExecutingAssembly();
        // The resource name must match the embedded resource's logical name; a mismatch throws
        // FileNotFoundException.
        using var stream = asm.GetManifestResourceStream("Radiance.Radiation.Box.epJSON")
            ?? throw new FileNotFoundException("Embedded Box.epJSON template not found.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Serializes an object and strips outer braces, returning a property-list fragment.
    /// </summary>
    private static string SerializeTrimmed(object? obj)
    {
        var raw = JsonConvert.SerializeObject(obj, Formatting.Indented);
        // The trailing comma lets the template's next entry follow the spliced properties in valid
        // JSON.
        return raw.Trim().TrimStart('{').TrimEnd('}').Trim() + ",";
    }

    private static string InjectDictionary<T>(string json, string placeholder, Dictionary<string, T> dict)
    {
        var serialized = JsonConvert.SerializeObject(dict, Formatting.Indented)
                                     .Trim().TrimStart('{').TrimEnd('}').Trim();
        // The comma is added only when something was serialized, so an empty dictionary ("{}")
        // trims to nothing and its placeholder line is simply deleted.
        if (!string.IsNullOrWhiteSpace(serialized)) serialized += ",";
        return json.Replace("\"" + placeholder + "\": null,", serialized);
    }
}
