using System;
using System.Collections.Generic;
using System.Linq;

namespace Radiance;

/// <summary>
/// Attaches parsed EnergyPlus <c>eplusout.eso</c> surface temperatures onto polygons by matching
/// surface name, so the interior MRT calculation works with real per-hour temperatures.
/// <para>
/// The key is the EnergyPlus surface name carried as <see cref="RadPolygon.SurfaceName"/>, matched
/// case-insensitively against the zone name of each eso series.
/// </para>
/// </summary>
public static class EsoResultMapper
{
    /// <summary>EnergyPlus output-variable name of the surface outward-face temperature (°C).</summary>
    public const string SurfaceTempTag = "Surface Outside Face Temperature";

    /// <summary>
    /// Set <see cref="RadPolygon.SurfaceTemperature"/> on every polygon that has an EnergyPlus series for its
    /// <see cref="RadPolygon.SurfaceName"/>.
    /// </summary>
    /// <param name="polys">Polygons to attach temperatures to.</param>
    /// <param name="esoResults">Parsed eso series.</param>
    /// <param name="tag">
    /// Output variable to draw from, or <c>null</c> to match <b>any</b> series for the surface. When no series
    /// carries the tag, every series is used.
    /// </param>
    /// <returns>The number of polygons that received a temperature.</returns>
    public static int Map(IReadOnlyList<RadPolygon> polys, IReadOnlyList<EsoResult> esoResults,
                          string? tag = SurfaceTempTag)
    {
        // Null inputs leave every polygon untouched and report 0.
        if (polys == null || esoResults == null) return 0;

        // Series with the requested tag; when none carries it, fall back to every usable series.
        var cand = esoResults
            .Where(r => r != null && !string.IsNullOrEmpty(r.Zone) && r.Values.Count > 0)
            .Where(r => tag == null || string.Equals(r.Tag, tag, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // When no series carries the tag, fall back to every usable series rather than mapping
        // nothing. With a null tag the first filter already kept all of them.
        if (cand.Count == 0)
            cand = esoResults.Where(r => r != null && !string.IsNullOrEmpty(r.Zone) && r.Values.Count > 0).ToList();
        // The lookup keeps duplicate zone names and returns an empty sequence for a name it lacks.
        var byName = cand.ToLookup(r => r.Zone, StringComparer.OrdinalIgnoreCase);
        int mapped = 0;

        foreach (var poly in polys)
        {
            if (poly == null) continue;
            // Only Radiance-simulated polygons with a surface name are assigned; all others keep
            // their current temperature.
            if (poly.SimulationType != SimulationType.Simulated || string.IsNullOrEmpty(poly.SurfaceName)) continue;

            // If several series share a surface name, the first in esoResults order wins.
            var es  = byName[poly.SurfaceName].FirstOrDefault();
            if (es == null) continue;
            poly.SurfaceTemperature = es.ToFloatArray();
            mapped++;
        }
        return mapped;
    }
}
