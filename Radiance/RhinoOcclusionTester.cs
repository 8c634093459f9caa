/*
 * Implements the occlusion interface by ray-casting against one Rhino mesh, and reports no
 * occlusion when that mesh is null or has no faces.
 */
using MetaFOAM;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Radiance
{
    /// <summary>
    /// Occlusion testing against a single Rhino Mesh obstacle.
    /// </summary>
    public sealed class RhinoOcclusionTester : IOcclusionTester
    {
        private readonly Mesh _obstacle;
        private readonly bool _hasGeometry;

        public RhinoOcclusionTester(Mesh obstacle)
        {
            _obstacle = obstacle;
            _hasGeometry = obstacle != null && obstacle.Faces.Count > 0;
        }

        /// <summary>
        /// The direction is unitized, so the ray parameter is a distance: only hits between the
        /// endpoints count. Coincident endpoints count as unoccluded.
        /// </summary>
        public bool Occluded(Vec3 from, Vec3 to)
        {
            if (!_hasGeometry) return false;
            Vector3d dir = new Vector3d(to.X - from.X, to.Y - from.Y, to.Z - from.Z);
            double dist = dir.Length;
            if (dist < 1e-12) return false;
            dir /= dist;
            double hit = Rhino.Geometry.Intersect.Intersection.MeshRay(_obstacle, new Ray3d(new Point3d(from.X, from.Y, from.Z), dir));
            return hit >= 0 && hit <= dist;
        }

        /// <summary>
        /// Unbounded ray: any hit in front of the origin counts, however far away.
        /// </summary>
        public bool HitsAlongRay(Vec3 origin, Vec3 direction)
        {
            if (!_hasGeometry) return false;
            var ray = new Ray3d(new Point3d(origin.X, origin.Y, origin.Z), new Vector3d(direction.X, direction.Y, direction.Z));
            return Rhino.Geometry.Intersect.Intersection.MeshRay(_obstacle, ray) >= 0;
        }
    }
}
