/*
 * Distributes per-hour illuminance matrices onto probes, where row h is an hour and column i is
 * the sensor matched to probe i. The solar MRT gain is derived once for the whole matrix, then
 * each probe receives its own hourly total, direct and gain series.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Radiance
{
    public static class DdsResultMapper
    {
        public static void Map( IReadOnlyList<RadProbe> probes, float[][] totalIll, float[][] dirIll, IReadOnlyList<double> solarElevation )
        {
            int hours = totalIll.Length;
            if ( hours == 0 || dirIll.Length == 0 ) throw new InvalidOperationException( "Radiance DDS returned empty illuminance matrices — check the Radiance log in Rad/output." );
            // The sensor count is taken from the first row of each matrix only, and the smaller of
            // the two is used for the probe-count check.
            int sensors = Math.Min( totalIll[0].Length, dirIll[0].Length );
            if ( sensors < probes.Count ) throw new InvalidOperationException(
                $"Radiance DDS returned {sensors} sensor columns but {probes.Count} probes were mapped — " +
                $"the sensors.pts written for the run does not match the current probes. " +
                $"Delete the mrt/Rad folder and re-run so scene, sensors and results regenerate together." );
            float[][] dMrt = SolarGain.ComputeStanding( solarElevation, totalIll, dirIll );

            // Each parallel iteration allocates and fills only its own probe's arrays, so no
            // synchronisation is needed. If a row is shorter than column i, that hour stays 0 for
            // the probe.
            Parallel.For( 0, probes.Count, i => { var p=probes[i]; p.TotalRad=new float[hours]; p.DirRad=new float[hours]; p.SolarGain_dMRT=new float[hours];
                for(int h=0;h<hours;h++){ if(i<totalIll[h].Length) p.TotalRad[h]=totalIll[h][i]; if(i<dirIll[h].Length) p.DirRad[h]=dirIll[h][i]; if(i<dMrt[h].Length) p.SolarGain_dMRT[h]=dMrt[h][i]; }} );
        }
    }
}
