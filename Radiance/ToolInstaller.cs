/*
 * Installs the external simulation tools. Radiance is downloaded as an archive, extracted to a
 * staging folder and swapped into the install directory, while EnergyPlus has its installer
 * downloaded and launched for the user to finish. Paths and addresses come from ToolPaths, and
 * both methods report success or failure as a message string instead of throwing.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace Radiance;

public static class ToolInstaller
{
    private static readonly bool IsWindows =
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    public static string InstallRadiance()
    {
        string url = ToolPaths.RadianceDownloadUrl;
        string target = Path.Combine(ToolPaths.InstallDir, ToolPaths.RadianceFolderName);
        // A random part in the temp file name keeps concurrent or repeated installs from sharing a
        // file.
        string tempZip = Path.Combine(Path.GetTempPath(),
            $"{Guid.NewGuid():N}-{ToolPaths.RadianceArchiveName}");

        // The archive is extracted beside any earlier install, which is replaced only once the
        // download and extraction have succeeded, so old and new files never mix.
        string staging = target + ".new";
        try
        {
            Directory.CreateDirectory(ToolPaths.InstallDir);
            // A staging folder left by an earlier failed run is removed so that extraction starts
            // from an empty folder.
            if (Directory.Exists(staging))
                Directory.Delete(staging, true);

            Download(url, tempZip);
            ZipFile.ExtractToDirectory(tempZip, staging);
            // Directory.Move needs the destination to be absent, so the old install is deleted
            // just before the move.
            if (Directory.Exists(target))
                Directory.Delete(target, true);
            Directory.Move(staging, target);
            // On non-Windows systems, execute bits are added to everything under radiance/bin so
            // the tools can be launched.
            if (!IsWindows)
                ChmodExecutable(Path.Combine(target, "radiance", "bin"));

            return $"Radiance installed to {target}.\n";
        }
        catch (Exception ex)
        {
            return $"Error installing Radiance: {ex.Message}\n";
        }
        finally
        {
            // The downloaded archive is removed whether installation succeeded or not; a failure
            // to delete it is ignored.
            try { File.Delete(tempZip); } catch { }
        }
    }

    /// <summary>
    /// The downloaded installer is not deleted here, since the launched installer still reads it.
    /// </summary>
    public static string InstallEnergyPlus()
    {
        string url = ToolPaths.EnergyPlusDownloadUrl;
        string ext = IsWindows ? ".exe" : ".dmg";
        string tempFile = Path.Combine(Path.GetTempPath(),
            $"EnergyPlus-{ToolPaths.EnergyPlusVersion}-Installer-{Guid.NewGuid():N}{ext}");

        try
        {
            Download(url, tempFile);
            if (!File.Exists(tempFile))
                return "Error: EnergyPlus installer download failed.\n";

            if (IsWindows)
            {
                Process.Start(tempFile);
            }
            else
            {
                // On non-Windows systems, the disk image is handed to the open command.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "open",
                    UseShellExecute = false,
                    ArgumentList = { tempFile }
                });
            }

            return $"EnergyPlus installer launched from {tempFile}. Complete the install manually.\n";
        }
        catch (Exception ex)
        {
            return $"Error installing EnergyPlus: {ex.Message}\n";
        }
    }

    /// <summary>
    /// Blocks until the whole body is written. ResponseHeadersRead streams the body to disk instead
    /// of buffering it. A non-success status throws, and the callers turn that into an error
    /// message.
    /// </summary>
    private static void Download(string url, string destination)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        using var response = http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
        response.EnsureSuccessStatusCode();
        using var src = response.Content.ReadAsStream();
        using var dst = File.Create(destination);
        src.CopyTo(dst);
    }

    /// <summary>
    /// Adds user, group and other execute permission to each file in the tree, keeping each file's
    /// existing bits; a missing folder is skipped.
    /// </summary>
    private static void ChmodExecutable(string binDir)
    {
        if (!Directory.Exists(binDir)) return;
        foreach (string file in Directory.GetFiles(binDir, "*", SearchOption.AllDirectories))
            File.SetUnixFileMode(file, File.GetUnixFileMode(file)
                | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
    }
}
