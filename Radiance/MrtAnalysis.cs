/*
 * Computes hourly mean radiant temperature for a set of probes from tagged surfaces and weather
 * data. Run merges every surface's radiation polygons and occlusion mesh, adds a sky dome, and
 * computes occlusion-tested view factors from the probes to the polygons. Shortwave then comes
 * either from a Radiance DDS run, whose chunked irradiance files are read back and mapped onto the
 * probes, or from a direct raycast with monthly sun vectors. Surface temperatures can come from an
 * EnergyPlus model built from the most visible polygons. After that, longwave MRT is worked out
 * from those temperatures, a sky temperature model and air temperature, then combined with
 * shortwave into total MRT. The probe list is passed to each stage in turn, and Run returns only
 * the sky-dome mesh.
 */
using MetaFOAM;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Radiance.Properties;

namespace Radiance
{
    /// <summary>A surface tagged with its radiation role. <see cref="Polys"/> are the
    /// planar radiation polygons ingested from geometry; <see cref="OcclusionMesh"/> is the
    /// mesh used for ray shadowing (null when the surface never occludes).</summary>
    public class MrtSurface
    {
        public MrtSurface(List<RadPolygon> polys, Mesh occlusionMesh, RadiationSurfaceType type)
        {
            Polys = polys;
            OcclusionMesh = occlusionMesh;
            Type = type;
        }

        public List<RadPolygon> Polys { get; }
        public Mesh OcclusionMesh { get; }
        public RadiationSurfaceType Type { get; }
        /// <summary>Optional per-surface material.</summary>
        public RadMaterial Material { get; set; }
    }

