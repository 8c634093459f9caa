using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Radiance.ML;

/// <summary>
/// Spatial features of sensor positions against the building geometry: the distance to the
/// nearest building surface and the elevation of the roof straight below.
/// </summary>
public static class SpatialFeatures
{
    public readonly struct ProbeContext
    {
        public ProbeContext(double distanceToNearest, double roofElevation)
        {
            DistanceToNearest = distanceToNearest;
            RoofElevation = roofElevation;
        }

        /// <summary>Distance to the nearest building surface; NaN without buildings.</summary>
        public double DistanceToNearest { get; }

        /// <summary>Elevation of the building surface straight below; NaN where none is below.</summary>
        public double RoofElevation { get; }
    }

    /// <summary>The Breps with faces and the valid meshes; everything else is dropped.</summary>
    public static List<GeometryBase> ValidBuildings(IEnumerable<GeometryBase> buildings) =>
        buildings.Where(g => g is Brep { Faces.Count: > 0 } || g is Mesh { IsValid: true }).ToList();

    public static ProbeContext[] Measure(IReadOnlyList<Point3d> positions, IReadOnlyList<GeometryBase> buildings)
    {
        var meshes = new List<Mesh>();
        foreach (GeometryBase g in buildings)
        {
            if (g is Mesh m) meshes.Add(m);
            else if (g is Brep b)
            {
                var joined = new Mesh();
                foreach (Mesh part in Mesh.CreateFromBrep(b, new MeshingParameters())) joined.Append(part);
                meshes.Add(joined);
            }
        }

        var result = new ProbeContext[positions.Count];
        for (int i = 0; i < positions.Count; i++)
        {
            Point3d p = positions[i];
            double distance = double.NaN, roof = double.NaN, below = double.MaxValue;
            foreach (Mesh m in meshes)
            {
                double d = m.ClosestPoint(p).DistanceTo(p);
                if (double.IsNaN(distance) || d < distance) distance = d;
                double t = Intersection.MeshRay(m, new Ray3d(p, -Vector3d.ZAxis));
                if (t >= 0 && t < below) { below = t; roof = p.Z - t; }
            }
            result[i] = new ProbeContext(distance, roof);
        }
        return result;
    }
}
