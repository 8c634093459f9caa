/*
 * Collects the MRT analysis options into one MrtSettings object. The timeout and sky dome level
 * are clamped, and the three dropdown names are translated into a quality preset, a parallelism
 * value and a subdivision level. Saved documents also carry a layout version. Write stamps the
 * current version, Read migrates wires saved against the older layout and records the count
 * Migrate returns, and the next Solve reports that once. The two newest inputs are read through a
 * guard, so documents saved before they existed still solve with their defaults.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace Radiance.CMP
{
    public class MrtSettingsCMP : GUI.GH_BeautifulComponent
    {
        /// <summary>
        /// Key under which Write stores the layout version; Read treats its absence as version 1.
        /// </summary>
        private const string LayoutVersionKey = "MrtSettingsInputLayoutVersion";
        /// <summary>
        /// Read compares the saved version against this value, and only values below it run the
        /// migration with LayoutV1Order.
        /// </summary>
        private const int CurrentLayoutVersion = 2;

        /// <summary>
        /// Re-seats wires saved against the v1 input layout, which still had the Wind Scaling
        /// input at index 0. A wire saved on that input is dropped on read.
        /// </summary>
        private readonly GUI.InputLayoutMigration _layout;
        /// <summary>
        /// Set by Read to the count Migrate returns and cleared by the next Solve, so the removal
        /// remark appears on one solve only.
        /// </summary>
        private int _droppedWires;

        public MrtSettingsCMP() : base(
            "MRT Settings",
            "Settings",
            "Configuration for the MRT + UTCI analysis.",
            "Eddy3D",
            "11 | MRT · Radiation")
        {
            _layout = new GUI.InputLayoutMigration(this);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // The base state is written first and the version key is added to the same writer, so
            // every document this component saves carries version 2. The base result is returned
            // unchanged.
            var ok = base.Write(writer);
            writer.SetInt32(LayoutVersionKey, CurrentLayoutVersion);
            return ok;
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // The base read runs first, and its result is what Read returns, whatever happens in
            // the migration step.
            var ok = base.Read(reader);
            try
            {
                // An absent key yields 1 and a present key yields its stored value. Either value
                // below 2 runs the migration.
                var saved = reader.ItemExists(LayoutVersionKey)
                    ? reader.GetInt32(LayoutVersionKey)
                    : 1; // absent field = pre-versioning document = v1
                if (saved < CurrentLayoutVersion)
                    _droppedWires = _layout.Migrate(LayoutV1Order);
            }
            catch (System.Exception)
            {
                // A malformed layout-version field must not abort deserialisation; the document still opens, possibly with wires mis-seated.
            }
            return ok;
        }

        /// <summary>
        /// Text that sets the component's resting width.
        /// </summary>
        public override string MinWidthText
        {
            get
            {
                // Resting width is set by the widest quality name together with the largest patch count.
                return $"{MrtQualityPresets.Name(MrtQuality.Reference)} · {SkyDomeLevels.PatchCount(SkyDomeLevels.MaxLevel):N0} patches";
            }
        }

        public override Guid ComponentGuid => new Guid("D8C3B4E2-5F60-4172-BC33-3E4F5A6B7C82");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // A named icon from Eddy3DIcons wins and the embedded resource is the fallback.
                // The getter returns null if neither exists.
                var icon = GUI.Eddy3DIcons.For(Name);
                if (icon is not null) return icon;
                var bytes = Properties.Resources.Eddy_MRT_Sim_Settings;
                if (bytes is null) return null;
                // The bitmap reads from the stream for its whole life, so the stream stays open.
                var stream = new System.IO.MemoryStream(bytes);
                return new System.Drawing.Bitmap(stream);
            }
        }

        /// <summary>
        /// Solve reads these inputs by position: 0-4 without a guard, and 5 and 6 through
        /// GetOptional. LayoutV1Order, which Read migrates from, had Wind Scaling at 0 ahead of
        /// today's inputs 0-4, and had no entries for Radiance Quality or Parallelize.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Small Face Cutoff", "F", "Faces below this area (m²) are ignored by the thermal model.", GH_ParamAccess.item, 0.1);
            pManager.AddBooleanParameter("Radiance Reflections", "Rad",
                "High-fidelity shortwave via the Radiance DDS chain (true, default) vs the pure-C# raycast (false). Requires a Radiance install (or Use Docker).",
                GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("EnergyPlus Surfaces", "EP",
                "Where the SURROUNDING surfaces' temperatures come from, which is what drives the longwave half of MRT.\n" +
                "true (default): EnergyPlus. Eddy3D builds an epJSON from the polygons that matter to the sensors — those inside the cumulative " +
                "view-factor percentile and above the Small Face Cutoff, with the rest demoted to shading surfaces — runs E+ against the EPW, and maps " +
                "the per-surface temperatures out of the ESO back onto the geometry.\n" +
                "false: every surface is assumed to sit at air temperature.\n" +
                "Note this is EnergyPlus, not Radiance: Radiance transports light and computes no temperatures. " +
                "Requires an EnergyPlus install (or the Docker engine on the MRT component); a missing engine throws rather than silently falling back to ambient.",
                GH_ParamAccess.item, true);
            pManager.AddIntegerParameter("Engine Timeout", "T",
                "Wall-clock cap in minutes for each external engine run (Radiance DDS, EnergyPlus). Raise for large urban scenes.",
                GH_ParamAccess.item, 60);
            // The dropdown lists the SkyDomeLevels names and defaults to the name of the default
            // level. Solve converts the chosen name back into a level with FromName.
            pManager.AddParameter(new GUI.GH_DropdownParam(
                SkyDomeLevels.Names(), "Sky Dome Subdivisions", "SkyDiv",
                "Resolution of the internal MRT sky hemisphere, as a SUBDIVISION LEVEL: the dome has 6 x 4^level faces, half of them above the horizon. " +
                "Higher levels smooth the view factors but cost time on every probe; 5 (3072 patches) is ample for MRT.",
                this, null, SkyDomeLevels.Name(SkyDomeLevels.DefaultLevel)));
            pManager[4].Optional = true;
            // Input 5 has no slot in LayoutV1Order, which is why Solve reads it only through the
            // index guard.
            pManager.AddParameter(new GUI.GH_DropdownParam(
                MrtQualityPresets.Names(), "Radiance Quality", "Q",
                "Accuracy of the Radiance shortwave chain (ambient bounces and sampling).\n" +
                MrtQualityPresets.Menu() +
                "\nPercentages are the measured departure from Reference on a triangulated 73k-polygon neighborhood. " +
                "Total runtime barely moves between levels (1.10-1.14x end to end): the flags do scale the ray tracing 3.6x, " +
                "but that is only 4-15% of the chain — the rest is the annual sky matrices. So choose on accuracy.\n" +
                "Standard is the default and reproduces the flags used before this input existed. Only applies when Radiance Reflections is on.",
                this, null, MrtQualityPresets.Name(MrtQuality.Standard)));
            pManager[5].Optional = true;
            pManager.AddParameter(new GUI.GH_DropdownParam(
                RadianceParallelism.Names(), "Parallelize", "Par",
                "How many processes the Radiance chain spreads its sensors over.\n" +
                "The annual matrix multiplies (dctimestep + rmtxop) are ~60% of the chain and scale with sensor count — at 4500 sensors they are most of the run — " +
                "and neither program has a threading flag, so running several over slices of the sensors is the only way to use more than one core on them.\n" +
                "Auto (default) picks one process per core, never splitting below 500 sensors a block. Off runs the single-process chain exactly as it was before this existed.\n" +
                "This never changes the answer: every sensor is traced by identical commands against identical octrees and sky matrices; only which file it was listed in differs.\n" +
                "Only applies when Radiance Reflections is on.",
                this, null, RadianceParallelism.Name(RadianceParallelism.Auto)));
            pManager[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Settings", "S", "MRT settings for the MRT component.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Reads an OPTIONAL input that post-dates this component's first shipped layout.
        /// A document saved before the addition has the old input count, so asking for the new
        /// index is a hard error from Grasshopper. The guard keeps those documents solving with
        /// the component's own default.
        /// </summary>
        private void GetOptional<T>(IGH_DataAccess da, int index, ref T value)
        {
            // Params.Input.Count is the number of inputs this instance actually has. With six
            // inputs, index 6 is skipped and value keeps whatever the caller set it to before the
            // call.
            if (index < Params.Input.Count) da.GetData(index, ref value);
        }

        protected override void Solve(IGH_DataAccess da)
        {
            // Reported only after a read that migrated, because the counter is reset right after
            // the remark is added.
            if (_droppedWires > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "The Wind Scaling input was removed — it fed nothing, and wind reaches comfort through the UTCI component's own Wind Speed input. " +
                    "Its wire on this document was dropped; the remaining inputs were re-seated.");
                _droppedWires = 0;
            }

            double cutoff = 0.1;
            da.GetData(0, ref cutoff);
            bool useRad = true;
            da.GetData(1, ref useRad);
            bool useEplus = true;
            da.GetData(2, ref useEplus);
            int timeoutMin = 60;
            da.GetData(3, ref timeoutMin);
            string skyDiv = SkyDomeLevels.Name(SkyDomeLevels.DefaultLevel);
            da.GetData(4, ref skyDiv);

            // New input. Read it through the guard: a document saved before this input
            // existed has no index 5, and GetData on a missing index throws — which would
            // stop every MRT Settings on such a document from solving at all.
            var qualityName = MrtQualityPresets.Name(MrtQuality.Standard);
            // If the guard skips the read, qualityName keeps Standard. FromName then turns the
            // name into the MrtQuality used below.
            GetOptional(da, 5, ref qualityName);
            var quality = MrtQualityPresets.FromName(qualityName);

            // Auto is the fallback when index 6 is missing, and FromName turns the chosen name
            // into the integer stored in the settings.
            var parallelismName = RadianceParallelism.Name(RadianceParallelism.Auto);
            GetOptional(da, 6, ref parallelismName);
            int parallelism = RadianceParallelism.FromName(parallelismName);

            // The timeout is floored at 1 minute, so 0 or -5 become 1. The sky level passes
            // through FromName and then Clamp before it is stored. The other values are stored
            // exactly as read.
            var settings = new MrtSettings
            {
                RadianceQuality = quality,
                RadianceParallelism = parallelism,
                ComputeReflectionsAndDiffuseRadiation = useRad,
                ComputeSurfaceTemperatureEnergyPlus = useEplus,
                SmallFaceCutoff = cutoff,
                EngineTimeoutMinutes = System.Math.Max(1, timeoutMin),
                SkyDomeSubdivisions = SkyDomeLevels.Clamp(SkyDomeLevels.FromName(skyDiv)),
            };

            // Standard is the default, so only a changed quality adds a remark, and that remark
            // spells out what ResolveRadianceQuality returns for the chosen preset.
            if (quality != MrtQuality.Standard)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"Radiance {MrtQualityPresets.Name(quality)}: {settings.ResolveRadianceQuality()}");

            // With Reflections off, a non-Standard quality or a non-Auto parallelism triggers this
            // remark; leaving both dropdowns at their defaults stays silent.
            if (!useRad && (quality != MrtQuality.Standard || parallelism != RadianceParallelism.Auto))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Radiance Quality and Parallelize have no effect while Radiance Reflections is off.");

            // Off is a valid setting and is still stored. The remark appears only while
            // Reflections is on, since that is the only case where Off has any effect.
            if (useRad && parallelism == RadianceParallelism.Off)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Parallelize is off — the Radiance matrix multiplies run in a single process. On a large sensor grid that is several times slower, " +
                    "and the results are identical either way.");

            // FromName and PatchCount both clamp, so the patch count is that of the level the
            // settings object holds.
            Message = useRad
                ? $"{MrtQualityPresets.Name(quality)} · {SkyDomeLevels.PatchCount(SkyDomeLevels.FromName(skyDiv)):N0} patches"
                : $"raycast · {SkyDomeLevels.PatchCount(SkyDomeLevels.FromName(skyDiv)):N0} patches";
            // The single output carries the MrtSettings instance inside a GH_ObjectWrapper.
            da.SetData(0, new GH_ObjectWrapper(settings));
        }

        /// <summary>
        /// The exact v1 input order, positions 0-5, including the since-removed Wind Scaling input.
        /// </summary>
        private static readonly string[] LayoutV1Order =
        {
            "Wind Scaling",
            "Small Face Cutoff",
            "Radiance Reflections",
            "EnergyPlus Surfaces",
            "Engine Timeout",
            "Sky Dome Subdivisions",
        };
    }
}