    /// <summary>The mean-radiant-temperature solve itself: geometry assembly +
    /// sky-dome generation + view factors + shortwave radiation + the optional
    /// EnergyPlus surface-temperature run + sky temperature + longwave and total
    /// MRT over all 8760 h. No Grasshopper/GUI dependency.</summary>
    public static class MrtAnalysis
    {
        /// <summary><param name="workDir">Folder for the engine runs
        /// (Ep/ subfolder) — required when <paramref name="settings"/> requests EnergyPlus.</param>
        /// <param name="epwPath">The weather file the engines should use.</param></summary>
        public static Mesh Run(IReadOnlyList<MrtSurface> surfaces, IReadOnlyList<RadProbe> probes,
            Weather weather, MrtSettings settings, string workDir = null, string epwPath = null,
            CancellationToken ct = default)
        {
            // Stages take start and end percentages of one 0-100 progress bar, and the ranges used
            // below follow each other without gaps up to Finish.
            var log = new MrtRunLog();

            // 0-3%: assemble the radiation polygon set + the occluding mesh
            log.Stage("Assembling geometry", 0, 3);
            // Polygons keep the order of the input surfaces; a surface without an occlusion mesh
            // adds polygons but casts no shadow.
            var occlusionMesh = new Mesh();
            var polys = new List<RadPolygon>();
            foreach (var s in surfaces)
            {
                polys.AddRange(s.Polys);
                if (s.OcclusionMesh != null) occlusionMesh.Append(s.OcclusionMesh);
            }
            log.Detail($"{surfaces.Count:N0} surface(s) -> {polys.Count:N0} radiation polygons");
            log.Detail($"occlusion mesh {occlusionMesh.Faces.Count:N0} faces; {probes.Count:N0} probes");

            log.Stage($"Building sky dome (subdivision {settings.SkyDomeSubdivisions})", 3, 6);
            // Sky patches are appended after all surface polygons, so surface polygons keep the
            // lower indices in the list the solvers receive.
            var (skyPolys, skyMesh) = RadIngest.BuildSkyDome(occlusionMesh, settings.SkyDomeSubdivisions);
            polys.AddRange(skyPolys);
            log.Detail($"{skyPolys.Count:N0} sky patches -> {polys.Count:N0} polygons in the model");

            // The tester is built from the merged surface meshes only; the returned sky mesh is
            // not appended to it.
            var occlusion = new RhinoOcclusionTester(occlusionMesh);
            log.Stage("Computing view factors", 6, 35);
            log.Detail($"{probes.Count:N0} probes x {polys.Count:N0} polygons, occlusion-tested");
            ct.ThrowIfCancellationRequested();
            var solver = new ViewFactorSolver(probes, polys);
            // The callback turns the probe count into a fraction: for example 50 of 200 probes
            // gives 0.25, and Math.Max(1, total) keeps a run with no probes from dividing by zero.
            solver.BuildVFToProbes(occlusion, ct,
                (done, total) =>
                {
                    log.Advance(6, (double)done / Math.Max(1, total));
                    log.Detail($"{done:N0}/{total:N0} probes ({(double)done / Math.Max(1, total):P0})");
                });

            // 35-38%: per-polygon view factors aggregated per surface type
            log.Detail("aggregating per-polygon visibility");
            log.Stage("Computing per-material view factors", 35, 38);
            // Aggregation reads the per-polygon view factors just built, so it has to come after
            // BuildVFToProbes.
            solver.BuildVFToProbesByMaterial();
            log.Detail("surface types in model: " + string.Join(", ", solver.UniqueSurfaceTypesInModel));

            ct.ThrowIfCancellationRequested();

            // Only one shortwave path runs: the Radiance route needs a work folder and an existing
            // EPW and throws without them, while the raycast route needs only the weather data and
            // the occlusion tester.
            if (settings.ComputeReflectionsAndDiffuseRadiation)
            {
                // Radiance DDS with reflections and diffuse radiation
                log.Stage("Computing shortwave radiation (Radiance DDS)", 38, 70);
                RunRadianceDdsShortwave(surfaces, probes, weather, workDir, epwPath, settings, log, ct);
            }
            else
            {
                // direct raycast fallback: no reflections/diffuse
                log.Stage("Computing shortwave radiation (direct raycast, no reflections)", 38, 70);
                log.Detail("monthly representative sun vectors; Radiance reflections are off");
                // Monthly representative sun vectors derived from the weather file's solar
                // elevation and azimuth are used here instead of hourly sun positions.
                var sunVectors = new SolarGeometry().GetMonthlyRepresentativeSunVectors(
                    weather.SolarElevation, weather.SolarAzi, 3.0);
                MrtSolver.ComputeDirectShortwave(probes, sunVectors, weather.SolarElevation,
                    weather.DirectNormalRadiation, weather.DiffuseHorizontalRadiation, occlusion);
            }

            ct.ThrowIfCancellationRequested();
            // The EnergyPlus step receives the full polygon list, sky patches included, and maps
            // the surface temperatures it gets onto those polygons for the longwave step.
            if (settings.ComputeSurfaceTemperatureEnergyPlus)
            {
                log.Stage("Computing surface temperatures (EnergyPlus)", 70, 82);
                RunEnergyPlusThermal(surfaces, polys, settings, workDir, epwPath, log, ct);
            }
            else
            {
                log.Stage("Surface temperatures", 70, 82);
                log.Detail("EnergyPlus is off — longwave will use ambient air temperature");
            }

            ct.ThrowIfCancellationRequested();
            log.Stage("Computing longwave MRT", 82, 92);
            var skyModel = new SkyTemperatureModel(weather.DewPointTemp, weather.DryBulbTemp,
                weather.OpaqSkyCover, weather.RelativeHumidity, true);
            log.Detail("sky temperature: Clark-Allen from dew point, dry bulb and opaque sky cover");

            // Longwave runs after the surface temperature step so it can use any temperatures
            // mapped onto the polygons, with the hourly dry-bulb air temperature passed alongside.
            MrtSolver.ComputeLongWaveMrt(probes, polys, skyModel.Temperature, weather.DryBulbTemp);
            log.Stage("Computing total MRT", 92, 100);
            // Total MRT is computed last, once both the shortwave and longwave results have been
            // produced for the probes.
            MrtSolver.ComputeMrtTotal(probes);
            log.Detail($"{probes.Count:N0} probes x 8760 h");
            log.Finish();
            return skyMesh;
        }

        /// <summary>Forwards an engine stdout line: the EDDY3D_PROGRESS contract is
        /// remapped onto the run bar inside <paramref name="stageFrom"/>–<paramref name="stageTo"/>
        /// and progress lines are dropped as text; any other line passes through.</summary>
        private static void ForwardEngineOutput(string line, int stageFrom, int stageTo)
        {
            if (line == null) return;
            const string tag = RadianceDdsSteps.ProgressPrefix;
            // The number after the prefix is parsed with the invariant culture, so 42.5 parses the
            // same way on any machine locale; a line whose remainder does not parse is printed as
            // plain text.
            if (line.StartsWith(tag, StringComparison.Ordinal) &&
                double.TryParse(line.AsSpan(tag.Length), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var pct))
            {
                // Maps the engine's 0-100 onto the stage range: with 38 to 70, a report of 50
                // gives 38 + 32 * 0.5 = 54, and a report of 150 is clamped to 100, giving 70.
                double mapped = stageFrom + (stageTo - stageFrom) * Math.Clamp(pct, 0, 100) / 100.0;
                // The doubled braces print literal braces, so the line reads {%} 54, with the
                // mapped value truncated to an int.
                Console.WriteLine($"{{%}} {(int)mapped}");
                return;
            }
            Console.WriteLine(line);
        }

