/*
 * Grasshopper component that computes mean radiant temperature at sensor probes from tagged
 * surfaces, an EPW weather file and optional settings. Each Solve reads the inputs by index,
 * resolves the project folder and unwraps the surfaces and probes. It then rebuilds the cached
 * sky-dome preview, which feeds both the first output and the viewport drawing. When Run is set,
 * the heavy analysis goes to a background task behind a progress dialog. The dialog's completion
 * callback stores the results or the outcome flags in fields and expires the solution, so the next
 * Solve reports them. Write and Read store layout version numbers and the generated project name,
 * and older saved input and output orders are migrated on read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using GUI;
using MetaFOAM;
using Radiance;
using Radiance.Properties;
using Rhino.Display;
using Rhino.Geometry;

namespace Radiance.CMP
{
    public class MrtRunCMP : GH_BeautifulComponent
    {
        // Sky-dome preview cache. The mesh is built once per scene+resolution
        // and reused for every repaint.
        private Mesh _cachedDome;
        /// <summary>
        /// Preview bands derived from _cachedDome, each with the colour and transparency it is
        /// drawn with; null means there is nothing to draw, which DrawViewportMeshes checks before
        /// drawing.
        /// </summary>
        private List<(Mesh Band, System.Drawing.Color Color, double Transparency)> _domeBands;
        /// <summary>
        /// Density plus the scene bounds to three decimals; an equal key with a non-null dome means
        /// the existing preview is reused as is.
        /// </summary>
        private string _domeKey;
        // Bands are displayed through cached DisplayMaterials, created once per
        // distinct (colour, transparency).
        private readonly Dictionary<(int, int), DisplayMaterial> _domeMaterials = new();

        public MrtRunCMP() : base(
            "MRT",
            "MRT",
            "Mean radiant temperature at each sensor, hour by hour. MRT = shortwave + longwave.\n\n" +
            "SHORTWAVE — what the sensor absorbs from sun and sky. Either a direct raycast (default, pure C#) or the Radiance DDS chain " +
            "(MRT Settings -> Radiance Reflections), which adds diffuse sky and interreflection off the surroundings. Radiance returns " +
            "annual total and direct illuminance per sensor, which are mapped onto the probes' shortwave series.\n\n" +
            "LONGWAVE — what the sensor exchanges with everything around it, weighted by view factors traced from each sensor against the scene and the sky dome.\n\n" +
            "SURFACE TEMPERATURES come from ENERGYPLUS, not Radiance — Radiance is a light transport engine and computes no temperatures at all. With MRT Settings -> EnergyPlus Surfaces on, Eddy3D builds an epJSON from the polygons that actually matter to the sensors (those inside the cumulative view-factor percentile and above the small-face cutoff; everything else is demoted to a shading surface), runs EnergyPlus against the EPW, and maps the per-surface temperatures out of the ESO back onto the geometry. With it off, every surrounding surface is simply assumed to sit at air temperature.\n\n" +
            "SKY TEMPERATURE is always Clark-Allen from dew point, dry bulb, opaque cloud cover and relative humidity — it needs no engine.",
            "Eddy3D",
            "11 | MRT · Radiation")
        {
            // Both migration helpers are created here so that Read, which can run before any
            // solve, already has them when an older file is opened.
            _layout = new InputLayoutMigration(this);
            _outputLayout = new OutputLayoutMigration(this);
            // Nothing is drawn into the viewport at load: the first output's
            // preview starts hidden and is shown only once the user un-hides it.
            if (Params.Output.Count > 0 && Params.Output[0] is IGH_PreviewObject preview)
                preview.Hidden = true;
        }

        /// <summary>
        /// Paints the generated sky dome bands into the viewport.
        /// </summary>
        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            base.DrawViewportMeshes(args);
            // The base drawing still runs first; only the dome bands are skipped when the
            // component is locked, hidden or has no preview.
            if (Locked || Hidden || _domeBands == null)
                return;

            // Every band is drawn with its own colour and transparency.
            foreach (var (band, color, transparency) in _domeBands)
                args.Display.DrawMeshShaded(band, GetDomeMaterial(color, transparency));
        }

        /// <summary>
        /// Returns one shared material per colour and transparency pair, so repaints create no new
        /// materials; the dictionary is never cleared, so it holds one entry for each distinct pair
        /// ever drawn.
        /// </summary>
        private DisplayMaterial GetDomeMaterial(System.Drawing.Color color, double transparency)
        {
            // Transparency is keyed in thousandths, e.g. 0.6543 becomes 654, so two values that
            // round to the same thousandth share one material.
            var key = (color.ToArgb(), (int)Math.Round(transparency * 1000));
            if (_domeMaterials.TryGetValue(key, out var material))
                return material;

            material = new DisplayMaterial(color, transparency)
            {
                IsTwoSided = true,
                // The back face carries the same colour and transparency, so the
                // dome looks the same from either side.
                BackDiffuse = color,
                BackTransparency = transparency,
            };
            // Stored only after a miss, so the next lookup with the same colour and rounded
            // transparency returns this instance.
            _domeMaterials[key] = material;
            return material;
        }

        /// <summary>
        /// Builds the sky-dome band preview for the current scene. The band mesh
        /// is cached and rebuilt only when the scene bounds or the resolution change.
        /// </summary>
        private void UpdateSkyDomePreview(IReadOnlyList<MrtSurface> surfaces, MrtSettings settings)
        {
            // The box starts as Unset (invalid); the first valid mesh box replaces it and every
            // later one is unioned in.
            var scene = BoundingBox.Unset;
            foreach (MrtSurface surface in surfaces)
            {
                // Null surfaces, surfaces without an occlusion mesh and empty meshes add nothing
                // to the scene bounds.
                if (surface?.OcclusionMesh == null || surface.OcclusionMesh.Vertices.Count == 0)
                    continue;
                // The false argument asks RhinoCommon for the fast, non-accurate box, which may be
                // looser than the tight one.
                BoundingBox box = surface.OcclusionMesh.GetBoundingBox(false);
                if (box.IsValid)
                    scene = scene.IsValid ? BoundingBox.Union(scene, box) : box;
            }

            // With no usable geometry all three cache fields are cleared, so the viewport draws no
            // bands and the Sky Dome output is set to null.
            if (!scene.IsValid)
            {
                _cachedDome = null;
                _domeBands = null;
                _domeKey = null;
                return;
            }

            // Null settings fall back to the default level, and any value is passed through
            // SkyDomeLevels.Clamp before use.
            int density = SkyDomeLevels.Clamp(settings?.SkyDomeSubdivisions ?? SkyDomeLevels.DefaultLevel);
            // Example: density 3 with bounds (0,0,0)-(10.12345,5,2) gives
            // "3|0.000,0.000,0.000|10.123,5.000,2.000"; a move smaller than the third decimal
            // keeps the key and skips the rebuild.
            string key = $"{density}|{scene.Min.X:F3},{scene.Min.Y:F3},{scene.Min.Z:F3}|" +
                         $"{scene.Max.X:F3},{scene.Max.Y:F3},{scene.Max.Z:F3}";
            if (string.Equals(_domeKey, key, StringComparison.Ordinal) && _cachedDome != null)
                return;

            // The bands are built from the same dome mesh, so the Sky Dome output and the viewport
            // bands always come from one build.
            _cachedDome = RadIngest.BuildSkyDomeMesh(scene, density);
            _domeBands = RadIngest.BuildSkyDomePreviewBands(_cachedDome, 24);
            _domeKey = key;
        }

        /// <summary>
        /// Grasshopper identifies the component type in saved documents by this GUID, so changing
        /// it stops existing files from finding this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("E9D4C5F3-6071-4283-CD44-4F5A6B7C8D93");
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override Bitmap Icon
        {
            get
            {
                // Implementation icon first, then the embedded resource.
                Bitmap perComponent = Eddy3DIcons.For(Name);
                if (perComponent != null)
                    return perComponent;

                // Reached only when no per-component icon exists for this Name; a missing resource
                // gives no icon.
                var data = Resources.Eddy_MRT_System;
                if (data == null) return null;
                // The bitmap reads from the stream for its whole life, so the stream stays open.
                var ms = new MemoryStream(data);
                return new Bitmap(ms);
            }
        }

        /// <summary>
        /// Solve reads inputs by index 0–7 in exactly this order, and this is the order that layout
        /// version 3 stands for; reordering needs a new layout version and migration entry as well.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Index 0: the root for everything this run writes. Optional.
            pManager.AddTextParameter("Working Directory", "Dir",
                "Root for everything this run writes. Used for the Radiance DDS run (only when reflections/diffuse radiation is enabled) and, with a Project, as its parent folder.",
                GH_ParamAccess.item);
            pManager[0].Optional = true;

            // This component's Project. Optional: leave it blank and a name is
            // generated and saved with the document.
            pManager.AddTextParameter("Project", "Project",
                "Optional project name. This run's working files and result cache live under <Working Directory>/<Project>/ instead of being mixed in with every other study — so one project's results can be found, copied or cleared on their own. Spaces and characters a folder name cannot hold are replaced (Docker mounts reject spaces).\n\n" +
                "Leave it blank and a friendly name is generated the same way a wind case's is (e.g. \"swift-otter-fjord-lantern\"). It is saved with the document, so re-running writes to the same folder — and a wind case in the same file shares the name, so the two studies sit in same-named folders under their own roots.",
                GH_ParamAccess.item);
            pManager[1].Optional = true;

            // Surfaces and Sensors are required lists; Solve returns with no message of its own
            // when either is missing or empty.
            pManager.AddGenericParameter("Surfaces", "S", "Tagged radiation surfaces (MRT Surface).", GH_ParamAccess.list);
            pManager.AddGenericParameter("Sensors", "P", "Sensor probes (MRT Sensors).", GH_ParamAccess.list);
            // Required, but checked for existence only when Run is set, so the sky-dome preview
            // works without it.
            pManager.AddTextParameter("EPW", "W", "Path to the EPW weather file.", GH_ParamAccess.item);
            pManager.AddGenericParameter("Settings", "C",
                "MRT settings (optional). Leave unconnected for the fast pure-C# path — direct-raycast shortwave, ambient surface temperatures, no external engine. Connecting MRT Settings turns on the high-fidelity Radiance and EnergyPlus engines, which its own defaults enable and which take considerably longer.",
                GH_ParamAccess.item);
            pManager[5].Optional = true;

            // Engine mode for Radiance/EnergyPlus (Native runs the engine natively,
            // Docker runs it inside the radiance-energyplus image). Only consulted
            // when MRT Settings enables Radiance reflections or EnergyPlus surfaces;
            // the pure-C# path ignores it.
            pManager.AddParameter(new GH_DropdownParam(
                new[] { "Native", "Docker" },
                "Engine", "Engine",
                "Run Radiance/EnergyPlus natively or via the bundled radiance-energyplus Docker image. Only relevant when MRT Settings enables Radiance Reflections or EnergyPlus Surfaces.",
                this,
                displayFormat: s => s switch { "Native" => "🖥 Native", "Docker" => "🐳 Docker", _ => s }));
            pManager[6].Optional = true;

            // Run is a toggle that Solve resets as soon as it sees it set.
            pManager.AddParameter(new GH_ToggleParam("Run", "R", "Run the MRT analysis.", this));
            pManager[7].Optional = true;
        }

        /// <summary>
        /// Solve writes outputs by index: 0 the dome, 1 the wrapped probes, 2 the whole result.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Sky Dome", "D",
                "The generated sky dome. Previewed see-through and shaded from a deep zenith to a pale horizon, so it reads as sky around the model rather than a shell hiding it. The mesh itself carries the gradient as vertex colours; both are cosmetic and carry no result.",
                GH_ParamAccess.item);
            pManager.AddGenericParameter("Probes", "X", "Solved probes (for UTCI component).", GH_ParamAccess.list);
            pManager.AddGenericParameter("Result", "R",
                "The whole solved MRT field as ONE item — every probe's full year. Feed it to Deconstruct MRT for per-probe statistics or a chosen hour's tree, and to UTCI (Simulation), which reads it without any tree being built.",
                GH_ParamAccess.item);
        }

        /// <summary>The only state that survives solve boundaries: stashed results,
        /// the in-flight heavy task, and the running flag.</summary>
        private List<GH_ObjectWrapper> _cachedProbes;
        /// <summary>
        /// Set only by the completion callback after a successful run and kept across solves until
        /// the next success; Write does not save it, so it is empty again after the document is
        /// reopened.
        /// </summary>
        private MrtResult _cachedResult;
        /// <summary>
        /// Set before the dialog is shown and cleared in its callback; while true, a new Run is
        /// ignored and solves only show a running remark.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Carries a failure from the callback into the next Solve, which reports it once and
        /// clears it.
        /// </summary>
        private string _pendingError;
        /// <summary>
        /// Same hand-over for a cancel; if the callback reports both a cancel and an error, only
        /// the cancel is recorded.
        /// </summary>
        private bool _pendingCanceled;
        private ProgressDialog _progressDialog;

        /// <summary>
        /// Fallback root under the user profile, used when no Working Directory is given.
        /// </summary>
        private static readonly string DefaultMrtRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Eddy3D", "MRT");

        // Input order of layout version 1, kept for the one-time migration below.
        private static readonly string[] LayoutV1Order =
        {
            "Surfaces", "Sensors", "EPW", "Settings",
            "Working Directory", "Run", "Engine", "Hours of Year",
            "Project",
        };

        // Input order of layout version 2.
        private static readonly string[] LayoutV2Order =
        {
            "Working Directory", "Project", "Surfaces", "Sensors", "EPW", "Settings", "Engine",
            "Hours of Year", "Run",
        };

        /// <summary>
        /// Reorders the inputs of files saved with an older layout so that saved wires land on the
        /// inputs they were made for.
        /// </summary>
        private readonly InputLayoutMigration _layout;
        private const string LayoutVersionKey = "MrtInputLayoutVersion";
        /// <summary>
        /// Written on every save, so files saved by this code need no input migration when read
        /// back.
        /// </summary>
        private const int CurrentLayoutVersion = 3;

        // Same versioning for the outputs, so saved wires on the kept outputs
        // are restored when older files are read.
        private const string OutputLayoutVersionKey = "MrtOutputLayoutVersion";
        private const int CurrentOutputLayoutVersion = 3;

        /// <summary>
        /// Five outputs in layout version 1 against three now; Migrate receives the reader and
        /// returns a count that ends up in _droppedOutputs.
        /// </summary>
        private static readonly string[] OutputLayoutV1Order = { "Points", "MRT", "Sky Dome", "Probes", "Result" };

        private static readonly string[] OutputLayoutV2Order = { "Points", "Sky Dome", "Probes", "Result" };

        private readonly OutputLayoutMigration _outputLayout;

        /// <summary>
        /// Set by Read and reported once by the next Solve, which then resets it to zero.
        /// </summary>
        private int _droppedOutputs;

        /// <summary>
        /// The name generated the first time the component ran with no Project
        /// given. It is saved with the document, so re-running writes to the same
        /// folder.
        /// </summary>
        private string _autoProject;
        private const string AutoProjectKey = "AutoProject";

        /// <summary>
        /// The base state is written first, then both layout versions; the generated project name
        /// is written only when one exists.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            bool ok = base.Write(writer);
            writer.SetInt32(LayoutVersionKey, CurrentLayoutVersion);
            writer.SetInt32(OutputLayoutVersionKey, CurrentOutputLayoutVersion);
            if (_autoProject != null)
                writer.SetString(AutoProjectKey, _autoProject);
            return ok;
        }

        /// <summary>
        /// The project name is restored before the layout migrations. A missing version key means
        /// version 1, so a file with no key is migrated from LayoutV1Order and a file at version 2
        /// from LayoutV2Order; any exception inside the try is caught, and the result is that of
        /// base.Read.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            bool ok = base.Read(reader);
            if (reader.ItemExists(AutoProjectKey))
                _autoProject = reader.GetString(AutoProjectKey);
            try
            {
                int version = reader.ItemExists(LayoutVersionKey)
                    ? reader.GetInt32(LayoutVersionKey)
                    : 1;
                if (version < 2)
                    _layout.Migrate(LayoutV1Order);
                else if (version < 3)
                    _layout.Migrate(LayoutV2Order);

                int outputVersion = reader.ItemExists(OutputLayoutVersionKey)
                    ? reader.GetInt32(OutputLayoutVersionKey)
                    : 1;
                // The output and input migrations are chosen independently, each by its own stored
                // version number.
                if (outputVersion < 2)
                    _droppedOutputs = _outputLayout.Migrate(reader, OutputLayoutV1Order);
                else if (outputVersion < 3)
                    _droppedOutputs = _outputLayout.Migrate(reader, OutputLayoutV2Order);
            }
            catch (Exception)
            {
            }
            return ok;
        }

        /// <summary>
        /// Order matters here: report dropped outputs, read inputs, pick the project folder,
        /// unwrap, refresh the preview, then either start a run or report the stored state.
        /// </summary>
        protected override void Solve(IGH_DataAccess da)
        {
            if (_droppedOutputs > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"{_droppedOutputs} output(s) were removed from this component and their wires " +
                    "dropped. The MRT tree is now Result: feed it to Deconstruct MRT for a chosen hour's " +
                    "tree or per-probe statistics, and to UTCI, which reads Result directly. Points is " +
                    "now Deconstruct MRT's Points (aligned to the values) or MRT Sensors' Points " +
                    "(available without a run).");
                // Zeroed here so the remark appears on the first solve after loading only.
                _droppedOutputs = 0;
            }

            // --- read inputs ----------------------------------------------------
            string workDir = null;
            // An unset input leaves the local at its initial value: null for text and settings,
            // "Native" for the engine and false for Run.
            da.GetData(0, ref workDir);
            string project = null;
            da.GetData(1, ref project);

            var surfaceGoos = new List<GH_ObjectWrapper>();
            var sensorGoos = new List<GH_ObjectWrapper>();
            if (!da.GetDataList(2, surfaceGoos) || surfaceGoos.Count == 0) return;
            if (!da.GetDataList(3, sensorGoos) || sensorGoos.Count == 0) return;

            string epw = null;
            da.GetData(4, ref epw);
            GH_ObjectWrapper settingsGoo = null;
            da.GetData(5, ref settingsGoo);

            string engineMode = "Native";
            da.GetData(6, ref engineMode);
            bool run = false;
            da.GetData(7, ref run);

            // Without a Project given, a name is generated once per document and
            // kept, so every run lands in the same folder.
            if (string.IsNullOrWhiteSpace(project))
            {
                // Guid.Empty stands in when no document is found; the name is generated only while
                // _autoProject is null, and after that the stored one is reused and handed to
                // SessionName.Adopt on every solve with a blank Project.
                Guid docId = OnPingDocument()?.DocumentID ?? Guid.Empty;
                if (_autoProject == null)
                    _autoProject = SessionName.Shared(docId);
                SessionName.Adopt(docId, _autoProject);
                project = _autoProject;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"No project name given — using \"{_autoProject}\". It is saved with the document, so re-running writes to the same folder.");
            }

            // Root + Project are resolved in one shared helper; a blank root
            // means ~/Eddy3D/MRT.
            MrtProjectPaths paths = MrtProjectPaths.Resolve(workDir, project, DefaultMrtRoot);
            // The cache directory is used in every case, while the project working directory is
            // used only when the resolved paths report a project.
            string cacheDir = paths.CacheDirectory;
            string workingDir = paths.HasProject ? paths.WorkingDirectory : null;
            // The remark appears when the name written to disk differs from the trimmed input, so
            // the user learns which folder actually holds the files.
            if (paths.HasProject && !string.Equals(paths.Name, project?.Trim(), StringComparison.Ordinal))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"Project name written to disk as \"{paths.Name}\" — spaces and characters a folder name cannot hold were replaced.");

            // --- unwrap ---------------------------------------------------------
            var surfaces = new List<MrtSurface>();
            // Items that are not MrtSurface or RadProbe are dropped without a message; an error is
            // raised only when none of either kind is left.
            foreach (var g in surfaceGoos)
                if (g?.Value is MrtSurface s) surfaces.Add(s);

            var probes = new List<RadProbe>();
            foreach (var g in sensorGoos)
                if (g?.Value is RadProbe p) probes.Add(p);

            if (surfaces.Count == 0) { Error("No valid surfaces."); return; }
            if (probes.Count == 0) { Error("No valid sensors."); return; }

            // --- sky dome preview (synchronous, always available) ---------------
            // A pure scene/resolution construction, cached per scene+resolution;
            // it needs no EPW and no Run toggle.
            var settingsObj = settingsGoo?.Value as MrtSettings;
            // Runs before the Run check, so the preview is refreshed on every solve, including
            // while a run is in progress.
            UpdateSkyDomePreview(surfaces, settingsObj);
            da.SetData(0, _cachedDome);

            // --- heavy run (never inside Solve) ---------------------------------
            if (run)
            {
                // Done before the running and EPW checks, so it happens even when those return
                // early.
                ResetToggle("Run");

                // Returning here leaves the Probes and Result outputs empty for this solve.
                if (_running) return;

                if (string.IsNullOrWhiteSpace(epw) || !File.Exists(epw))
                { Error("EPW file not found: " + epw); return; }

                // Settings drive the whole pipeline. Missing Settings falls back
                // to the pure-C# direct-raycast defaults.
                var settings = settingsGoo?.Value as MrtSettings;
                if (settings == null)
                {
                    if (settingsGoo?.Value != null)
                        Warning("Settings input is not an MRT Settings object; using defaults.");
                    // With no valid settings object, a fresh one is made with both external
                    // engines off, which is the pure-C# path.
                    settings = new MrtSettings
                    {
                        ComputeReflectionsAndDiffuseRadiation = false,
                        ComputeSurfaceTemperatureEnergyPlus = false
                    };
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        "No MRT Settings connected — running the fast pure-C# path: direct-raycast shortwave, ambient surface temperatures, no Radiance or EnergyPlus. " +
                        "Connect MRT Settings for the high-fidelity engines (its own defaults turn both on).");
                }
                // Case-insensitive; any engine text other than "Docker" means a native run.
                settings.UseDockerEngines = string.Equals(engineMode, "Docker", StringComparison.OrdinalIgnoreCase);

                // Hashed before the run starts; of all the settings, only the reflections flag and
                // the sky-dome subdivisions change the key, so other setting changes map to the
                // same cache file.
                string inputHash = ComputeInputHash(surfaces, probes, epw, settings.ComputeReflectionsAndDiffuseRadiation, settings.SkyDomeSubdivisions);

                Weather weather;
                // The EPW is parsed here on the calling thread; a parse failure ends the solve
                // before _running is set, so no run is left pending.
                try { weather = new Weather(epw); }
                catch (Exception ex)
                { Error("Failed to parse EPW: " + ex.Message); return; }

                // Reflections need a directory, so a blank Working Directory
                // falls back to the default root.
                if (settings.ComputeReflectionsAndDiffuseRadiation && string.IsNullOrWhiteSpace(workDir))
                    workDir = DefaultMrtRoot;
                // The project working directory wins; without one the run gets workDir, which may
                // be null on the pure-C# path.
                string targetPath = workingDir ?? workDir;
                if (workingDir != null)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        "Writing to " + workingDir);

                // Set before the dialog exists, so any solve triggered while it opens already sees
                // a run in progress.
                _running = true;
                _pendingError = null;
                _pendingCanceled = false;

                // The dialog supplies the cancellation source; its token goes both into
                // MrtAnalysis.Run and into Task.Run. The callback builds its outputs from the same
                // probe objects handed to Run, so the solved values are read from those objects.
                _progressDialog = new ProgressDialog(
                    cts => Task.Run(() =>
                        MrtAnalysis.Run(surfaces, probes, weather, settings, targetPath, epw, cts.Token),
                        cts.Token),
                    "MRT Analysis",
                    (canceled, error) =>
                    {
                        _running = false;
                        _progressDialog = null;
                        // A cancel takes precedence over an error, and the stored outputs are
                        // replaced only on success, so a failed run keeps the previous results.
                        if (canceled) _pendingCanceled = true;
                        else if (error != null) _pendingError = error.Message;
                        else
                        {
                            // Wrap the solved probes for the output pin.
                            var wrapped = new List<GH_ObjectWrapper>(probes.Count);
                            for (int i = 0; i < probes.Count; i++)
                                wrapped.Add(new GH_ObjectWrapper(probes[i]));
                            _cachedProbes = wrapped;
                            // The result and the wrapped probes share the same probe objects.
                            _cachedResult = MrtResult.FromProbes(probes);
                            // The cache file is named by the hash computed before the run, so it
                            // matches the inputs this run started from.
                            WriteCache(cacheDir, inputHash, probes);
                        }
                        // Grasshopper runs a new solve, which goes down the non-run path and
                        // reports what the callback just stored.
                        ExpireSolution(true);
                    }, 1000.0);
                _progressDialog.Show();
                // The dialog is running, so this solve ends without setting the Probes or Result
                // outputs.
                return;
            }

            if (_running)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "MRT analysis running…");
                return;
            }

            // Each outcome is reported on one solve only and then cleared, so later solves show
            // the last results again without the message.
            if (_pendingError != null)
            {
                Error("MRT run failed: " + _pendingError);
                _pendingError = null;
            }
            if (_pendingCanceled)
            {
                Warning("Analysis canceled.");
                _pendingCanceled = false;
            }

            // Report the latest successful run's stashed state.
            if (_cachedResult != null)
            {
                // Outputs come from the last successful run, even if the inputs have changed
                // since.
                da.SetDataList(1, _cachedProbes);
                da.SetData(2, _cachedResult);
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Click Run to compute.");
            }
        }

        /// <summary>
        /// The order of folding matters, and each list's count is folded before its items, so
        /// moving a polygon from one surface to the next changes the key. Doubles are folded as
        /// their raw 8 bytes, so even the tiniest change in a coordinate or area gives a different
        /// hash.
        /// </summary>
        private static string ComputeInputHash(IReadOnlyList<MrtSurface> surfaces, IReadOnlyList<RadProbe> probes,
            string epw, bool reflections, int skyDomeSubdivisions)
        {
            // FNV-1a over the scene geometry (polygon centroids and areas, probe
            // positions), the result-affecting settings and the EPW identity.
            ulong h = 14695981039346656037;
            // FNV-1a step for each byte: xor it into the state, then multiply, wrapping modulo
            // 2^64.
            void Fold(byte[] bytes) { foreach (byte b in bytes) { h ^= b; h *= 1099511628211UL; } }
            void D(double v) => Fold(BitConverter.GetBytes(v));
            void L(long v) => Fold(BitConverter.GetBytes(v));

            L(surfaces.Count);
            foreach (MrtSurface surface in surfaces)
            {
                L(surface.Polys.Count);
                foreach (RadPolygon p in surface.Polys)
                { D(p.Centroid.X); D(p.Centroid.Y); D(p.Centroid.Z); D(p.Area); }
            }
            L(probes.Count);
            foreach (RadProbe p in probes) { D(p.Point.X); D(p.Point.Y); D(p.Point.Z); }
            // The reflections flag is folded as 1 or 0 so that the two modes never share a key.
            L(reflections ? 1 : 0);
            L(skyDomeSubdivisions);
            // EPW identity: size + write time + file name.
            if (!string.IsNullOrEmpty(epw) && File.Exists(epw))
            {
                var fi = new FileInfo(epw);
                L(fi.Length);
                L(fi.LastWriteTimeUtc.Ticks);
                string name = Path.GetFileName(epw);
                // Name characters are folded as whole UTF-16 units rather than as bytes, unlike
                // everything else.
                for (int i = 0; i < name.Length; i++) { h ^= name[i]; h *= 1099511628211UL; }
            }
            // Sixteen lowercase hex digits, zero-padded, used as the cache file name.
            return h.ToString("x16");
        }

        /// <summary>
        /// The layout is an int marker of 1, the probe count, then per probe seven doubles (point,
        /// normal, area) and a float series prefixed by its length. File.Create overwrites any
        /// older file with the same hash, and any failure is ignored.
        /// </summary>
        private static void WriteCache(string cacheDir, string hash, IReadOnlyList<RadProbe> probes)
        {
            try
            {
                Directory.CreateDirectory(cacheDir);
                using (var bw = new BinaryWriter(File.Create(Path.Combine(cacheDir, hash + ".mrtcache"))))
                {
                    bw.Write(1); // magic
                    bw.Write(probes.Count);
                    foreach (RadProbe p in probes)
                    {
                        bw.Write(p.Point.X); bw.Write(p.Point.Y); bw.Write(p.Point.Z);
                        bw.Write(p.Normal.X); bw.Write(p.Normal.Y); bw.Write(p.Normal.Z);
                        bw.Write(p.Area);
                        // A probe with no series is written with length 0, so the reader still
                        // stays aligned.
                        float[] m = p.Mrt ?? Array.Empty<float>();
                        bw.Write(m.Length);
                        foreach (float v in m) bw.Write(v);
                    }
                }
            }
            catch { /* cache is best-effort */ }
        }

        /// <summary>
        /// Reads exactly the layout WriteCache writes, in the same order. It returns false when the
        /// file is missing or the marker is not 1. A truncated or unreadable file throws inside the
        /// try, and the catch then resets all three outputs to null.
        /// </summary>
        private static bool TryLoadCache(string cacheDir, string hash, out List<Point3d> pts,
            out MrtResult result, out List<GH_ObjectWrapper> wrapped)
        {
            pts = null;
            result = null;
            wrapped = null;
            try
            {
                var f = Path.Combine(cacheDir, hash + ".mrtcache");
                if (!File.Exists(f)) return false;
                using (var br = new BinaryReader(File.OpenRead(f)))
                {
                    if (br.ReadInt32() != 1) return false;
                    int n = br.ReadInt32();
                    // Both lists are pre-sized from the stored count and filled in step, so index
                    // i in pts, wrapped and the result refers to the same probe.
                    pts = new List<Point3d>(n); wrapped = new List<GH_ObjectWrapper>(n);
                    var rows = new List<RadProbe>(n);
                    for (int i = 0; i < n; i++)
                    {
                        double x = br.ReadDouble();
                        double y = br.ReadDouble();
                        double z = br.ReadDouble();
                        double nx = br.ReadDouble();
                        double ny = br.ReadDouble();
                        double nz = br.ReadDouble();
                        double area = br.ReadDouble();
                        int len = br.ReadInt32();
                        var mrt = new float[len];
                        for (int j = 0; j < len; j++) mrt[j] = br.ReadSingle();

                        // The rebuilt probes carry only point, normal, area and the MRT series,
                        // which are the fields written to the file.
                        var probe = new RadProbe
                        {
                            Point = new Vec3(x, y, z),
                            Normal = new Vec3(nx, ny, nz),
                            Area = area,
                            Mrt = mrt,
                        };
                        rows.Add(probe);
                        wrapped.Add(new GH_ObjectWrapper(probe));
                        pts.Add(new Point3d(x, y, z));
                    }
                    result = MrtResult.FromProbes(rows);
                }
                return true;
            }
            catch { pts = null; result = null; wrapped = null; return false; }
        }
    }
}
