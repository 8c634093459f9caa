/*
 * Settable data holders: a probe with its UTCI array and three doubles that stay NaN unless set,
 * and output options with a base name and a per-file row limit defaulting to 2,000,000.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Radiance;

public sealed class MrtDatasetProbe
{
    public RadProbe Probe { get; set; }
    public float[] Utci { get; set; }
    public double Sdf { get; set; } = double.NaN;
    public double BuildingHeight { get; set; } = double.NaN;
    public double ZRelative { get; set; } = double.NaN;
}

public sealed class MrtDatasetOptions
{
    public string OutputDirectory { get; set; }
    public string BaseName { get; set; } = "mrt_dataset";
    public int MaxRowsPerFile { get; set; } = 2000000;
}
