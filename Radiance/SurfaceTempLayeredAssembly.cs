using System;
using System.Collections.Generic;

// Multi-layer construction assemblies.
//
// SurfaceTempAssembly — the layer description itself. Like RadianceAssets, pure
// logic: no I/O, no dependency on the computation itself.

namespace Radiance
{
    /// <summary>
    /// One layer of a layered assembly.
    /// </summary>
    public readonly struct SurfaceTempLayer
    {
        public double Thickness { get; }      // m, normal to the plane
        public double Conductivity { get; }   // λ, W/(m·K)
        public double Density { get; }        // ρ, kg/m³
        public double SpecificHeat { get; }   // c, J/(kg·K)

        /// <summary>
        /// No range checks: zero or negative values are stored as given.
        /// </summary>
        public SurfaceTempLayer(double thickness, double conductivity, double density, double specificHeat)
        {
            Thickness = thickness;
            Conductivity = conductivity;
            Density = density;
            SpecificHeat = specificHeat;
        }

        /// <summary>
        /// "0.###" drops trailing zeros, so a 0.240 m layer prints as "0.24m".
        /// </summary>
        public override string ToString()
            => $"{Thickness:0.###}m  λ={Conductivity:0.###} W/m·K  ρ={Density:0.#} kg/m³  c={SpecificHeat:0.#} J/kg·K";
    }

    /// <summary>
    /// A building-element construction as an ordered stack of layers.
    /// </summary>
    public sealed class SurfaceTempAssembly
    {
        public string Name { get; set; }

        /// <summary>The layers, in order.</summary>
        public IReadOnlyList<SurfaceTempLayer> Layers { get; set; }

        /// <summary>Interior surface resistance R_si, m²·K/W.</summary>
        public double RSi { get; set; }

        /// <summary>Exterior surface resistance R_so, m²·K/W.</summary>
        public double RSo { get; set; }

        /// <summary>Absorption factor α of the exterior surface.</summary>
        public double Absorptivity { get; set; }

        public override string ToString()
        {
            // A header line with the surface values, then one indented line per layer tagged with
            // its index.
            var lines = new List<string>
            {
                $"{Name}  (R_si={RSi:0.###}, R_so={RSo:0.###}, α={Absorptivity:0.###})"
            };
            // Layers must be set before ToString; a null list fails here.
            for (int i = 0; i < Layers.Count; i++)
                lines.Add($"  [{i}] {Layers[i]}");
            // Environment.NewLine, so the lines follow the platform's line endings.
            return string.Join(Environment.NewLine, lines);
        }
    }
}
