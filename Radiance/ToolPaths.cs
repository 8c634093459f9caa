/*
 * Central source of install locations, download addresses and file names for Radiance and
 * EnergyPlus, chosen by operating system and process architecture. Any platform other than Windows
 * takes the macOS names. ToolInstaller uses the archive, folder and address properties to install.
 * The directory properties can be overridden, and a blank value restores the default. The
 * Is...Installed properties answer without throwing, while the Check methods throw with a message
 * saying what is missing.
 */
using System.Runtime.InteropServices;

namespace Radiance;

public static class ToolPaths
{
    private static readonly bool IsWindows =
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    private static readonly bool IsArm64 =
        RuntimeInformation.ProcessArchitecture == Architecture.Arm64;

    /// <summary>
    /// On Windows the local application data folder is used, elsewhere the roaming one; the Create
    /// option makes sure the base folder exists.
    /// </summary>
    public static string InstallDir { get; } = Path.Combine(
        Environment.GetFolderPath(IsWindows
            ? Environment.SpecialFolder.LocalApplicationData
            : Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "Eddy3D");

    public const string RadianceReleaseTag = "rad6R0P2";
    public const string RadianceBuildId = "c1700d56";
    public const string RadianceWindowsArchiveName = $"Radiance_{RadianceBuildId}_Windows.zip";
    public const string RadianceMacOSArchiveName = $"Radiance_{RadianceBuildId}_OSX.zip";
    public const string RadianceMacOSArm64ArchiveName = $"Radiance_{RadianceBuildId}_OSX_arm64.zip";
    public const string RadianceWindowsFolderName = $"Radiance_{RadianceBuildId}_Windows";
    public const string RadianceMacOSFolderName = $"Radiance_{RadianceBuildId}_OSX";
    public const string RadianceMacOSArm64FolderName = $"Radiance_{RadianceBuildId}_OSX_arm64";
    public const string EnergyPlusVersion = "26.1.0";
    public const string EnergyPlusBuildId = "6f2e40d102";
    /// <summary>
    /// Dots become dashes, so a version 1.2.3 reads 1-2-3 in folder names.
    /// </summary>
    public static string EnergyPlusVersionDashed => EnergyPlusVersion.Replace('.', '-');

    private static string DefaultRadianceDir()
    {
        // The macOS archives contain a nested radiance folder, which is the same folder
        // ToolInstaller marks executable.
        if (!IsWindows)
            return Path.Combine(InstallDir, IsArm64 ? RadianceMacOSArm64FolderName : RadianceMacOSFolderName, "radiance");
        return Path.Combine(InstallDir, RadianceWindowsFolderName);
    }

    /// <summary>
    /// Fixed locations: under /Applications on non-Windows systems, and at the root of drive C on
    /// Windows.
    /// </summary>
    private static string DefaultEnergyPlusDir()
    {
        if (!IsWindows)
            return $"/Applications/EnergyPlus-{EnergyPlusVersionDashed}";
        return Path.Combine(@"C:\", $"EnergyPlusV{EnergyPlusVersionDashed}");
    }

    public static string RadianceArchiveName =>
        IsWindows ? RadianceWindowsArchiveName : (IsArm64 ? RadianceMacOSArm64ArchiveName : RadianceMacOSArchiveName);

    public static string RadianceFolderName =>
        IsWindows ? RadianceWindowsFolderName : (IsArm64 ? RadianceMacOSArm64FolderName : RadianceMacOSFolderName);

    public static string RadianceDownloadUrl =>
        $"https://github.com/LBNL-ETA/Radiance/releases/download/{RadianceReleaseTag}/{RadianceArchiveName}";

    /// <summary>
    /// On Windows the name selects the arm64 or x86_64 build; elsewhere it selects between two disk
    /// images by architecture.
    /// </summary>
    public static string EnergyPlusInstallerName
    {
        get
        {
            if (IsWindows)
                return $"EnergyPlus-{EnergyPlusVersion}-{EnergyPlusBuildId}-Windows-{(IsArm64 ? "arm64" : "x86_64")}.exe";
            return IsArm64
                ? $"EnergyPlus-{EnergyPlusVersion}-{EnergyPlusBuildId}-Darwin-macOS13-arm64.dmg"
                : $"EnergyPlus-{EnergyPlusVersion}-{EnergyPlusBuildId}-Darwin-macOS12.1-x86_64.dmg";
        }
    }

    public static string EnergyPlusDownloadUrl =>
        $"https://github.com/NREL/EnergyPlus/releases/download/v{EnergyPlusVersion}/{EnergyPlusInstallerName}";

    private static string _radianceDir = DefaultRadianceDir();
    public static string RadianceDir
    {
        get => _radianceDir;
        // Null or blank input resets the value to the default folder. Anything else is trimmed, so
        // "  D:\rad " is stored as "D:\rad".
        set => _radianceDir = string.IsNullOrWhiteSpace(value) ? DefaultRadianceDir() : value.Trim();
    }
    public static string RadianceBinDir => Path.Combine(RadianceDir, "bin");
    public static string RadianceLibDir => Path.Combine(RadianceDir, "lib");

    private static string _energyPlusDir = DefaultEnergyPlusDir();
    public static string EnergyPlusDir
    {
        get => _energyPlusDir;
        set => _energyPlusDir = string.IsNullOrWhiteSpace(value) ? DefaultEnergyPlusDir() : value.Trim();
    }
    public static string EnergyPlusExe => Path.Combine(EnergyPlusDir,
        IsWindows ? "energyplus.exe" : "energyplus");

    /// <summary>
    /// Returns the full executable path when the file exists in binDir, adding .exe on Windows;
    /// otherwise only the bare command name is returned.
    /// </summary>
    public static string ResolveExePath(string binDir, string command)
    {
        var exe = Path.Combine(binDir, command + (IsWindows ? ".exe" : ""));
        return File.Exists(exe) ? exe : command;
    }

    /// <summary>
    /// The oconv executable serves as the marker for a usable Radiance install.
    /// </summary>
    public static bool IsRadianceInstalled =>
        Directory.Exists(RadianceBinDir) && File.Exists(Path.Combine(RadianceBinDir, IsWindows ? "oconv.exe" : "oconv"));

    public static bool IsEnergyPlusInstalled =>
        File.Exists(EnergyPlusExe);

    /// <summary>
    /// Distinguishes a missing Radiance folder from a folder without its binaries, throwing
    /// FileNotFoundException in either case.
    /// </summary>
    public static void CheckRadiance()
    {
        if (!Directory.Exists(RadianceDir))
            throw new FileNotFoundException($"Radiance not found at {RadianceDir}. Install it via the 'Install Engines' component.");
        if (!File.Exists(Path.Combine(RadianceBinDir, IsWindows ? "oconv.exe" : "oconv")))
            throw new FileNotFoundException($"Radiance binaries not found in {RadianceBinDir}.");
    }

    /// <summary>
    /// Same two-step check for EnergyPlus: first the folder, then the executable.
    /// </summary>
    public static void CheckEnergyPlus()
    {
        if (!Directory.Exists(EnergyPlusDir))
            throw new FileNotFoundException($"EnergyPlus {EnergyPlusVersion} not found at {EnergyPlusDir}. Install it via the 'Install Engines' component.");
        if (!File.Exists(EnergyPlusExe))
            throw new FileNotFoundException($"EnergyPlus executable not found at {EnergyPlusExe}.");
    }
}
