/*
 * Reports whether Radiance, EnergyPlus and the FluidX3D source are present, and installs whichever
 * ones the user toggles on. Solve reads the three toggles and checks all three tools. It then sets
 * a warning or remark and the status message. Next it runs each requested install in the order
 * Radiance, EnergyPlus, FluidX3D, resets that toggle, and joins every result into one log output.
 * The private install helpers turn their own failures into log text instead of throwing.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Diagnostics;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using GUI;
using Radiance.Properties;
using System.Runtime.InteropServices;
using FluidX3D;

namespace Radiance
{
    public class InstallEnginesCMP : GH_BeautifulComponent
    {
        public InstallEnginesCMP()
            : base("Install Engines", "Install",
                "Downloads and installs Radiance and EnergyPlus v26.1.0 (MRT + UTCI pipeline), and clones the FluidX3D GPU solver source.",
                "Eddy3D", "00 | Setup")
        {
        }

        /// <summary>
        /// The GUID identifies the component in saved Grasshopper definitions, so changing it
        /// breaks files that already contain this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("A7B3C8D2-4E5F-6A7B-8C9D-0E1F2A3B4C5D");

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override System.Drawing.Bitmap Icon
        {
          get
          {
            // Per-component icon from the Eddy3D set when available.
            System.Drawing.Bitmap icon = GUI.Eddy3DIcons.For(Name);
            // Falls back to the embedded install image only when the icon set has no entry for
            // this component's name.
            if (icon != null) return icon;

            byte[] imageBytes = Properties.Resources.Eddy3D_install;
            // A missing resource returns null here, because new MemoryStream(null) would throw.
            if (imageBytes == null)
            {
              return null;
            }

            // The bitmap reads from the stream for its whole life, so the stream stays open.
            var ms = new MemoryStream(imageBytes);
            return new System.Drawing.Bitmap(ms);
          }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The three toggle names here are also the keys ResetToggle uses in Solve, so renaming
            // one means renaming both.
            pManager.AddParameter(new GH_ToggleParam("Install Radiance", "Rad",
                "Click to download and install Radiance.", this, false));

            pManager.AddParameter(new GH_ToggleParam("Install EnergyPlus", "EP",
                "Click to download and launch the EnergyPlus v26.1.0 installer.", this, false));

            pManager.AddParameter(new GH_ToggleParam("Install FluidX3D", "Fx3D",
                "Click to clone the FluidX3D GPU solver source (requires git). " +
                "Note: FluidX3D is free for NON-COMMERCIAL use only (research/education/personal); " +
                "commercial use is not permitted.", this, false));

            // All optional — the component ignores unset toggles cleanly.
            pManager[0].Optional = true;
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Logs", "L", "Installation log.", GH_ParamAccess.item);
        }

        protected override void Solve(IGH_DataAccess DA)
        {
            // Each flag starts false, so a toggle whose GetData call fails or finds no data leaves
            // its install off.
            bool installRadiance = false;
            bool installEnergyPlus = false;
            bool installFluidX3D = false;

            DA.GetData(0, ref installRadiance);
            DA.GetData(1, ref installEnergyPlus);
            DA.GetData(2, ref installFluidX3D);

            // Clearing first stops the remark or warning of the previous solve from piling up with
            // this one.
            ClearRuntimeMessages();
            string logs = "";

            // Presence is checked before any install runs, so the message and first log line
            // describe the state at the start of this solve; a tool installed now only shows as
            // present on a later solve.
            bool hasRadiance = ToolPaths.IsRadianceInstalled;
            bool hasEnergyPlus = ToolPaths.IsEnergyPlusInstalled;
            bool hasFluidX3D = FluidX3DSource.IsValid(FluidX3DSource.ResolveSourceDirectory(""));

            if (hasRadiance && hasEnergyPlus && hasFluidX3D)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Radiance, EnergyPlus and FluidX3D are installed.");
                logs += "Radiance, EnergyPlus and FluidX3D are installed.\n";
                Message = "All Installed";
            }
            else
            {
                // The list keeps the fixed order Radiance, EnergyPlus, FluidX3D; for example, with
                // only Radiance present the message reads Missing: EnergyPlus, FluidX3D.
                var missing = new System.Collections.Generic.List<string>();
                if (!hasRadiance) missing.Add("Radiance");
                if (!hasEnergyPlus) missing.Add("EnergyPlus");
                if (!hasFluidX3D) missing.Add("FluidX3D");
                string missingMsg = "Missing: " + string.Join(", ", missing);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, missingMsg);
                logs += missingMsg + "\n";
                Message = missingMsg;
            }

            // Requested installs run one after another in this order, and each appends its own
            // result text to the log.
            if (installRadiance)
            {
                logs += ToolInstaller.InstallRadiance();
                ResetToggle("Install Radiance");
            }
            if (installEnergyPlus)
            {
                logs += ToolInstaller.InstallEnergyPlus();
                ResetToggle("Install EnergyPlus");
            }
            if (installFluidX3D)
            {
                logs += InstallFluidX3D();
                ResetToggle("Install FluidX3D");
            }

            DA.SetData(0, logs);
        }

        /// <summary>
        /// True on every platform other than Windows, so Linux takes the same branches as macOS.
        /// </summary>
        private static readonly bool IsMac = !RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        /// <summary>
        /// Downloads the Radiance archive to a temp file, extracts it into a staging folder beside
        /// the install folder, swaps the staging folder in, and marks the binaries executable off
        /// Windows; every exception is caught and becomes the returned log line.
        /// </summary>
        private static string InstallRadiance()
        {
            string archive = ToolPaths.RadianceArchiveName;
            string url = ToolPaths.RadianceDownloadUrl;

            // The N format prints the GUID as 32 hex digits without hyphens, so each call gets its
            // own temp name and cannot overwrite an older or parallel download.
            string tempZip = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}-{archive}");

            string extractDir = Path.Combine(ToolPaths.InstallDir, ToolPaths.RadianceFolderName);

            // The earlier install is replaced only once the new one is extracted beside it.
            string stagingDir = extractDir + ".new";

            try
            {
                Directory.CreateDirectory(ToolPaths.InstallDir);

                // A staging folder left by an earlier failed run is removed first, because
                // ExtractToDirectory throws when a file it writes already exists.
                if (Directory.Exists(stagingDir))
                {
                    Directory.Delete(stagingDir, true);
                }

                using (var client = new WebClient())
                {
                    // This sets the TLS version for the whole process, not just this client,
                    // before the download starts.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    client.DownloadFile(url, tempZip);
                }

                // Until the move, the earlier install is untouched, so a failed download or
                // extraction leaves it in place.
                ZipFile.ExtractToDirectory(tempZip, stagingDir);
                if (Directory.Exists(extractDir))
                {
                    Directory.Delete(extractDir, true);
                }
                Directory.Move(stagingDir, extractDir);

                // Off Windows, every file under radiance/bin, subfolders included, keeps its
                // current mode and gains execute permission for user, group and others.
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    string binDir = Path.Combine(extractDir, "radiance", "bin");
                    if (Directory.Exists(binDir))
                    {
                        foreach (var file in Directory.GetFiles(binDir, "*", SearchOption.AllDirectories))
                        {
                            var mode = File.GetUnixFileMode(file);
                            File.SetUnixFileMode(file, mode | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
                        }
                    }
                }

                return $"Radiance installed to {extractDir}.\n";
            }
            catch (Exception ex)
            {
                return $"Error installing Radiance: {ex.Message}\n";
            }
            finally
            {
                // The temp archive is deleted on both success and failure, and any error while
                // deleting is ignored so it cannot replace the returned log text.
                try { File.Delete(tempZip); } catch { }
            }
        }

        /// <summary>
        /// Downloads the platform installer to a uniquely named temp file and starts it; the
        /// installer is not awaited, so the result only says it was launched and the temp file
        /// stays for the installer to use.
        /// </summary>
        private static string InstallEnergyPlus()
        {
            // Launch the platform installer rather than invoking it headlessly.
            string url = ToolPaths.EnergyPlusDownloadUrl;
            string installerExt = IsMac ? ".dmg" : ".exe";

            string tempInstaller = Path.Combine(Path.GetTempPath(),
                $"EnergyPlus-{ToolPaths.EnergyPlusVersion}-Installer-{Guid.NewGuid():N}{installerExt}");

            try
            {
                using (var client = new WebClient())
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    client.DownloadFile(url, tempInstaller);
                }

                if (!File.Exists(tempInstaller))
                {
                    return "Error: EnergyPlus installer download failed.\n";
                }

                // On macOS the open command gets the image path as a separate argument, so spaces
                // in the temp path need no quoting.
                if (IsMac)
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "open",
                        UseShellExecute = false
                    };
                    psi.ArgumentList.Add(tempInstaller);
                    Process.Start(psi);
                }
                else
                {
                    var psi = new ProcessStartInfo(tempInstaller) { UseShellExecute = true };
                    Process.Start(psi);
                }
                return $"EnergyPlus installer launched from {tempInstaller}. Complete the installation manually.\n";
            }
            catch (Exception ex)
            {
                return $"Error installing EnergyPlus: {ex.Message}\n";
            }
        }

        /// <summary>
        /// Fetches the FluidX3D source at the commit ResolvePinnedCommit returns into the default
        /// source folder, and returns that folder, a non-commercial license notice and the text
        /// Ensure reports; any exception comes back as an error line instead.
        /// </summary>
        private static string InstallFluidX3D()
        {
            // FluidX3D ships no binaries — clone the pinned source tree.
            try
            {
                FluidX3DSource.Ensure(FluidX3DSource.DefaultSourceDirectory, false, out string info, FluidX3DSource.ResolvePinnedCommit());
                return $"FluidX3D source ready at {FluidX3DSource.DefaultSourceDirectory}.\n" +
                       $"LICENSE: FluidX3D is free for non-commercial use only (research/education/personal). " +
                       $"Commercial use is not permitted. See the FluidX3D LICENSE (ProjectPhysX/FluidX3D).\n{info}\n";
            }
            catch (Exception ex)
            {
                return $"Error installing FluidX3D: {ex.Message}\n";
            }
        }
    }
}
