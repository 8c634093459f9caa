// The shell steps rendered into an annual_daylight_DDS.sh colony run script: sky matrices via
// gendaymtx, daylight coefficient matrices via rfluxmtx / rcontrib, and the annual results via
// dctimestep and rmtxop.


namespace Radiance;

public static class RadianceDdsSteps
{
    /// <summary>Timestep-major Ill matrix summed over all sky patches (interior total).</summary>
    public const string AnnualTotalIll = "Rad/output/annual_total.ill";

    /// <summary>Timestep-major direct-only Ill matrix (interior direct block).</summary>
    public const string AnnualDirIll = "Rad/output/annual_dir.ill";

    /// <summary>Prefix of the progress marker lines the script echoes.</summary>
    public const string ProgressPrefix = "EDDY3D_PROGRESS ";

    /// <summary>
    /// A single chunk keeps the plain output name, so callers reading AnnualTotalIll work
    /// unchanged. Multiple chunks append _{chunk}.
    /// </summary>
    public static string AnnualTotalIllFor(int chunk, int chunkCount) => chunkCount > 1 ? $"Rad/output/annual_total_{chunk}.ill" : AnnualTotalIll;

    public static string AnnualDirIllFor(int chunk, int chunkCount) => chunkCount > 1 ? $"Rad/output/annual_dir_{chunk}.ill" : AnnualDirIll;

    private static string Suffix(int chunk, int chunkCount) => chunkCount > 1 ? $"_{chunk}" : "";

    private static string Progress(int percent) => $"echo \"{ProgressPrefix}{percent}\"";

    // Linear progress from 'from' up to 'to' across a loop.
    private static int Span(int index, int total, int from, int to) => total > 0 ? from + (to - from) * (index + 1) / total : to;

    // Double quote a shell path.
    private static string Q(string s) => '"' + s + '"';

