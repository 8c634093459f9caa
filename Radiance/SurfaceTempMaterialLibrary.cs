/*
 * Builds the predefined wall, roof and ground assemblies by name. The layer presets carry zero
 * thickness, and Get copies each one with WithThickness into an assembly's layer list. Every call
 * to Get builds a new assembly, but the solver caches by a key derived from the layer and film
 * values, so repeated lookups of one name still reuse the same cached transfer function. Unknown
 * names throw an exception that lists the entries of Names.
 */
namespace Radiance;

/// <summary>
/// Built-in SurfaceTemp assemblies.
///
/// Each assembly lists its layers from the inside (the room side, or the deep ground) to the
/// exposed outside surface, the order SurfaceTempAdmittanceSolver.TotalMatrix multiplies them in
/// after R_si.
/// </summary>
public static class SurfaceTempMaterialLibrary
{
    // Common thermal constants (m^2 K / W).
    private const double RSiWall = 0.13;
    /// <summary>
    /// Ground assemblies have deep soil as their inner boundary, so there is no inner surface film.
    /// With R_si = 0, TotalMatrix starts from the identity matrix and SteadyStateU adds nothing for
    /// the inside.
    /// </summary>
    private const double RSiGround = 0.0;
    /// <summary>
    /// Shared by every assembly. It enters the transfer function 1/(1 + M11·R_so/M12) and the
    /// steady-state level tMean − U·(tMean − tInternal)·R_so.
    /// </summary>
    private const double RSo = 0.04;

    // ------------------------------------------------------------------
    // Reusable layer presets (no thicknesses; callers set them via WithThickness).
    // ------------------------------------------------------------------
    private static readonly SurfaceTempLayer Concrete = new(0.0, conductivity: 1.13, density: 2000.0, specificHeat: 1000.0);
    /// <summary>
    /// Conductivity is in W/(m·K), density in kg/m³ and specific heat in J/(kg·K). Diffusivity
    /// λ/(ρ·c) for this layer is 1.4/(2100·840) ≈ 7.9e-7 m²/s.
    /// </summary>
    private static readonly SurfaceTempLayer CastConcrete = new(0.0, conductivity: 1.4, density: 2100.0, specificHeat: 840.0);
    private static readonly SurfaceTempLayer ConcreteBlock = new(0.0, conductivity: 0.51, density: 1400.0, specificHeat: 1000.0);
    private static readonly SurfaceTempLayer Brick = new(0.0, conductivity: 0.84, density: 1700.0, specificHeat: 800.0);
    private static readonly SurfaceTempLayer DensePlaster = new(0.0, conductivity: 0.50, density: 1300.0, specificHeat: 1000.0);
    /// <summary>
    /// At 35 mm this layer alone adds 0.035/0.025 = 1.4 m²K/W. That is the largest single term in
    /// the roof's series resistance.
    /// </summary>
    private static readonly SurfaceTempLayer PolyurethaneInsulation = new(0.0, conductivity: 0.025, density: 30.0, specificHeat: 1400.0);
    private static readonly SurfaceTempLayer Screed = new(0.0, conductivity: 0.41, density: 1200.0, specificHeat: 840.0);
    private static readonly SurfaceTempLayer SoilSubsoil = new(0.0, conductivity: 1.5, density: 1900.0, specificHeat: 1000.0);
    private static readonly SurfaceTempLayer SoilTopsoil = new(0.0, conductivity: 0.8, density: 1300.0, specificHeat: 1000.0);
    private static readonly SurfaceTempLayer Sod = new(0.0, conductivity: 0.3, density: 800.0, specificHeat: 1800.0);
    private static readonly SurfaceTempLayer Sand = new(0.0, conductivity: 1.740, density: 1700.0, specificHeat: 800.0);
    /// <summary>
    /// The gap is treated as a solid conductive layer. At 25 mm it contributes 0.025/0.18 ≈ 0.139
    /// m²K/W.
    /// </summary>
    private static readonly SurfaceTempLayer AirGap25Mm = new(0.0, conductivity: 0.18, density: 1.2, specificHeat: 1000.0);
    private static readonly SurfaceTempLayer WaterproofMembrane = new(0.0, conductivity: 0.23, density: 1100.0, specificHeat: 1000.0);