        private static void RunRadianceDdsShortwave(
            IReadOnlyList<MrtSurface> surfaces,
            IReadOnlyList<RadProbe> probes,
            Weather weather,
            string workDir,
            string epwPath,
            MrtSettings settings,
            MrtRunLog log,
            CancellationToken ct = default)
        {
            bool useDocker = settings.UseDockerEngines;

            // Both preconditions are checked before anything is written, so a missing work folder
            // or EPW fails fast with a message.
            if (string.IsNullOrWhiteSpace(workDir))
            {
                throw new InvalidOperationException("Radiance reflections/diffuse radiation is enabled but no work folder was supplied.");
            }
            if (string.IsNullOrWhiteSpace(epwPath) || !File.Exists(epwPath))
            {
                throw new InvalidOperationException("Radiance reflections/diffuse radiation is enabled but the EPW was not found: " + epwPath);
            }

            // Scene and sensors are written to mrt/Rad.
            string baseDir = Path.Combine(workDir, "mrt");
            string sceneDir = Path.Combine(baseDir, "Rad");
            log.Detail($"writing Radiance scene and {probes.Count:N0} sensors to {sceneDir}");
            RadIngest.WriteSceneFiles(surfaces, sceneDir);
            RadIngest.WriteSensorsPts(probes, Path.Combine(sceneDir, "sensors.pts"));

            // An empty scene or empty probe list leaves one of these files missing or zero-length,
            // and that is caught here rather than inside the engine run.
            foreach (var name in new[] { "scene.rad", "sceneBlack.rad", "sensors.pts" })
            {
                string f = Path.Combine(sceneDir, name);
                if (!File.Exists(f) || new FileInfo(f).Length == 0)
                    throw new InvalidOperationException($"Radiance input '{name}' was not generated (empty scene or no probes?): {f}");
            }

            var quality = settings.ResolveRadianceQuality();
            // Starts at one chunk and is replaced by the count the engine reports after its run,
            // which decides how many result files are read below.
            int chunkCount = 1;
            log.Detail($"engine: {(useDocker ? "Docker image" : "native Radiance install")}; " +
                $"quality {MrtQualityPresets.Name(settings.RadianceQuality)} [{quality}]");
            log.Detail($"parallelism: {RadianceParallelism.Describe(settings.RadianceParallelism, probes.Count, Environment.ProcessorCount)}; " +
                $"timeout {settings.EngineTimeoutMinutes} min");

            if (useDocker)
            {
                var docker = new RadiationDockerEngine();
                if (!docker.IsAvailable(out string dockerReason))
                {
                    throw new InvalidOperationException("Docker engine selected for Radiance but Docker is not available: " + dockerReason);
                }
                // Engine stdout goes through ForwardEngineOutput with 38 and 70, the same range as
                // this stage, so engine progress moves the run bar only inside it.
                docker.RunDdsDocker(baseDir, epwPath, probes.Count, 0, settings.EngineTimeoutMinutes, quality, ct,
                    line => ForwardEngineOutput(line, 38, 70), settings.RadianceParallelism);
                chunkCount = docker.LastChunkCount;
            }
            else
            {
                var radEngine = new RadianceEngine();
                if (!radEngine.IsAvailable(out string radEngineReason))
                {
                    throw new InvalidOperationException("Radiance reflections/diffuse radiation is enabled but Radiance is not available: " + radEngineReason);
                }
                radEngine.RunDdsNative(baseDir, epwPath, probes.Count, 0, settings.EngineTimeoutMinutes, quality, ct,
                    line => ForwardEngineOutput(line, 38, 70), settings.RadianceParallelism);
                chunkCount = radEngine.LastChunkCount;
            }

            log.Detail($"reading annual irradiance matrices ({chunkCount} chunk(s))");
            var totals = new List<float[][]>(chunkCount);
            var direct = new List<float[][]>(chunkCount);
            // Each chunk has a total and a direct matrix; their relative paths use forward
            // slashes, which are converted to the local separator before reading.
            for (int c = 0; c < chunkCount; c++)
            {
                totals.Add(DdsIllReader.Read(Path.Combine(baseDir, RadianceDdsSteps.AnnualTotalIllFor(c, chunkCount).Replace('/', Path.DirectorySeparatorChar))));
                direct.Add(DdsIllReader.Read(Path.Combine(baseDir, RadianceDdsSteps.AnnualDirIllFor(c, chunkCount).Replace('/', Path.DirectorySeparatorChar))));
            }

            // Chunks are joined back into single matrices indexed hour first and probe second,
            // matching the detail line below that reads Length as hours and [0].Length as probes.
            var totalIll = RadianceSensorChunks.Concatenate(totals);
            var dirIll = RadianceSensorChunks.Concatenate(direct);
            // An empty result from either matrix throws, which also keeps the totalIll[0] access
            // below from failing.
            if (totalIll.Length == 0 || dirIll.Length == 0)
            {
                throw new InvalidOperationException("Radiance DDS produced no illuminance matrices; check the Radiance log.");
            }

            log.Detail($"mapping {totalIll.Length:N0} h x {totalIll[0].Length:N0} probes onto the probe set");
            DdsResultMapper.Map(probes, totalIll, dirIll, weather.SolarElevation);
        }

