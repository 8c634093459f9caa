// Docker image profile for the combined Radiance + EnergyPlus stack.

namespace Radiance;

public sealed class RadEpInstallProfile
{
    public required string Name { get; init; }

    public required string DockerImageName { get; init; }

    public string DockerPlatform { get; init; } = "linux/amd64";

    public string DockerRadianceBin { get; init; } = "/opt/radiance/bin";

    public string DockerRadianceLib { get; init; } = "/opt/radiance/lib";

    /// <summary>
    /// The path is built from the EnergyPlus version in dashed form, so it only matches an image
    /// that installs that version.
    /// </summary>
    public string DockerEnergyPlusDir { get; init; } = $"/usr/local/EnergyPlus-{ToolPaths.EnergyPlusVersionDashed}";

    // Image for the DDS path (annual_daylight_DDS.sh).
    public string? DdsDockerImageName { get; init; }

    /// <summary>
    /// When this is null, the DDS path has no platform of its own.
    /// </summary>
    public string? DdsDockerPlatform { get; init; }

    // True on arm64 hosts; selects the native linux/arm64 image tags.
    private static bool IsArm64Host => MetaFOAM.OpenFoamInstallProfile.NativeDockerPlatform == "linux/arm64";

    /// <summary>
    /// The host architecture is read once, when this static is first used. Image tag and platform
    /// are chosen together so they stay consistent.
    /// </summary>
    public static RadEpInstallProfile Default { get; } = new()
    {
        Name = "Radiance-rad6R0P2_EnergyPlus-26.1.0",
        // arm64 tag on arm64 hosts, amd64 tag elsewhere.
        DockerImageName = IsArm64Host
            ? "docker.io/examplelab/radiance-energyplus:rad6R0P2-ep2610-arm64"
            : "docker.io/examplelab/radiance-energyplus:rad6R0P2-ep2610",
        DockerPlatform = IsArm64Host ? "linux/arm64" : "linux/amd64",
    };
}