    /// <summary>Copy a layer preset with the given thickness.</summary>
    private static SurfaceTempLayer WithThickness(SurfaceTempLayer layer, double thickness)
        => new(thickness, layer.Conductivity, layer.Density, layer.SpecificHeat);

    /// <summary>
    /// Look up a built-in assembly by name. Layers are listed from the inside (or the deep
    /// ground) to the outside surface.
    /// </summary>
    public static SurfaceTempAssembly Get(string name)
    {
        // Matching is exact and case-sensitive. A new case must also be added to Names, or the
        // error message will not list it.
        switch (name)
        {
            // ---------- Ground (Floor) Assemblies ----------
            case "concrete_ground":
                // Series resistance is 0 + 1.0/1.5 + 0.2/1.13 + 0.04 ≈ 0.884 m²K/W, so U ≈ 1.13
                // W/(m²K).
                return new SurfaceTempAssembly
                {
                    Name = name,
                    RSi = RSiGround,
                    RSo = RSo,
                    Absorptivity = 0.65,
                    Layers = new[]
                    {
                        WithThickness(SoilSubsoil, 1.000),
                        WithThickness(Concrete, 0.200),
                    },
                };

            case "brick_ground":
                // R ≈ 0.667 + 0.100/1.74 + 0.065/0.84 + 0.04 ≈ 0.842 m²K/W.
                return new SurfaceTempAssembly
                {
                    Name = name,
                    RSi = RSiGround,
                    RSo = RSo,
                    Absorptivity = 0.70,
                    Layers = new[]
                    {
                        WithThickness(SoilSubsoil, 1.000),
                        WithThickness(Sand, 0.100),
                        WithThickness(Brick, 0.065),
                    },
                };

            case "grass_ground":
                // R ≈ 0.667 + 0.3/0.8 + 0.05/0.3 + 0.04 ≈ 1.248 m²K/W, the highest of the ground
                // assemblies.
                return new SurfaceTempAssembly
                {
                    Name = name,
                    RSi = RSiGround,
                    RSo = RSo,
                    Absorptivity = 0.75,
                    Layers = new[]
                    {
                        WithThickness(SoilSubsoil, 1.000),
                        WithThickness(SoilTopsoil, 0.300),
                        WithThickness(Sod, 0.050),
                    },
                };

            // ---------- Wall Assemblies ----------
            case "brick_wall":
                // R ≈ 0.13 + 0.026 + 0.294 + 0.139 + 0.121 + 0.04 ≈ 0.750 m²K/W, so U ≈ 1.33
                // W/(m²K).
                return new SurfaceTempAssembly
                {
                    Name = name,
                    RSi = RSiWall,
                    RSo = RSo,
                    Absorptivity = 0.70,
                    Layers = new[]
                    {
                        WithThickness(DensePlaster, 0.013),
                        WithThickness(ConcreteBlock, 0.150),
                        WithThickness(AirGap25Mm, 0.025),
                        WithThickness(Brick, 0.102),
                    },
                };

            // ---------- Roof Assemblies ----------
            case "concrete_roof":
                // R ≈ 0.13 + 0.026 + 0.107 + 1.4 + 0.037 + 0.004 + 0.04 ≈ 1.744 m²K/W, so U ≈ 0.57
                // W/(m²K).
                return new SurfaceTempAssembly
                {
                    Name = name,
                    RSi = RSiWall,
                    RSo = RSo,
                    Absorptivity = 0.85,
                    Layers = new[]
                    {
                        WithThickness(DensePlaster, 0.013),
                        WithThickness(CastConcrete, 0.150),
                        WithThickness(PolyurethaneInsulation, 0.035),
                        WithThickness(Screed, 0.015),
                        WithThickness(WaterproofMembrane, 0.001),
                    },
                };

            default:
                // Names is filled by the type's static initializer before Get can run, so it is
                // never null here even though it is declared later in the file.
                throw new ArgumentException(
                    $"Unknown SurfaceTemp assembly '{name}'. Expected one of: " +
                    string.Join(", ", Names) + ".");
        }
    }

    /// <summary>All known assembly names, in display order.</summary>
    public static readonly IReadOnlyList<string> Names = new[]
    {
        "concrete_ground",
        "brick_ground",
        "grass_ground",
        "brick_wall",
        "concrete_roof",
    };
}