        /// <summary>
        /// Builds an EnergyPlus model from the polygons with the highest cumulative view factor
        /// plus collapsed shading, runs it natively or in Docker, and maps the reported surface
        /// temperatures back onto the polygons; it returns quietly only when no surface qualifies.
        /// </summary>
        private static void RunEnergyPlusThermal(
            IReadOnlyList<MrtSurface> surfaces,
            IReadOnlyList<RadPolygon> polys,
            MrtSettings settings,
            string workDir,
            string epwPath,
            MrtRunLog log,
            CancellationToken ct = default)
        {
            // The work folder holds the Ep subfolder for the model and its results, so the step
            // cannot proceed without it.
            if (string.IsNullOrWhiteSpace(workDir))
                throw new InvalidOperationException("EnergyPlus surface temperatures are enabled but no work folder was supplied.");
            if (string.IsNullOrWhiteSpace(epwPath))
                throw new InvalidOperationException("EnergyPlus surface temperatures are enabled but no EPW was supplied.");
            log.Detail("collapsing shading geometry");
            // The result is null when no non-sky surface has an occlusion mesh, which the ?. in
            // the next line allows for.
            var shading = BuildShadingPolygons(surfaces, settings.SmallFaceCutoff);
            log.Detail($"{shading?.Count ?? 0:N0} shading polygons " +
                $"(small-face cutoff {settings.SmallFaceCutoff} m²)");

            log.Detail($"selecting thermal surfaces (top {settings.CumulativeViewFactorCutoffPercentile}% " +
                $"by cumulative view factor, from {polys.Count:N0} polygons)");
            // The percentile setting is divided by 100, so a setting of 90 reaches the builder as
            // 0.9.
            var build = EpJsonBuilder.Build(
                polys,
                settings.CumulativeViewFactorCutoffPercentile / 100.0,
                settings.SmallFaceCutoff,
                shading);
            // No qualifying surface ends the step without an exception and leaves the polygons
            // without EnergyPlus temperatures; every engine or result failure below throws
            // instead.
            if (build.SurfaceCount == 0)
            {
                log.Detail("[EP] no qualifying surfaces for the thermal model — skipping EnergyPlus");
                return;
            }

            var epDir = Path.Combine(workDir, "Ep");
            // EddySim names both the model and its outputs, and the Docker branch relies on this
            // to find EddySimout.eso in the Ep folder.
            string epPath = EpJsonBuilder.WriteEpJsonFile(build, epDir, "EddySim");
            log.Detail($"[EP] wrote {build.SurfaceCount:N0}-surface model to {epPath}");
            // High-fidelity thermal path: EnergyPlus is REQUIRED when temperatures are
            // requested. Silently degrading to ambient temperatures would misrepresent
            // longwave results, so any missing-engine or empty-result case throws and the
            // component surfaces it as a runtime error.
            log.Detail($"[EP] running EnergyPlus on {build.SurfaceCount:N0} surfaces " +
                $"({(settings.UseDockerEngines ? "Docker" : "native")})");
            string esoPath;
            if (settings.UseDockerEngines)
            {
                var docker = new RadiationDockerEngine();
                if (!docker.IsAvailable(out string dockerReason))
                {
                    throw new InvalidOperationException(
                        "EnergyPlus surface temperatures are enabled (high fidelity) but the Docker engine is not available: " +
                        dockerReason + " Silently falling back to ambient temperatures is not acceptable for a high-fidelity run — " +
                        "install Docker or disable the E+ option.");
                }
                // Docker gets the work folder and only the model file name, and its output path is
                // built here rather than returned.
                docker.RunEnergyPlusDocker(
                    workDir,
                    Path.GetFileName(epPath),
                    epwPath,
                    "EddySim",
                    settings.EngineTimeoutMinutes,
                    ct,
                    Console.WriteLine);
                esoPath = Path.Combine(epDir, "EddySimout.eso");
            }
            else
            {
                var epEngine = new EnergyPlusEngine();
                if (!epEngine.IsAvailable(out string reason))
                {
                    throw new InvalidOperationException(
                        "EnergyPlus surface temperatures are enabled (high fidelity) but EnergyPlus is not available: " + reason +
                        " Install it via the Install Engines component, enable the Docker engine, or disable the E+ option — silent ambient fallback would misrepresent the result.");
                }
                // The native engine returns the path of the .eso file it produced.
                esoPath = epEngine.RunNative(workDir, epPath, epwPath, "EddySim", settings.EngineTimeoutMinutes, ct,
                    Console.WriteLine);
            }
            var results = EsoReader.LoadEsoFile(esoPath);
            if (results == null || results.Count == 0)
            {
                throw new InvalidOperationException(
                    "EnergyPlus produced no usable surface temperatures (" + esoPath +
                    ") — check the E+ log in the Ep/ folder. A high-fidelity run must not silently continue with ambient temperatures.");
            }
            // The count of polygons that received a temperature can be below SurfaceCount, and the
            // detail line shows both for comparison.
            int mapped = EsoResultMapper.Map(polys, results, EsoResultMapper.SurfaceTempTag);
            log.Detail($"[EP] mapped surface temperatures to {mapped:N0}/{build.SurfaceCount:N0} polygons");
        }

