using MetaFOAM;

namespace Radiance;

/// <summary>
/// Shading-occlusion tests against building mask geometry.
/// </summary>
public interface IOcclusionTester
{
    /// <summary>True when the straight segment from <paramref name="from"/> to <paramref name="to"/> is occluded.</summary>
    bool Occluded(Vec3 from, Vec3 to);

    /// <summary>True when the ray from <paramref name="origin"/> along <paramref name="direction"/> hits occluding geometry.</summary>
    bool HitsAlongRay(Vec3 origin, Vec3 direction);
}

/// <summary>
/// <see cref="IOcclusionTester"/> that occludes nothing.
/// </summary>
public sealed class NoOcclusion : IOcclusionTester
{
    public bool Occluded(Vec3 from, Vec3 to) => false;
    /// <summary>
    /// With this tester every sun position in front of a probe counts as visible, so direct
    /// radiation is never shaded.
    /// </summary>
    public bool HitsAlongRay(Vec3 origin, Vec3 direction) => false;
}
