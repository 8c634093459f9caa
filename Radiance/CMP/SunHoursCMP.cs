/*
 * Grasshopper component that counts, for each analysis point, how many hours in a chosen range
 * have direct sun, by tracing rays against context geometry. SolveInstance validates the inputs,
 * flattens every mesh face into one coordinate array through Triangulate and AddTriangle, builds a
 * ShadowBvh from that array, and turns the hourly elevation and azimuth lists into sun vectors for
 * the hour range. It then passes points, sun vectors and optional normals to SunHoursSolver.Solve.
 * The hours and fractions it returns are written to the outputs, with Ramp colours and a timing
 * report kept in _summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Grasshopper.Kernel;
using MetaFOAM;
using Rhino.Geometry;

namespace Radiance.CMP
{
    /// <summary>
    /// Direct sun hours and shadow by ray casting — an interactive preview, not a Radiance simulation.
    /// </summary>
    public class SunHoursCMP : GH_Component
    {
        /// <summary>
        /// Holds the report text from the most recent solve; it is overwritten each time and starts
        /// empty.
        /// </summary>
        private string _summary = "";

        public SunHoursCMP()
            : base("Sun Hours", "SunHrs",
                "Direct sun hours and shadow by ray casting — an interactive preview, not a Radiance simulation.",
                "Eddy3D", "11 | MRT · Radiation")
        {
        }

        /// <summary>
        /// Grasshopper uses this fixed Guid to reconnect the component in saved definitions, so
        /// changing it would orphan existing instances.
        /// </summary>
        public override Guid ComponentGuid => new Guid("F2A47C8B-51D6-4E93-B70A-8C4D9E1F2306");
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // A bitmap from the shared icon set takes priority; the hand-drawn 24x24 icon
                // below is only built when For returns null.
                var bitmap = GUI.Eddy3DIcons.For(Name);
                if (bitmap != null) return bitmap;
                // A sun over a low building with draped shadow.
                var icon = new System.Drawing.Bitmap(24, 24);
                using (var g = System.Drawing.Graphics.FromImage(icon))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(System.Drawing.Color.Transparent);
                    using (var sun = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(240, 190, 60)))
                        g.FillEllipse(sun, 3, 2, 9, 9);
                    // Three short sun rays, each shifted 1 px right and 2 px down from the
                    // previous one.
                    using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(240, 190, 60), 1.2f))
                        for (int i = 0; i < 3; i++)
                            g.DrawLine(pen, 12 + i, 11 + i * 2, 15 + i, 13 + i * 2);
                    using (var body = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(90, 100, 110)))
                        g.FillRectangle(body, 13, 9, 8, 8);
                    // An alpha of 120 makes the shadow quad translucent; it runs from the building
                    // base out to the left.
                    using (var shade = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(120, 40, 60, 90)))
                        g.FillPolygon(shade, new[]
                        {
                            new System.Drawing.Point(13, 17), new System.Drawing.Point(21, 17),
                            new System.Drawing.Point(21, 21), new System.Drawing.Point(5, 21),
                        });
                }
                return icon;
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Context", "C",
                "Shading geometry: buildings, terrain, canopies. Meshes are triangulated internally.",
                GH_ParamAccess.list);
            pManager.AddPointParameter("Points", "P", "Analysis points.", GH_ParamAccess.list);
            pManager.AddVectorParameter("Normals", "N",
                "Optional per-point surface normals. When supplied, a sun below a point's own horizon counts " +
                "as shaded without tracing — a floor cannot be lit from beneath.", GH_ParamAccess.list);
            // Index 2 is Normals; marking it optional lets the component solve without it, and the
            // normal list then stays empty.
            pManager[2].Optional = true;
            pManager.AddNumberParameter("Sun Elevation", "El",
                "Hourly solar elevation (degrees). Hours at or below 0 are treated as night.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Sun Azimuth", "Az",
                "Hourly solar azimuth (degrees clockwise from north), aligned with Sun Elevation.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Start Hour", "S",
                "First hour of the period (0-8759).", GH_ParamAccess.item, 0);
            pManager.AddIntegerParameter("End Hour", "E",
                "Last hour of the period, exclusive.", GH_ParamAccess.item, 8760);
            pManager.AddNumberParameter("Offset", "O",
                "Distance to lift each point off its surface before tracing. Analysis grids usually sit ON " +
                "geometry that also shades, and without this every point shadows itself.", GH_ParamAccess.item, 0.01);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Sun Hours", "H", "Hours of direct sun at each point.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Fraction", "F", "Sunlit hours as a fraction of the daylight hours considered (0-1).", GH_ParamAccess.list);
            pManager.AddColourParameter("Colors", "Col", "Per-point colour ramp over the sunlit fraction, for a mesh or point preview.", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "Rays traced, daylight hours, and elapsed time.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            var meshes = new List<Mesh>();
            da.GetDataList(0, meshes);

            var pointList = new List<Point3d>();
            // GetDataList returns false for an unconnected input, and a connected but empty list
            // is rejected the same way.
            if (!da.GetDataList(1, pointList) || pointList.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "At least one analysis point is required.");
                return;
            }

            var normalList = new List<Vector3d>();
            da.GetDataList(2, normalList);
            // Normals are matched to points by index, so the counts must be equal; zero normals
            // means they are not used at all.
            if (normalList.Count > 0 && normalList.Count != pointList.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Normals ({normalList.Count}) must match Points ({pointList.Count}), or be left empty.");
                return;
            }

            var elevations = new List<double>();
            var azimuths = new List<double>();
            // Because of short-circuiting, azimuths are read only after elevations were read
            // successfully.
            if (!da.GetDataList(3, elevations) || !da.GetDataList(4, azimuths) || elevations.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Sun Elevation and Azimuth are required. Connect them from a weather component.");
                return;
            }
            if (elevations.Count != azimuths.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Sun Elevation ({elevations.Count}) and Azimuth ({azimuths.Count}) must be the same length.");
                return;
            }

            // These values match the registered defaults, and GetData leaves a variable unchanged
            // when it fails to read.
            int startHour = 0, endHour = 8760;
            double offset = 0.01;
            da.GetData(5, ref startHour);
            da.GetData(6, ref endHour);
            da.GetData(7, ref offset);
            // End Hour is exclusive, so a range such as 5 to 5 is empty and rejected, while 0 to
            // 8760 covers a full year.
            if (endHour <= startHour)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "End Hour must be greater than Start Hour.");
                return;
            }

            var sun = SunHoursSolver.SunVectorsFromWeather(elevations, azimuths, startHour, endHour);
            // An empty sun list is only a warning; the solve still runs and reports zero hours.
            if (sun.Count == 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "No daylight hours in the selected period — every point reports zero sun hours.");

            var flat = Triangulate(meshes);
            // Warns only when meshes were supplied but produced no triangles, which includes all
            // of them being null or invalid. An unconnected Context simply casts no shade.
            if (flat.Length == 0 && meshes.Count > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Context meshes contain no faces; nothing will cast shade.");

            // One stopwatch times both stages: bvhMs is taken before tracing, so trace time is the
            // total minus the build time.
            var watch = Stopwatch.StartNew();
            var bvh = new ShadowBvh(flat);
            long bvhMs = watch.ElapsedMilliseconds;

            // Normals are passed as null rather than an empty list when none were given. The
            // default token can never be cancelled.
            SunHoursResult result = SunHoursSolver.Solve(
                bvh,
                pointList.Select(p => new Vec3(p.X, p.Y, p.Z)).ToList(),
                sun,
                normalList.Count > 0
                    ? normalList.Select(n => new Vec3(n.X, n.Y, n.Z)).ToList()
                    : null,
                offset,
                1.0,
                default(System.Threading.CancellationToken));
            watch.Stop();

            _summary = $"{pointList.Count:N0} points x {result.DaylightHours:N0} sun positions " +
                       $"= {result.RaysTraced:N0} rays against {bvh.TriangleCount:N0} triangles\n" +
                       $"BVH build {bvhMs} ms, trace {watch.ElapsedMilliseconds - bvhMs} ms\n" +
                       $"{result.NightHours:N0} night hours skipped";

            da.SetDataList(0, result.SunlitHours);
            da.SetDataList(1, result.SunlitFraction);
            da.SetDataList(2, result.SunlitFraction.Select(Ramp));
            da.SetData(3, _summary);
            // The canvas message shows the total time, BVH build included.
            Message = $"{watch.ElapsedMilliseconds} ms";
        }

        /// <summary>
        /// Each triangle becomes nine consecutive doubles (three xyz vertices). A quad ABCD is
        /// split along the A-C diagonal into ABC and ACD, so a mesh of 10 quads gives 20 triangles
        /// and 180 doubles.
        /// </summary>
        private static double[] Triangulate(IEnumerable<Mesh> meshes)
        {
            var flat = new List<double>();
            foreach (var mesh in meshes)
            {
                // Null or invalid meshes are skipped without a message.
                if (mesh is null || !mesh.IsValid) continue;
                // Vertex positions are copied into an array once per mesh and then looked up by
                // each face's indices.
                var vertices = mesh.Vertices.ToPoint3dArray();
                foreach (var face in mesh.Faces)
                {
                    AddTriangle(flat, vertices[face.A], vertices[face.B], vertices[face.C]);
                    if (face.IsQuad) AddTriangle(flat, vertices[face.A], vertices[face.C], vertices[face.D]);
                }
            }
            return flat.ToArray();
        }

        private static void AddTriangle(List<double> flat, Point3d a, Point3d b, Point3d c)
        {
            flat.Add(a.X); flat.Add(a.Y); flat.Add(a.Z);
            flat.Add(b.X); flat.Add(b.Y); flat.Add(b.Z);
            flat.Add(c.X); flat.Add(c.Y); flat.Add(c.Z);
        }

        // Blue (shaded) -> amber (sunlit).
        private static System.Drawing.Color Ramp(double fraction)
        {
            // Clamping keeps the colour channels within 0 to 255 even if a fraction falls outside
            // 0 to 1.
            double t = Math.Min(1, Math.Max(0, fraction));
            // Two linear segments meet at t = 0.5, where both give (230, 200, 160). For example, t
            // = 0 gives (30, 60, 120), t = 0.25 gives u = 0.5 and (130, 130, 140), and t = 1 gives
            // v = 1 and (255, 255, 40). The int casts truncate.
            if (t < 0.5)
            {
                double u = t / 0.5;
                return System.Drawing.Color.FromArgb(
                    (int)(30 + u * 200), (int)(60 + u * 140), (int)(120 + u * 40));
            }
            double v = (t - 0.5) / 0.5;
            return System.Drawing.Color.FromArgb(
                (int)(230 + v * 25), (int)(200 + v * 55), (int)(160 - v * 120));
        }
    }
}
