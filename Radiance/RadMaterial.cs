/*
 * Holds optional material data for a surface as init-only nullable values, where null means the
 * value was not supplied.
 */
namespace Radiance
{
    public sealed class RadMaterial
    {
        public double? Reflectance { get; init; }
        public double? Emissivity { get; init; }
        /// <summary>
        /// When not blank, this takes priority over Reflectance and is written verbatim as a
        /// Radiance definition. Its third whitespace-separated word is used as the material name.
        /// </summary>
        public string? RadianceMaterial { get; init; }
        public double? Thickness { get; init; }
        public double? Conductivity { get; init; }
        public double? Density { get; init; }
        public double? SpecificHeat { get; init; }
        public double? ThermalAbsorptance { get; init; }
        public double? SolarAbsorptance { get; init; }
        public double? VisibleAbsorptance { get; init; }
        public double? HeightOfPlants { get; init; }
        public double? LeafAreaIndex { get; init; }
        public double? LeafReflectivity { get; init; }
        public double? LeafEmissivity { get; init; }
        public double? MinStomatalResistance { get; init; }
    }
}
