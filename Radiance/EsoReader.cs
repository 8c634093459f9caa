using System.Globalization;

namespace Radiance;

/// <summary>One hourly output variable of an EnergyPlus run.</summary>
public class EsoResult
{
    /// <summary>Key of the variable: the surface or zone name.</summary>
    public string Zone { get; set; }
    /// <summary>Variable name without its unit.</summary>
    public string Tag { get; set; }
    /// <summary>Values in hour order.</summary>
    public List<double> Values { get; set; } = new();

    public float[] ToFloatArray() => Values.Select(v => (float)v).ToArray();
}

/// <summary>
/// Reads an EnergyPlus <c>.eso</c> file: the data dictionary up to "End of Data Dictionary",
/// then the records up to "End of Data".
/// </summary>
public static class EsoReader
{
    public static List<EsoResult> LoadEsoFile(string esoPath)
    {
        var byId = new Dictionary<string, EsoResult>();
        var results = new List<EsoResult>();
        bool inData = false;
        foreach (string raw in File.ReadLines(esoPath))
        {
            string line = raw.Trim();
            if (!inData)
            {
                if (line.StartsWith("End of Data Dictionary", StringComparison.OrdinalIgnoreCase)) { inData = true; continue; }
                // Report variables: "id,count,key,Variable Name [unit] !Hourly".
                int bang = line.IndexOf('!');
                if (bang < 0 || !line[(bang + 1)..].Trim().StartsWith("Hourly", StringComparison.OrdinalIgnoreCase)) continue;
                string[] f = line[..bang].Split(',');
                if (f.Length < 4) continue;
                string name = f[3];
                int unit = name.IndexOf('[');
                var result = new EsoResult { Zone = f[2].Trim(), Tag = (unit >= 0 ? name[..unit] : name).Trim() };
                byId[f[0].Trim()] = result;
                results.Add(result);
                continue;
            }

            if (line.StartsWith("End of Data", StringComparison.OrdinalIgnoreCase)) break;
            int comma = line.IndexOf(',');
            if (comma < 0 || !byId.TryGetValue(line[..comma], out var series)) continue;
            string value = line[(comma + 1)..].Split(',')[0];
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                series.Values.Add(v);
        }
        return results;
    }
}
