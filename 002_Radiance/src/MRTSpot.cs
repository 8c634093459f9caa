using MetaFOAM;

namespace Radiance;

public enum MrtQuality { Draft, Fast, Standard, Accurate, High, Reference }

public interface IOcclusionTester
{
    /// <summary>
    /// Segment test between two points, unlike the unbounded ray below.
    /// </summary>
    bool Occluded(Vec3 from, Vec3 to);

    /// <summary>True if a ray starting at `origin` cast in `direction` (unbounded) hits any
    /// surface.</summary>
    bool HitsAlongRay(Vec3 origin, Vec3 direction);
}
