/*
 * Reads an EPW weather file and writes a WEA file: a six-line header built from the LOCATION
 * record, then one line per hourly record with month, day, hour, direct normal and diffuse
 * horizontal irradiance.
 */
using System.Globalization;

namespace Radiance;

/// <summary>
/// Converts EnergyPlus Weather (.epw) files into Radiance/Daysim Weather Format (.wea).
/// </summary>
public static class EpwWeaConverter
{
    public static void Convert(string epwPath, string weaPath)
    {
        using var reader = new StreamReader(epwPath);

        // Line 0: LOCATION,Name,State,Country,Source,WMO,Latitude,Longitude,TimeZone,Elevation
        string locLine = reader.ReadLine() ?? throw new InvalidDataException($"EPW is empty: {epwPath}");
        var locTokens = locLine.Split(',');
        // Only the first ten fields are used; a shorter or differently named first line is
        // rejected before any output is written.
        if (locTokens.Length < 10 || !locTokens[0].Trim().Equals("LOCATION", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"EPW LOCATION header not found: {epwPath}");

        string city = locTokens[1].Trim().Replace(' ', '_');
        string state = locTokens[3].Trim().Replace(' ', '_');
        double lat  = double.Parse(locTokens[6], CultureInfo.InvariantCulture);
        double lon  = double.Parse(locTokens[7], CultureInfo.InvariantCulture);
        double gmt  = double.Parse(locTokens[8], CultureInfo.InvariantCulture);
        double elev = double.Parse(locTokens[9], CultureInfo.InvariantCulture);

        // Skip DESIGN CONDITIONS, TYPICAL/EXTREME PERIODS, GROUND TEMPERATURES, HOLIDAYS/DAYLIGHT, COMMENTS x2
        for (int i = 0; i < 7; i++)
            reader.ReadLine();

        var ci = CultureInfo.InvariantCulture;
        var sb = new System.Text.StringBuilder();
        sb.Append($"place {city}_{state}\n");
        sb.Append($"latitude {lat.ToString(ci)}\n");
        // Longitude and time zone change sign, and the time zone becomes degrees: an EPW offset of
        // -5 hours is written as 75.
        sb.Append($"longitude {(-lon).ToString(ci)}\n");
        sb.Append($"time_zone {(-15.0 * gmt).ToString(ci)}\n");
        sb.Append($"site_elevation {elev.ToString(ci)}\n");
        sb.Append("weather_data_file_units 1\n");

        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var hourData = line.Split(',');
            // Shorter records are skipped; fields 14 and 15 are copied unparsed as trimmed text.
            if (hourData.Length < 16) continue;

            int month = int.Parse(hourData[1], ci);
            int day   = int.Parse(hourData[2], ci);
            int hour  = int.Parse(hourData[3], ci);
            string dni = hourData[14].Trim();
            string dhi = hourData[15].Trim();

            // The hour moves back by half, so EPW hour 1 is written as 0.500 and hour 24 as
            // 23.500.
            sb.Append(ci, $"{month} {day} {hour - 0.5:0.000} {dni} {dhi}\n");
        }

        // The output is built in memory and written once, so a parse failure partway through
        // writes no new WEA file.
        File.WriteAllText(weaPath, sb.ToString());
    }
}
