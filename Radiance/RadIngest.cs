/*
 * Converts Rhino geometry into the radiation model's polygons and probes, builds a hemispherical
 * sky dome with a colour gradient for display, and writes Radiance scene and sensor files. Meshes
 * pass through MeshToPolygons or MeshToProbes, where each face's area comes from splitting quads
 * along the A–C diagonal. BuildSkyDome builds the dome with BuildSkyDomeMesh and then turns it
 * into sky polygons with MeshToPolygons. WriteSceneFiles and WriteSensorsPts write text output in
 * invariant culture, so decimals stay dot-separated whatever the machine locale.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using MetaFOAM;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;

namespace Radiance
{
    public static class RadIngest
    {
        /// <summary>
        /// Upper bound for the quad-sphere subdivision level; BuildSkyDomeMesh clamps requests to 0
        /// through this value.
        /// </summary>
        public const int MaxQuadSphereSubdivisions = 8;
        private static readonly Color HorizonColor = Color.FromArgb(219, 233, 242);
        private static readonly Color ZenithColor = Color.FromArgb(45, 92, 160);
        /// <summary>
        /// Preview transparency runs from this value at the horizon band to ZenithTransparency at
        /// the top band.
        /// </summary>
        private const double HorizonTransparency = 0.72;
        private const double ZenithTransparency = 0.88;

        public static Vec3 V(Point3d p) => new Vec3(p.X, p.Y, p.Z);
        public static Vec3 V(Point3f p) => new Vec3(p.X, p.Y, p.Z);
        public static Vec3 V(Vector3d v) => new Vec3(v.X, v.Y, v.Z);

        /// <summary>
        /// Emits one polygon per face with a unit face normal, the face centre as centroid, and the
        /// area of triangle A-B-C plus triangle A-C-D for quads. A 1×1 square quad gives 0.5 + 0.5
        /// = 1. A null mesh gives an empty list.
        /// </summary>
        public static List<RadPolygon> MeshToPolygons(Mesh mesh, RadiationSurfaceType type, string name,
                                       SimulationType sim, double refl = 0.5)
        {
            var result = new List<RadPolygon>();
            if (mesh == null) return result;
            mesh.FaceNormals.ComputeFaceNormals();
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                MeshFace face = mesh.Faces[i];
                Vector3f n = mesh.FaceNormals[i];
                n.Unitize();

                Point3d a = mesh.Vertices[face.A];
                Point3d b = mesh.Vertices[face.B];
                Point3d c = mesh.Vertices[face.C];
                double area = Vector3d.CrossProduct(b - a, c - a).Length * 0.5;

                Vec3[] verts;
                if (face.IsQuad)
                {
                    Point3d d = mesh.Vertices[face.D];
                    area += Vector3d.CrossProduct(c - a, d - a).Length * 0.5;
                    verts = new[] { V(a), V(b), V(c), V(mesh.Vertices[face.D]) };
                }
                else
                {
                    verts = new[] { V(a), V(b), V(c) };
                }
                result.Add(new RadPolygon
                {
                    Centroid = V(mesh.Faces.GetFaceCenter(i)),
                    Normal = V(n),
                    Area = area,
                    Vertices = verts,
                    refl = refl,
                    Name = name,
                    Type = type,
                    SimulationType = sim
                });
            }
            return result;
        }

        /// <summary>
        /// Uses the same per-face centre, unit normal and triangle-split area as MeshToPolygons,
        /// but produces sensor probes.
        /// </summary>
        public static List<RadProbe> MeshToProbes(Mesh mesh)
        {
            var result = new List<RadProbe>();
            if (mesh == null) return result;
            mesh.FaceNormals.ComputeFaceNormals();
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                MeshFace face = mesh.Faces[i];
                Vector3f n = mesh.FaceNormals[i];
                n.Unitize();

                Point3d a = mesh.Vertices[face.A];
                Point3d b = mesh.Vertices[face.B];
                Point3d c = mesh.Vertices[face.C];
                double area = Vector3d.CrossProduct(b - a, c - a).Length * 0.5;
                if (face.IsQuad)
                {
                    Point3d d = mesh.Vertices[face.D];
                    area += Vector3d.CrossProduct(c - a, d - a).Length * 0.5;
                }

                result.Add(new RadProbe
                {
                    Point = V(mesh.Faces.GetFaceCenter(i)),
                    Normal = V(n),
                    Area = area
                });
            }
            return result;
        }

        /// <summary>
        /// Every probe shares one normal, +Z unless one is given, and has area 1.0.
        /// </summary>
        public static List<RadProbe> PointsToProbes(IEnumerable<Point3d> points, Vector3d? normal = null)
        {
            Vector3d nrm = normal ?? Vector3d.ZAxis;
            nrm.Unitize();
            var result = new List<RadProbe>();
            foreach (var p in points)
                result.Add(new RadProbe { Point = V(p), Normal = V(nrm), Area = 1.0 });
            return result;
        }

        /// <summary>
        /// A positive patchSize sets both the minimum and maximum edge length, pushing faces toward
        /// that edge size; zero or negative keeps the default meshing parameters. Faces with area
        /// under 0.1 are dropped, and the parts are appended into a single mesh.
        /// </summary>
        public static Mesh BrepToMesh(Brep brep, double patchSize)
        {
            var mp = new MeshingParameters();
            if (patchSize > 0)
            {
                mp.MinimumEdgeLength = patchSize;
                mp.MaximumEdgeLength = patchSize;
            }
            var m = new Mesh();
            foreach (var face in brep.Faces)
            {
                using var sub = face.DuplicateFace(true);
                if (sub == null) continue;
                if (sub.GetArea() < 0.1) continue;
                var partials = Mesh.CreateFromBrep(sub, mp);
                // A face that fails to mesh yields null and is skipped.
                if (partials == null) continue;
                foreach (var p in partials) m.Append(p);
            }
            return m;
        }

        /// <summary>
        /// A null or vertex-less obstacle returns an empty list and an empty mesh. Otherwise the
        /// dome is sized from the obstacle's bounding box, and its faces become SKY polygons with
        /// the default 0.5 reflectance.
        /// </summary>
        public static (List<RadPolygon> Polygons, Mesh DisplayMesh) BuildSkyDome(Mesh obstacle,
                                                                                 int subdivisions = SkyDomeLevels.DefaultLevel)
        {
            if (obstacle == null || obstacle.Vertices.Count == 0)
                return (new List<RadPolygon>(), new Mesh());

            Mesh mesh = BuildSkyDomeMesh(obstacle.GetBoundingBox(false), subdivisions);
            var polys = MeshToPolygons(mesh, RadiationSurfaceType.Sky, "SKY", SimulationType.Ignore);
            return (polys, mesh);
        }

        public static Mesh BuildSkyDomeMesh(BoundingBox bounds, int subdivisions = SkyDomeLevels.DefaultLevel)
        {
            Mesh mesh = new Mesh();
            if (!bounds.IsValid)
                return mesh;

            // The dome sits on the lowest Z of the box at its XY centre. Its radius is the full
            // box diagonal, twice the distance from the centre to any corner, so the whole box
            // lies inside.
            Point3d center = new Point3d(bounds.Center.X, bounds.Center.Y, bounds.Min.Z);
            double radius = bounds.Diagonal.Length;
            if (radius <= 0)
                return mesh;

            // Out-of-range levels are clamped rather than rejected, so 12 becomes 8 and -1 becomes
            // 0.
            subdivisions = Math.Max(0, Math.Min(MaxQuadSphereSubdivisions, subdivisions));
            Mesh sphere = Mesh.CreateQuadSphere(new Sphere(center, radius), subdivisions);
            if (sphere == null)
                throw new InvalidOperationException(
                    $"Sky dome could not be built at {subdivisions} subdivisions " +
                    $"(valid range 0-{MaxQuadSphereSubdivisions}). Reduce Sky Dome Subdivisions.");
            sphere.FaceNormals.ComputeFaceNormals();

            var upperFaces = new List<int>();
            for (int i = 0; i < sphere.Faces.Count; i++)
            {
                Vector3f normal = sphere.FaceNormals[i];
                // The small negative tolerance keeps faces whose normals are horizontal at the
                // equator, so the dome reaches its base plane.
                if ((Vector3d)normal * Vector3d.ZAxis > -0.0001)
                    upperFaces.Add(i);
            }

            mesh = sphere.Faces.ExtractFaces(upperFaces);
            mesh.Vertices.CullUnused();
            mesh.Compact();
            mesh.FaceNormals.ComputeFaceNormals();
            // Reverses face orientation and normals of the outward-facing sphere patch so they
            // face the enclosed scene.
            mesh.Flip(true, true, true);
            mesh.RebuildNormals();
            mesh.Compact();
            ApplySkyGradient(mesh, center.Z, radius);
            return mesh;
        }

        private static void ApplySkyGradient(Mesh dome, double baseZ, double radius)
        {
            if (dome == null || dome.Vertices.Count == 0 || radius <= 0)
                return;

            dome.VertexColors.Clear();
            for (int i = 0; i < dome.Vertices.Count; i++)
            {
                // Height above the base is scaled by the radius and clamped to 0–1. The 0.65
                // exponent moves colour toward the zenith faster near the horizon. At t = 0.5 the
                // exponent gives about 0.637, so red becomes 219 + (45 − 219) × 0.637 ≈ 108.
                double t = Math.Max(0, Math.Min(1, (dome.Vertices[i].Z - baseZ) / radius));
                t = Math.Pow(t, 0.65);
                dome.VertexColors.Add(
                    Lerp(HorizonColor.R, ZenithColor.R, t),
                    Lerp(HorizonColor.G, ZenithColor.G, t),
                    Lerp(HorizonColor.B, ZenithColor.B, t));
            }
        }

        /// <summary>
        /// Because t stays within 0–1, the rounded result stays between the two byte values.
        /// </summary>
        private static int Lerp(byte from, byte to, double t) =>
            (int)Math.Round(from + (to - from) * t);

        /// <summary>
        /// Groups dome faces into horizontal bands by face-centre height, each band getting one
        /// colour and one transparency. Empty bands are skipped, so fewer than 'bands' meshes can
        /// come back. Flat or empty domes and bands &lt; 1 return an empty list.
        /// </summary>
        public static List<(Mesh Mesh, Color Colour, double Transparency)> BuildSkyDomePreviewBands(
            Mesh dome,
            int bands = 24)
        {
            var result = new List<(Mesh, Color, double)>();
            if (dome == null || dome.Faces.Count == 0 || bands < 1)
                return result;

            BoundingBox box = dome.GetBoundingBox(false);
            double baseZ = box.Min.Z;
            double height = box.Max.Z - baseZ;
            if (height <= 0)
                return result;

            dome.FaceNormals.ComputeFaceNormals();
            List<int>[] bandFaces = new List<int>[bands];
            for (int i = 0; i < bands; i++)
                bandFaces[i] = new List<int>();

            for (int i = 0; i < dome.Faces.Count; i++)
            {
                Point3d center = dome.Faces.GetFaceCenter(i);
                double t = Math.Max(0, Math.Min(1, (center.Z - baseZ) / height));
                // The Min keeps a face at the very top (t = 1) in the last band. With 24 bands, t
                // = 0.5 falls in band 12.
                int band = Math.Min(bands - 1, (int)(t * bands));
                bandFaces[band].Add(i);
            }

            for (int i = 0; i < bands; i++)
            {
                if (bandFaces[i].Count == 0) continue;
                // Colour comes from the band's midpoint height: band 0 of 24 uses 0.5 / 24 ≈ 0.021
                // before the exponent.
                double tile = (i + 0.5) / bands;
                double colorT = Math.Pow(tile, 0.65);
                Color colour = Color.FromArgb(
                    Lerp(HorizonColor.R, ZenithColor.R, colorT),
                    Lerp(HorizonColor.G, ZenithColor.G, colorT),
                    Lerp(HorizonColor.B, ZenithColor.B, colorT));
                double transparency =
                    HorizonTransparency + (ZenithTransparency - HorizonTransparency) * colorT;
                result.Add((BuildBand(dome, bandFaces[i]), colour, transparency));
            }
            return result;
        }

        /// <summary>
        /// Copies each face with its own fresh vertices, then merges identical ones so faces share
        /// vertices again.
        /// </summary>
        private static Mesh BuildBand(Mesh dome, List<int> faceIndices)
        {
            var mesh = new Mesh();
            foreach (int index in faceIndices)
            {
                MeshFace face = dome.Faces[index];
                int a = mesh.Vertices.Add(dome.Vertices[face.A]);
                int b = mesh.Vertices.Add(dome.Vertices[face.B]);
                int c = mesh.Vertices.Add(dome.Vertices[face.C]);
                if (face.IsQuad)
                    mesh.Faces.AddFace(a, b, c, mesh.Vertices.Add(dome.Vertices[face.D]));
                else
                    mesh.Faces.AddFace(a, b, c);
            }
            mesh.Vertices.CombineIdentical(true, true);
            mesh.Compact();
            mesh.RebuildNormals();
            return mesh;
        }

        /// <summary>
        /// Default grey reflectance per surface type when a surface carries no material data.
        /// </summary>
        private static double ReflFor(RadiationSurfaceType t) => t switch
        {
            RadiationSurfaceType.Building => 0.35,
            RadiationSurfaceType.Vegetation => 0.2,
            _ => 0.3,
        };

        private static string Pt(Point3f v) =>
            v.X.ToString(CultureInfo.InvariantCulture) + " " +
            v.Y.ToString(CultureInfo.InvariantCulture) + " " +
            v.Z.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Writes each face as a Radiance polygon named id_faceIndex: zero string and zero integer
        /// arguments, then 9 reals for a triangle or 12 for a quad, three coordinates per vertex.
        /// </summary>
        private static void AppendMeshPolygons(StringBuilder sb, Mesh mesh, string material, string id)
        {
            MeshVertexList verts = mesh.Vertices;
            for (int f = 0; f < mesh.Faces.Count; f++)
            {
                MeshFace face = mesh.Faces[f];
                if (face.IsTriangle)
                {
                    sb.Append(material).Append(" polygon ").Append(id).Append('_').Append(f).Append('\n');
                    sb.Append("0\n0\n9\n");
                    sb.Append(Pt(verts[face.A])).Append('\n')
                      .Append(Pt(verts[face.B])).Append('\n')
                      .Append(Pt(verts[face.C])).Append("\n\n");
                }
                else
                {
                    sb.Append(material).Append(" polygon ").Append(id).Append('_').Append(f).Append('\n');
                    sb.Append("0\n0\n12\n");
                    sb.Append(Pt(verts[face.A])).Append('\n')
                      .Append(Pt(verts[face.B])).Append('\n')
                      .Append(Pt(verts[face.C])).Append('\n')
                      .Append(Pt(verts[face.D])).Append("\n\n");
                }
            }
        }

        /// <summary>
        /// Writes scene.rad with materials and geometry, and sceneBlack.rad with the same polygons
        /// all assigned to black_mat. Surfaces that are null or have no occlusion faces are
        /// skipped, but their index still sets the s{i} ids of later surfaces.
        /// </summary>
        public static void WriteSceneFiles(IReadOnlyList<MrtSurface> surfaces, string radDir)
        {
            Directory.CreateDirectory(radDir);
            var scene = new StringBuilder();
            var black = new StringBuilder();
            // Plastic takes five reals: red, green, blue, specularity, roughness. All zeros makes
            // the surface non-reflective.
            black.Append("void plastic black_mat\n0\n0\n5 0 0 0 0 0\n\n");

            var declaredMaterials = new System.Collections.Generic.HashSet<string>();

            for (int i = 0; i < surfaces.Count; i++)
            {
                MrtSurface s = surfaces[i];
                if (s?.OcclusionMesh == null || s.OcclusionMesh.Faces.Count == 0)
                    continue;

                string material;
                RadMaterial? specification = s.Material;
                // Material choice goes in priority order: a verbatim Radiance definition, then a
                // per-surface plastic from Reflectance, then a shared plastic per surface type.
                // The declaredMaterials set keeps each material name from being written twice.
                if (specification != null &&
                    !string.IsNullOrWhiteSpace(specification.RadianceMaterial))
                {
                    // A user-supplied definition is written verbatim, once per name, and the
                    // polygons below refer to the name it declares (its third word).
                    material = specification.RadianceMaterial!.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                        .ElementAtOrDefault(2) ?? $"mat_s{i}";
                    if (declaredMaterials.Add(material))
                        scene.Append(specification.RadianceMaterial!.Trim()).Append("\n\n");
                }
                else if (specification?.Reflectance is double reflectance)
                {
                    // Named after the surface index, so each surface with an explicit reflectance
                    // gets its own definition. A reflectance of 0.35 writes "5 0.35 0.35 0.35 0
                    // 0".
                    material = $"mat_s{i}";
                    if (declaredMaterials.Add(material))
                    {
                        string value = reflectance.ToString(CultureInfo.InvariantCulture);
                        scene.Append("void plastic ").Append(material)
                            .Append("\n0\n0\n5 ")
                            .Append(value).Append(' ').Append(value).Append(' ').Append(value)
                            .Append(" 0 0\n\n");
                    }
                }
                else
                {
                    // Shared by every surface of that type, for example mat_building, and declared
                    // only the first time that type appears.
                    material = $"mat_{s.Type}".ToLowerInvariant();
                    if (declaredMaterials.Add(material))
                    {
                        string value = ReflFor(s.Type).ToString(CultureInfo.InvariantCulture);
                        scene.Append("void plastic ").Append(material)
                            .Append("\n0\n0\n5 ")
                            .Append(value).Append(' ').Append(value).Append(' ').Append(value)
                            .Append(" 0 0\n\n");
                    }
                }

                AppendMeshPolygons(scene, s.OcclusionMesh, material, $"s{i}");
                AppendMeshPolygons(black, s.OcclusionMesh, "black_mat", $"s{i}");
            }

            File.WriteAllText(Path.Combine(radDir, "scene.rad"), scene.ToString());
            File.WriteAllText(Path.Combine(radDir, "sceneBlack.rad"), black.ToString());
        }

        /// <summary>
        /// Writes one line per probe: position then normal, six numbers separated by spaces. Up to
        /// six decimals are kept and trailing zeros dropped, so 0.1234567 becomes 0.123457 and 1.50
        /// becomes 1.5. Area is not written.
        /// </summary>
        public static void WriteSensorsPts(IReadOnlyList<RadProbe> probes, string ptsPath)
        {
            static string N(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);
            var sb = new StringBuilder();
            foreach (RadProbe p in probes)
                sb.Append(N(p.Point.X)).Append(' ').Append(N(p.Point.Y)).Append(' ').Append(N(p.Point.Z))
                  .Append(' ').Append(N(p.Normal.X)).Append(' ').Append(N(p.Normal.Y)).Append(' ')
                  .Append(N(p.Normal.Z)).Append('\n');
            File.WriteAllText(ptsPath, sb.ToString());
        }
    }
}
