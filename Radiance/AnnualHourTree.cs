using System;

namespace Radiance
{
    /// <summary>
    /// Per-hour branches of an annual simulation result. <see cref="SelectHourBranches"/> projects the
    /// selected hours of every location into one branch per hour, processing the hours in tiles so a
    /// location's source row is reused for every hour of the tile.
    /// </summary>
    public static class AnnualHourTree
    {
        /// <summary>Selected hours per tile.</summary>
        private const int TileHours = 64;

        /// <summary>The build runs serially below this work count (locations × selected hours).</summary>
        private const long ParallelThreshold = 200000L;

        /// <summary>
        /// Builds one branch per selected hour, each holding the projected value of every location at
        /// that hour. Tiles of hours are processed in parallel at or above <see cref="ParallelThreshold"/>
        /// and in a plain loop below it.
        /// </summary>
        /// <typeparam name="TValue">Source element type.</typeparam>
        /// <typeparam name="T">Projected branch value type.</typeparam>
        public static T[][] SelectHourBranches<TValue, T>(
            TValue[][] annual,
            int[] hourIndices,
            Func<TValue, T> project)
        {
            if (annual == null) throw new ArgumentNullException(nameof(annual));
            if (hourIndices == null) throw new ArgumentNullException(nameof(hourIndices));
            if (project == null) throw new ArgumentNullException(nameof(project));

            int nLoc = annual.Length;
            int nHrs = hourIndices.Length;
            var branches = new T[nHrs][];
            for (int h = 0; h < nHrs; h++)
                branches[h] = new T[nLoc];

            // This is ceiling division. 130 hours give 3 tiles of 64, 64 and 2 hours.
            int tiles = (nHrs + TileHours - 1) / TileHours;

            // The product is taken in long, so large location-by-hour counts cannot overflow int.
            if ((long)nLoc * nHrs >= ParallelThreshold)
            {
                // Each tile writes to its own set of branches, so parallel tiles never write to
                // the same slot.
                System.Threading.Tasks.Parallel.For(0, tiles, tile => SelectTile(tile));
            }
            else
            {
                for (int tile = 0; tile < tiles; tile++)
                    SelectTile(tile);
            }

            return branches;

            void SelectTile(int tile)
            {
                int h0 = tile * TileHours;
                int h1 = Math.Min(h0 + TileHours, nHrs);
                for (int loc = 0; loc < nLoc; loc++)
                {
                    TValue[] row = annual[loc];
                    for (int h = h0; h < h1; h++)
                        branches[h][loc] = project(row[hourIndices[h]]);
                }
            }
        }
    }
}