    /// <summary>
    /// Returns the lines of the script in run order. Shell variables and background jobs link the
    /// lines, so none can be dropped or reordered alone. sensorCounts is used only when chunkCount
    /// &gt; 1, and falls back to sensorCount for chunks it does not cover.
    /// </summary>
    public static IReadOnlyList<string> Build(string epwPath, string weaName, int sensorCount, int procCount, string reinsrcCal, string reinhartCal,
                                              bool convertEpw = true, MrtQualityParameters? quality = null, bool reuseSkyMatrices = false,
                                              int chunkCount = 1, IReadOnlyList<int>? sensorCounts = null)
    {
        // procCount is the -n thread count in every rfluxmtx/rcontrib call.
        string procArg = procCount.ToString();
        // chunkCount > 1 splits the sensors into chunks: each chunk runs dc+dcd+dir with its own
        // matrices and output files.
        chunkCount = Math.Max(1, chunkCount);
        // With no quality given, the Standard MRT preset is used.
        MrtQualityParameters mrt = quality ?? MrtQualityPresets.For(MrtQuality.Standard);
        string ab = mrt.AmbientBounces.ToString();
        string ad = mrt.AmbientDivisions.ToString();
        string lw = mrt.LimitWeightFlag;
        string wea = "Rad/output/" + weaName + ".wea";
        string dirSmx = "Rad/output/" + weaName + ".smx";
        string difSmx = "Rad/output/" + weaName + "d.smx";

        List<string> steps =
        [
            "mkdir -p Rad/output",
        ];

        bool skyStarted = false;
        // reuseSkyMatrices skips epw2wea and gendaymtx entirely, so the .wea and .smx files from
        // an earlier run must already exist under Rad/output.
        if (!reuseSkyMatrices)
        {
            if (convertEpw)
            {
                steps.Add("epw2wea " + Q(epwPath) + " " + Q(wea));
            }

            // The three sky matrices are built in one background group while the octrees and
            // matrices below run. The last job started before the wait is the group, so its PID is
            // captured right after it.
            steps.Add(
                "{ "
                + $"gendaymtx -m 1 -O1 {Q(wea)} > {Q(dirSmx)}; "
                + $"gendaymtx -5 0.533 -d -m 4 -O1 {Q(wea)} > {Q("Rad/output/sunM4.smx")}; "
                + $"gendaymtx -m 1 -O1 -d {Q(wea)} > {Q(difSmx)}; "
                + "} &");
            steps.Add("EDDY3D_SKY_PID=$!");
            skyStarted = true;
        }

        steps.AddRange(new List<string>
        {
            "oconv " + Q("Rad/scene.rad") + " > " + Q("Rad/output/scene.oct"),
            "oconv " + Q("Rad/sceneBlack.rad") + " > " + Q("Rad/output/sceneBlack.oct"),
            "echo \"void light solar 0 0 3 1e6 1e6 1e6\" > " + Q("Rad/output/suns.rad"),
            "cnt 2305 | rcalc -e MF:4 -f " + Q(reinsrcCal) +
            " -e Rbin=recno -o 'solar source sun 0 0 4 ${Dx} ${Dy} ${Dz} 0.533' >> " + Q("Rad/output/suns.rad"),
            $"oconv {Q("Rad/sceneBlack.rad")} {Q("Rad/output/suns.rad")} > {Q("Rad/output/sceneBlackSuns.oct")}",
        });

        List<string> finalWaitPids = new();
        // When the sky job never started, it is marked as already waited, so no wait is issued on
        // an unset PID.
        bool skyWaited = !skyStarted;
        for (int i = 0; i < chunkCount; i++)
        {
            string sfx = Suffix(i, chunkCount);
            // Each chunk reads its own sensor file.
            string chunkPts = RadianceSensorChunks.SensorsFile(i, chunkCount);
            // Size each chunk's matrices with its own sensor count when one is given.
            int rows = chunkCount > 1 && sensorCounts is not null && i < sensorCounts.Count
                ? sensorCounts[i]
                : sensorCount;
            string rowsArg = rows.ToString();
            // The -y value must match the number of points in this chunk's sensor file, or the
            // matrix rows will not line up.
            steps.Add($"rfluxmtx -I+ -y {rowsArg} -lw {lw} -ab {ab} -ad {ad} -n {procArg} - {Q("Rad/skyglowr1.rad")} -i {Q("Rad/output/scene.oct")} < {Q(chunkPts)} > {Q("Rad/output/dc_r1" + sfx + ".mtx")}");
            // This is the same sky-patch matrix but against the black scene with -ab 1, giving the
            // direct-sky part. It is subtracted later so direct sun comes only from the sun
            // patches.
            steps.Add($"rfluxmtx -I+ -y {rowsArg} -lw {lw} -ab 1 -ad {ad} -n {procArg} - {Q("Rad/skyglowr1.rad")} -i {Q("Rad/output/sceneBlack.oct")} < {Q(chunkPts)} > {Q("Rad/output/dcd_r1" + sfx + ".mtx")}");
            steps.Add($"rcontrib -I+ -ab 1 -y {rowsArg} -n {procArg} -ad {mrt.SunAmbientDivisions} -lw {mrt.SunLimitWeightFlag} -dc 1 -dt 0 -dj 0 -faf -e MF:4 -f {Q(reinhartCal)} -b rbin -bn Nrbins -m solar {Q("Rad/output/sceneBlackSuns.oct")} < {Q(chunkPts)} > {Q("Rad/output/cdsDDS" + sfx + ".mtx")}");

            // The sky-matrix background job is waited once — at the first dctimestep that
            // consumes the .smx matrices.
            if (!skyWaited)
            {
                // Placed after the chunk's matrix calculations and before its dctimestep calls, so
                // the first chunk overlaps its matrix work with sky generation.
                steps.Add("wait $EDDY3D_SKY_PID");
                skyWaited = true;
            }

            (string pid, string mx, string sky, string outIll)[] chains =
            [
                ("EDDY3D_DC" + sfx, "Rad/output/dc_r1" + sfx + ".mtx", dirSmx, "Rad/output/annualR_dc" + sfx + ".ill"),
                ("EDDY3D_DCD" + sfx, "Rad/output/dcd_r1" + sfx + ".mtx", difSmx, "Rad/output/annualR_dcd" + sfx + ".ill"),
                ("EDDY3D_DIR" + sfx, "Rad/output/cdsDDS" + sfx + ".mtx", "Rad/output/sunM4.smx", AnnualDirIllFor(i, chunkCount)),
            ];
            foreach ((string pid, string mx, string sky, string outIll) in chains)
            {
                // Converts RGB to a single value using the 0.265/0.670/0.065 weights, and
                // transposes so the file is timestep-major. Each chain is backgrounded and its PID
                // stored.
                steps.Add($"dctimestep {Q(mx)} {Q(sky)} | rmtxop -fa -t -c 0.265 0.670 0.065 - > {Q(outIll)} &");
                steps.Add($"{pid}_PID=$!");
                finalWaitPids.Add($"{pid}_PID");
            }
            // All three chains of a chunk run in the background.
            steps.Add(Progress(Span(i, chunkCount, 8, 60)));
        }

        // Wait in PID order across chunks, then sum total = dc - dcd + dir per chunk. For
        // chunkCount == 1 the outputs keep the plain annual_total.ill / annual_dir.ill names.
        for (int k = 0; k < finalWaitPids.Count; k++)
        {
            // Every background chain must finish before the combination step reads its .ill files.
            // Waiting in PID order also lets progress advance step by step from 60 to 95.
            steps.Add($"wait ${finalWaitPids[k]}");
            steps.Add(Progress(Span(k, finalWaitPids.Count, 60, 95)));
        }
        for (int chunk = 0; chunk < chunkCount; chunk++)
        {
            string sfx = Suffix(chunk, chunkCount);
            // The total is dc − dcd + dir. dcd removes the direct sky part already inside dc, and
            // dir adds it back from the finer sun patches.
            steps.Add($"rmtxop {Q("Rad/output/annualR_dc" + sfx + ".ill")} + -s -1 {Q("Rad/output/annualR_dcd" + sfx + ".ill")} + {Q(AnnualDirIllFor(chunk, chunkCount))} > {Q(AnnualTotalIllFor(chunk, chunkCount))}");
        }

        steps.Add(Progress(100));
        return steps;
    }
}
