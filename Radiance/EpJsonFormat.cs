/*
 * Declares the objects that Newtonsoft.Json serializes into epJSON: a root with three dictionaries
 * keyed by object name, one class per surface kind, and material and construction records.
 * JsonProperty attributes fix the epJSON field names, and StringEnumConverter writes enums as
 * their member names. NullValueHandling.Ignore drops nullable or reference fields left null, so
 * those fields are simply absent. Defaults set in initializers are written unless a caller
 * replaces them. Constructions refer to materials, and surfaces to constructions, only by name
 * string.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Radiance;

/// <summary>
/// Root container that matches the top-level epJSON structure expected by EnergyPlus.
/// </summary>
public class EpJsonFormat
{
    /// <summary>
    /// Each dictionary key becomes the EnergyPlus object name under this object type; Build fills
    /// this one with keys Shader0, Shader1 and so on.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "Shading:Building:Detailed")]
    public Dictionary<string, EpShadingSurface> AllShaders { get; set; } = new();

    /// <summary>
    /// Keys such as S_0 or G_1 from Build become the surface names here.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "BuildingSurface:Detailed")]
    public Dictionary<string, EpBuildingSurface> AllThermalSurfaces { get; set; } = new();

    /// <summary>
    /// Build leaves this dictionary empty, so it serializes as an empty object.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "FenestrationSurface:Detailed")]
    public Dictionary<string, EpFenestrationSurface> AllWindows { get; set; } = new();
}

// ---------------------------------------------------------------------------
// Surface types
// ---------------------------------------------------------------------------

public class EpBuildingSurface
{
    /// <summary>
    /// Build sets this to the source polygon's vertex count, which equals the length of Vertices.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "number_of_vertices")]
    public int NumberOfVertices { get; set; }

    /// <summary>
    /// Must match a key in the constructions written to the same file; Build always overwrites this
    /// default.
    /// </summary>
    [JsonProperty(PropertyName = "construction_name")]
    public string ConstructionName { get; set; } = "DefaultConstruction";

    /// <summary>
    /// Build assigns neither this nor SurfaceType, so each serializes as the name of its enum
    /// member whose value is zero.
    /// </summary>
    [JsonProperty(PropertyName = "outside_boundary_condition")]
    [JsonConverter(typeof(StringEnumConverter))]
    public EpBoundaryCondition OutsideBoundaryCondition { get; set; }

    [JsonProperty(PropertyName = "surface_type")]
    [JsonConverter(typeof(StringEnumConverter))]
    public EpSurfaceType SurfaceType { get; set; }

    /// <summary>
    /// Nullable so that assigning null omits the field; the default writes the sun-exposed member.
    /// </summary>
    [JsonProperty(PropertyName = "sun_exposure", NullValueHandling = NullValueHandling.Ignore)]
    [JsonConverter(typeof(StringEnumConverter))]
    public EpSunExposure? SunExposure { get; set; } = EpSunExposure.SunExposed;

    /// <summary>
    /// Written as an array of vertex objects in list order, so the order Build adds them in carries
    /// straight into the file.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "vertices")]
    public List<EpVertex> Vertices { get; set; } = null!;

    /// <summary>
    /// A string rather than a number so the keyword Autocalculate can be written; a numeric value
    /// would have to be given as text.
    /// </summary>
    [JsonProperty(PropertyName = "view_factor_to_ground", NullValueHandling = NullValueHandling.Ignore)]
    public string ViewFactorToGround { get; set; } = "Autocalculate";

    [JsonProperty(PropertyName = "wind_exposure", NullValueHandling = NullValueHandling.Ignore)]
    [JsonConverter(typeof(StringEnumConverter))]
    public EpWindExposure? WindExposure { get; set; } = EpWindExposure.WindExposed;

    /// <summary>
    /// Every surface Build creates refers to the zone named UNZ_0, since Build never changes this
    /// default.
    /// </summary>
    [JsonProperty(PropertyName = "zone_name")]
    public string ZoneName { get; set; } = "UNZ_0";
}

/// <summary>
/// Carries no construction; Build sets only the vertices and their count.
/// </summary>
public class EpShadingSurface
{
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "number_of_vertices")]
    public int NumberOfVertices { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "vertices")]
    public List<EpVertex> Vertices { get; set; } = null!;

    /// <summary>
    /// Refers by name to a schedule called Off; null omits the field.
    /// </summary>
    [JsonProperty(PropertyName = "transmittance_schedule_name", NullValueHandling = NullValueHandling.Ignore)]
    public string TransmittanceScheduleName { get; set; } = "Off";
}

/// <summary>
/// Unlike the other surfaces, vertices are flat numbered fields: three are required and the fourth
/// is nullable, so a triangle leaves V4X to V4Z null and they are omitted.
/// </summary>
public class EpFenestrationSurface
{
    /// <summary>
    /// Names the host surface, that is, a key of AllThermalSurfaces.
    /// </summary>
    [JsonProperty(PropertyName = "building_surface_name")]
    public string BuildingSurfaceName { get; set; } = null!;

    /// <summary>
    /// Must name a construction present in the same file.
    /// </summary>
    [JsonProperty(PropertyName = "construction_name")]
    public string ConstructionName { get; set; } = "DoublePaneClr";

    [JsonProperty(PropertyName = "surface_type")]
    [JsonConverter(typeof(StringEnumConverter))]
    public EpFenSurfaceType SurfaceType { get; set; }

    [JsonProperty(PropertyName = "vertex_1_x_coordinate")]
    public double V1X { get; set; }
    [JsonProperty(PropertyName = "vertex_1_y_coordinate")]
    public double V1Y { get; set; }
    [JsonProperty(PropertyName = "vertex_1_z_coordinate")]
    public double V1Z { get; set; }
    [JsonProperty(PropertyName = "vertex_2_x_coordinate")]
    public double V2X { get; set; }
    [JsonProperty(PropertyName = "vertex_2_y_coordinate")]
    public double V2Y { get; set; }
    [JsonProperty(PropertyName = "vertex_2_z_coordinate")]
    public double V2Z { get; set; }
    [JsonProperty(PropertyName = "vertex_3_x_coordinate")]
    public double V3X { get; set; }
    [JsonProperty(PropertyName = "vertex_3_y_coordinate")]
    public double V3Y { get; set; }
    [JsonProperty(PropertyName = "vertex_3_z_coordinate")]
    public double V3Z { get; set; }
    [JsonProperty(PropertyName = "vertex_4_x_coordinate", NullValueHandling = NullValueHandling.Ignore)]
    public double? V4X { get; set; }
    [JsonProperty(PropertyName = "vertex_4_y_coordinate", NullValueHandling = NullValueHandling.Ignore)]
    public double? V4Y { get; set; }
    [JsonProperty(PropertyName = "vertex_4_z_coordinate", NullValueHandling = NullValueHandling.Ignore)]
    public double? V4Z { get; set; }

    [JsonProperty(PropertyName = "view_factor_to_ground", NullValueHandling = NullValueHandling.Ignore)]
    public string ViewFactorToGround { get; set; } = "Autocalculate";
}

// ---------------------------------------------------------------------------
// Shared position type
// ---------------------------------------------------------------------------

public class EpVertex
{
    /// <summary>
    /// Used by both building and shading surface vertex lists, so both write the same coordinate
    /// field names.
    /// </summary>
    [JsonProperty(PropertyName = "vertex_x_coordinate")]
    public double X { get; set; }
    [JsonProperty(PropertyName = "vertex_y_coordinate")]
    public double Y { get; set; }
    [JsonProperty(PropertyName = "vertex_z_coordinate")]
    public double Z { get; set; }
}

/// <summary>
/// Build creates one per distinct standard construction name via DefaultMaterialFor; non-nullable
/// fields are always written, as 0 when never set.
/// </summary>
public class EpMaterial
{
    [JsonProperty(PropertyName = "conductivity")]
    public double Conductivity { get; set; }

    [JsonProperty(PropertyName = "density")]
    public double Density { get; set; }

    [JsonProperty(PropertyName = "roughness")]
    [JsonConverter(typeof(StringEnumConverter))]
    public EpRoughness Roughness { get; set; }

    /// <summary>
    /// The three absorptances are nullable so they can be left out; DefaultMaterialFor always sets
    /// all three.
    /// </summary>
    [JsonProperty(PropertyName = "solar_absorptance", NullValueHandling = NullValueHandling.Ignore)]
    public double? SolarAbsorptance { get; set; }

    [JsonProperty(PropertyName = "specific_heat")]
    public double SpecificHeat { get; set; }

    [JsonProperty(PropertyName = "thermal_absorptance", NullValueHandling = NullValueHandling.Ignore)]
    public double? ThermalAbsorptance { get; set; }

    [JsonProperty(PropertyName = "thickness")]
    public double Thickness { get; set; }

    [JsonProperty(PropertyName = "visible_absorptance", NullValueHandling = NullValueHandling.Ignore)]
    public double? VisibleAbsorptance { get; set; }
}

/// <summary>
/// Layers are given outside first, by material name; Build sets only OutsideLayer, to the
/// construction's own name, so Layer2 and Layer3 stay null and are omitted.
/// </summary>
public class EpConstruction
{
    [JsonProperty(PropertyName = "outside_layer")]
    public string OutsideLayer { get; set; } = null!;

    [JsonProperty(PropertyName = "layer_2", NullValueHandling = NullValueHandling.Ignore)]
    public string? Layer2 { get; set; }

    [JsonProperty(PropertyName = "layer_3", NullValueHandling = NullValueHandling.Ignore)]
    public string? Layer3 { get; set; }
}

/// <summary>
/// Every field is nullable or dropped when null, so only the values set are written;
/// DefaultVegetationMaterial sets all but SoilLayerName, which is therefore omitted.
/// </summary>
public class EpVegetationMaterial
{
    [JsonProperty(PropertyName = "conductivity_of_dry_soil", NullValueHandling = NullValueHandling.Ignore)]
    public double? ConductivityOfDrySoil { get; set; }

    [JsonProperty(PropertyName = "density_of_dry_soil", NullValueHandling = NullValueHandling.Ignore)]
    public double? DensityOfDrySoil { get; set; }

    [JsonProperty(PropertyName = "height_of_plants", NullValueHandling = NullValueHandling.Ignore)]
    public double? HeightOfPlants { get; set; }

    /// <summary>
    /// The three moisture contents are volumetric fractions; the defaults keep residual 0.01 below
    /// initial 0.15 below saturation 0.3.
    /// </summary>
    [JsonProperty(PropertyName = "initial_volumetric_moisture_content_of_the_soil_layer", NullValueHandling = NullValueHandling.Ignore)]
    public double? InitialVolumetric { get; set; }

    [JsonProperty(PropertyName = "leaf_area_index", NullValueHandling = NullValueHandling.Ignore)]
    public double? LeafAreaIndex { get; set; }

    [JsonProperty(PropertyName = "leaf_emissivity", NullValueHandling = NullValueHandling.Ignore)]
    public double? LeafEmissivity { get; set; }

    [JsonProperty(PropertyName = "leaf_reflectivity", NullValueHandling = NullValueHandling.Ignore)]
    public double? LeafReflectivity { get; set; }

    [JsonProperty(PropertyName = "minimum_stomatal_resistance", NullValueHandling = NullValueHandling.Ignore)]
    public double? MinStomatalResistance { get; set; }

    /// <summary>
    /// Written as Simple even when the caller sets nothing; only assigning null removes it.
    /// </summary>
    [JsonProperty(PropertyName = "moisture_diffusion_calculation_method", NullValueHandling = NullValueHandling.Ignore)]
    public string MoistureDiffusionMethod { get; set; } = "Simple";

    [JsonProperty(PropertyName = "residual_volumetric_moisture_content_of_the_soil_layer", NullValueHandling = NullValueHandling.Ignore)]
    public double? ResidualVolumetric { get; set; }

    [JsonProperty(PropertyName = "roughness", NullValueHandling = NullValueHandling.Ignore)]
    [JsonConverter(typeof(StringEnumConverter))]
    public EpRoughness? Roughness { get; set; }

    [JsonProperty(PropertyName = "saturation_volumetric_moisture_content_of_the_soil_layer", NullValueHandling = NullValueHandling.Ignore)]
    public double? SaturationVolumetric { get; set; }

    [JsonProperty(PropertyName = "soil_layer_name", NullValueHandling = NullValueHandling.Ignore)]
    public string? SoilLayerName { get; set; }

    [JsonProperty(PropertyName = "solar_absorptance", NullValueHandling = NullValueHandling.Ignore)]
    public double? SolarAbsorptance { get; set; }

    [JsonProperty(PropertyName = "specific_heat_of_dry_soil", NullValueHandling = NullValueHandling.Ignore)]
    public double? SpecificHeatOfDrySoil { get; set; }

    [JsonProperty(PropertyName = "thermal_absorptance", NullValueHandling = NullValueHandling.Ignore)]
    public double? ThermalAbsorptance { get; set; }

    [JsonProperty(PropertyName = "thickness", NullValueHandling = NullValueHandling.Ignore)]
    public double? Thickness { get; set; }

    [JsonProperty(PropertyName = "visible_absorptance", NullValueHandling = NullValueHandling.Ignore)]
    public double? VisibleAbsorptance { get; set; }
}