        /// <summary>Non-sky occlusion meshes with small faces collapsed, as 3/4-corner
        /// polygons — the shading geometry for the EnergyPlus model.</summary>
        private static List<Vec3[]> BuildShadingPolygons(IReadOnlyList<MrtSurface> surfaces, double smallFaceCutoff)
        {
            // Sky surfaces and surfaces without a mesh are left out, so only surface geometry
            // shades the thermal model.
            var occlusionMesh = new Mesh();
            foreach (var s in surfaces)
            {
                if (s.Type == RadiationSurfaceType.Sky || s.OcclusionMesh == null) continue;
                occlusionMesh.Append(s.OcclusionMesh);
            }
            // Returns null, not an empty list, when nothing remains; the caller's log line allows
            // for that.
            if (occlusionMesh.Faces.Count == 0) return null;

            // Quads that are not exactly planar (tolerance 0) are split into triangles, so every
            // polygon passed on is planar.
            occlusionMesh.Faces.ConvertNonPlanarQuadsToTriangles(0, RhinoMath.UnsetValue, 0);
            // Faces with an area below the cutoff are collapsed before the faces are turned into
            // shading polygons.
            occlusionMesh.CollapseFacesByArea(smallFaceCutoff, 10000);

            var polys = new List<Vec3[]>();
            for (int i = 0; i < occlusionMesh.Faces.Count; i++)
            {
                var face = occlusionMesh.Faces[i];
                // Corners are taken in face order A, B, C and then D for quads, which keeps each
                // face's winding in the polygon.
                var verts = face.IsQuad
                    ? new[] { RadIngest.V(occlusionMesh.Vertices[face.A]), RadIngest.V(occlusionMesh.Vertices[face.B]), RadIngest.V(occlusionMesh.Vertices[face.C]), RadIngest.V(occlusionMesh.Vertices[face.D]) }
                    : new[] { RadIngest.V(occlusionMesh.Vertices[face.A]), RadIngest.V(occlusionMesh.Vertices[face.B]), RadIngest.V(occlusionMesh.Vertices[face.C]) };
                polys.Add(verts);
            }
            return polys;
        }
    }
}
