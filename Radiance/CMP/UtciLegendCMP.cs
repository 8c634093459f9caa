/*
 * Classifies each incoming UTCI or PET value into a thermal-stress category and returns a color
 * and category name for every value. It also builds a matching legend: a row of colored quads,
 * text anchor points, label strings and centered text entities. SolveInstance reads the inputs and
 * resolves a single metric into a LegendProfile, which bundles categories, labels, colors,
 * interpolation anchors and classification functions, then passes that profile to every coloring
 * helper. The values also color disks at sensor points, a copy of the input mesh by vertex, or
 * disks at mesh face centers, chosen in BuildColoredMesh by which count matches the values. Smooth
 * mode replaces category colors with a ramp interpolated between the profile's anchors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using GUI;

namespace Radiance.CMP
{
    /// <summary>Creates ready-to-use UTCI and PET color categories and legends.</summary>
    public sealed class UtciLegendCMP : GH_Component
    {
        /// <summary>
        /// Color for non-finite values; its alpha of 0 makes it fully transparent wherever alpha is
        /// honored.
        /// </summary>
        private static readonly Color InvalidColor = Color.FromArgb(0, 128, 128, 128);
        /// <summary>
        /// Category ids in legend order, coldest first; index i here pairs with index i of the
        /// matching colors, labels and anchors. UTCI has ten categories, while PET below has nine,
        /// running -4 to 4.
        /// </summary>
        private static readonly int[] UtciCategories = { -5, -4, -3, -2, -1, 0, 1, 2, 3, 4 };
        private static readonly int[] PetCategories = { -4, -3, -2, -1, 0, 1, 2, 3, 4 };
        /// <summary>
        /// Ten UTCI colors from dark blue to dark red, one per UtciCategories entry; the fallback
        /// icon is also drawn from them.
        /// </summary>
        private static readonly Color[] Colors =
        {
            Color.FromArgb(49, 54, 149),
            Color.FromArgb(69, 117, 180),
            Color.FromArgb(116, 173, 209),
            Color.FromArgb(171, 217, 233),
            Color.FromArgb(224, 243, 248),
            Color.FromArgb(255, 255, 191),
            Color.FromArgb(254, 224, 144),
            Color.FromArgb(253, 174, 97),
            Color.FromArgb(244, 109, 67),
            Color.FromArgb(165, 0, 38)
        };

        /// <summary>
        /// PET has no tenth category, so its nine colors reuse the UTCI palette but drop Colors[4].
        /// PET's no-stress category at index 4 then takes the same pale yellow as UTCI's no-stress
        /// Colors[5].
        /// </summary>
        private static readonly Color[] PetColors =
        {
            Colors[0],
            Colors[1],
            Colors[2],
            Colors[3],
            Colors[5],
            Colors[6],
            Colors[7],
            Colors[8],
            Colors[9]
        };
        /// <summary>
        /// Legend text per category, range first and then stress level, split onto three lines by
        /// newline characters; the order must match UtciCategories.
        /// </summary>
        private static readonly string[] UtciLabels =
        {
            "< -40°C\nExtreme\nCold stress",
            "-40 to -27°C\nVery strong\nCold stress",
            "-27 to -13°C\nStrong\nCold stress",
            "-13 to 0°C\nModerate\nCold stress",
            "0 to 9°C\nSlight\nCold stress",
            "9 to 26°C\nNo thermal\nStress",
            "26 to 32°C\nModerate\nHeat stress",
            "32 to 38°C\nStrong\nHeat stress",
            "38 to 46°C\nVery strong\nHeat stress",
            ">= 46°C\nExtreme\nHeat stress"
        };

        /// <summary>
        /// These temperate ranges match the temperate thresholds in PetCategory, and the humid set
        /// below matches its humid thresholds.
        /// </summary>
        private static readonly string[] PetTemperateLabels =
        {
            "< 4°C\nExtreme\nCold stress",
            "4 to 8°C\nStrong\nCold stress",
            "8 to 13°C\nModerate\nCold stress",
            "13 to 18°C\nSlight\nCold stress",
            "18 to 23°C\nNo thermal\nStress",
            "23 to 29°C\nSlight\nHeat stress",
            "29 to 35°C\nModerate\nHeat stress",
            "35 to 41°C\nStrong\nHeat stress",
            "> 41°C\nExtreme\nHeat stress"
        };

        private static readonly string[] PetHumidLabels =
        {
            "< 14°C\nExtreme\nCold stress",
            "14 to 18°C\nStrong\nCold stress",
            "18 to 22°C\nModerate\nCold stress",
            "22 to 26°C\nSlight\nCold stress",
            "26 to 30°C\nNo thermal\nStress",
            "30 to 34°C\nSlight\nHeat stress",
            "34 to 38°C\nModerate\nHeat stress",
            "38 to 42°C\nStrong\nHeat stress",
            "> 42°C\nExtreme\nHeat stress"
        };

        public UtciLegendCMP() : base("UTCI/PET Legend", "UTCIPETLegend",
            "Color UTCI or PET values by the selected thermal-stress categories and create a matching legend.",
            "Eddy3D", "13 | Comfort")
        { }

        public override Guid ComponentGuid => new Guid("D37A8E42-6F19-4B83-A5C1-9E2470BD3F62");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        /// <summary>
        /// Forces the Metric input at index 10 to list access when it exists with another access,
        /// matching how RegisterInputParams creates it, then notifies Grasshopper that parameters
        /// changed. The count check skips components with fewer inputs.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            if (Params.Input.Count > 10 && Params.Input[10].Access != GH_ParamAccess.list)
            {
                Params.Input[10].Access = GH_ParamAccess.list;
                Params.OnParametersChanged();
            }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // Returns the shared icon when one is registered for this component's name;
                // otherwise one is drawn.
                Bitmap image = GUI.Eddy3DIcons.For(Name);
                if (image != null) return image;
                // Fallback 24x24 icon: ten 2-pixel-wide stripes in the UTCI colors, from x = 3 to
                // x = 22, inside a gray frame.
                var icon = new Bitmap(24, 24);
                using (Graphics g = Graphics.FromImage(icon))
                {
                    g.Clear(Color.Transparent);
                    for (int i = 0; i < Colors.Length; i++)
                        using (var brush = new SolidBrush(Colors[i])) g.FillRectangle(brush, 3 + i * 2, 4, 2, 16);
                    g.DrawRectangle(Pens.DimGray, 2, 3, 20, 17);
                    return icon;
                }
            }
        }

        /// <summary>
        /// SolveInstance reads these inputs by fixed index 0 to 10, and AddedToDocument addresses
        /// Metric as index 10. Any reordering here must be mirrored in both places.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Values", "Values", "UTCI or PET values to categorize and color.", GH_ParamAccess.list);
            pManager[0].Optional = true;
            pManager.AddPlaneParameter("Plane", "Plane", "Legend base plane.", GH_ParamAccess.item, Plane.WorldXY);
            pManager[1].Optional = true;
            pManager.AddNumberParameter("Size", "Size", "Width of each legend color block.", GH_ParamAccess.item, 2.0);
            pManager[2].Optional = true;
            pManager.AddMeshParameter("Mesh", "Mesh", "Optional mesh to color with the UTCI values. Supports one value per face or per vertex.", GH_ParamAccess.item);
            pManager[3].Optional = true;
            pManager.AddGeometryParameter("Ground Surface", "Ground", "Optional ground geometry used to place the legend at its bottom center.", GH_ParamAccess.list);
            pManager[4].Optional = true;
            pManager.AddNumberParameter("Offset", "Offset", "Distance between the bottom edge of the ground bounding box and the legend.", GH_ParamAccess.item, 5.0);
            pManager[5].Optional = true;
            pManager.AddBooleanParameter("Smooth Colors", "Smooth", "Use a continuous UTCI color ramp. Face values remain unchanged; vertex-based inputs interpolate naturally across the mesh.", GH_ParamAccess.item, true);
            pManager[6].Optional = true;
            pManager.AddNumberParameter("Circle Radius", "Radius", "Radius of each colored UTCI sensor disk.", GH_ParamAccess.item, 0.75);
            pManager[7].Optional = true;
            pManager.AddPointParameter("Sensor Points", "Points", "Optional UTCI sensor points. When their count matches UTCI, one colored disk is created per point; the Mesh face/vertex count does not need to match.", GH_ParamAccess.list);
            pManager[8].Optional = true;
            pManager.AddNumberParameter("Scale", "Scale", "Uniform scale factor for the legend bar, label spacing, and centered text.", GH_ParamAccess.item, 1.0);
            pManager[9].Optional = true;
            pManager.AddTextParameter("Metric", "Metric", "Metric Type from Thermal Comfort: UTCI, PET (Temperate), or PET (Humid).", GH_ParamAccess.list, "UTCI");
            pManager[10].Optional = true;
        }

        /// <summary>
        /// SolveInstance also writes these outputs by index. Colors and categories align with
        /// Values, and label points and labels both start with the title.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddColourParameter("Colors", "Colors", "Category color for every UTCI input value.", GH_ParamAccess.list);
            pManager.AddTextParameter("Categories", "Categories", "Thermal-stress category for every UTCI value.", GH_ParamAccess.list);
            pManager.AddMeshParameter("Legend Mesh", "LM", "Ten-color UTCI legend mesh.", GH_ParamAccess.item);
            pManager.AddPointParameter("Label Points", "LP", "Text anchors for the metric title followed by each legend block.", GH_ParamAccess.list);
            pManager.AddTextParameter("Labels", "Labels", "Metric title followed by its ranges and thermal-stress labels.", GH_ParamAccess.list);
            pManager.AddMeshParameter("UTCI Mesh", "Mesh", "Colored sensor disks for face-based UTCI data, or a colored mesh for vertex-based data.", GH_ParamAccess.item);
            pManager.AddGeometryParameter("Centered Labels", "Text", "Centered metric title and thermal-stress label text.", GH_ParamAccess.list);
        }

        /// <summary>
        /// Reads and clamps inputs, resolves the metric profile and classifies every value. It then
        /// builds the legend bar, its labels and the optional colored mesh before writing all seven
        /// outputs.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess da)
        {
            var values = new List<double>();
            da.GetDataList(0, values);

            Plane plane = Plane.WorldXY;
            da.GetData(1, ref plane);
            double rawSize = 2.0;
            da.GetData(2, ref rawSize);
            // Size, radius and scale take their absolute value with a floor of 0.001, so zero or
            // negative inputs still give visible geometry; e.g. Size -3 becomes 3 and 0 becomes
            // 0.001.
            double size = Math.Max(0.001, Math.Abs(rawSize));
            Mesh mesh = null;
            da.GetData(3, ref mesh);
            var ground = new List<GeometryBase>();
            da.GetDataList(4, ground);
            double rawOffset = 5.0;
            da.GetData(5, ref rawOffset);
            // Offset is only floored at zero, so a negative offset becomes 0 rather than being
            // mirrored.
            double offset = Math.Max(0, rawOffset);
            bool smooth = true;
            da.GetData(6, ref smooth);
            double rawRadius = 0.75;
            da.GetData(7, ref rawRadius);
            double radius = Math.Max(0.001, Math.Abs(rawRadius));
            var sensorPoints = new List<Point3d>();
            da.GetDataList(8, sensorPoints);
            double rawScale = 1.0;
            da.GetData(9, ref rawScale);
            double scale = Math.Max(0.001, Math.Abs(rawScale));
            var metrics = new List<string>();
            da.GetDataList(10, metrics);
            // The first non-blank Metric item decides the metric; an empty or all-blank list falls
            // back to UTCI.
            string metric = metrics.Find(value => !string.IsNullOrWhiteSpace(value)) ?? "UTCI";
            // Any other non-blank item that differs, ignoring case, stops the solve. So "utci"
            // beside "UTCI" is accepted, but PET (Temperate) beside PET (Humid) is an error.
            if (metrics.Exists(value => !string.IsNullOrWhiteSpace(value)
                && !value.Equals(metric, StringComparison.OrdinalIgnoreCase)))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Metric contains more than one metric type. Connect values from one Thermal Comfort metric.");
                return;
            }
            if (!TryGetProfile(metric, out LegendProfile profile))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Unsupported metric '" + metric + "'. Connect UTCI or PET Metric Type from Thermal Comfort.");
                return;
            }

            // Colors and categories get exactly one entry per input value, invalid ones included.
            // This keeps indices aligned with Values and with the mesh helpers that read
            // categoryColors by value position.
            var colors = new List<Color>(values.Count);
            var categories = new List<string>(values.Count);
            foreach (double value in values)
            {
                // NaN and infinities get the transparent InvalidColor and are never passed to the
                // profile's classifier.
                if (!double.IsFinite(value))
                {
                    colors.Add(InvalidColor);
                    categories.Add("invalid value");
                    continue;
                }
                int category = profile.Category(value);
                colors.Add(ColorForCategory(category, profile));
                categories.Add(profile.CategoryName(category));
            }

            var legend = new Mesh();
            var labelPoints = new List<Point3d>(profile.Categories.Length);
            // Layout units: each block is legendHeight wide and blockHeight tall. With Size 2 and
            // Scale 1, localHeight is 2, blocks are 4 by 2.6, and a ten-block UTCI bar spans 40.
            double localHeight = size * scale;
            double legendHeight = localHeight * 2.0;
            double blockHeight = legendHeight * 0.65;
            double legendWidth = legendHeight * profile.Categories.Length;

            // When ground geometry is available, start the bar below the ground's
            // bottom edge so that it is centered on the ground bounding box.
            BoundingBox groundBox = BoundingBox.Empty;
            // Null items are skipped. With no usable geometry the box stays invalid and the Plane
            // input is used as given.
            foreach (GeometryBase item in ground)
                if (item != null) groundBox.Union(item.GetBoundingBox(true));
            if (groundBox.IsValid)
            {
                // The anchor is the bar's lower-left corner, so the top edge sits exactly offset
                // below the ground box. For example, ground Min.Y 0, offset 5 and blockHeight 2.6
                // give anchor Y -7.6 and a top edge at -5. The new world-aligned plane at the
                // ground's lowest Z replaces the Plane input.
                Point3d anchor = new Point3d(
                    groundBox.Center.X - legendWidth * 0.5,
                    groundBox.Min.Y - offset - blockHeight,
                    groundBox.Min.Z);
                plane = new Plane(anchor, Vector3d.XAxis, Vector3d.YAxis);
            }

            // Each category becomes a separate quad with its own four vertices, laid left to right
            // along plane X from 0, so blocks share no vertices.
            for (int i = 0; i < profile.Categories.Length; i++)
            {
                double left = i * legendHeight;
                double right = left + legendHeight;
                int first = legend.Vertices.Count;
                legend.Vertices.Add(plane.PointAt(left, 0));
                legend.Vertices.Add(plane.PointAt(right, 0));
                legend.Vertices.Add(plane.PointAt(right, blockHeight));
                legend.Vertices.Add(plane.PointAt(left, blockHeight));
                legend.Faces.AddFace(first, first + 1, first + 2, first + 3);
                // All four corners get the same color, keeping each block flat instead of blended
                // with its neighbours. This indexes profile.Colors directly, relying on one color
                // per category.
                for (int vertex = 0; vertex < 4; vertex++)
                    legend.VertexColors.Add(profile.Colors[i]);
                // Label anchor at the block's horizontal center, 0.7 localHeight below the bar's
                // bottom edge.
                labelPoints.Add(plane.PointAt(left + legendHeight * 0.5, -localHeight * 0.7));
            }
            legend.Normals.ComputeNormals();
            legend.Compact();

            // One centered text anchor per colored block. Keep the reference
            // point's orientation, but center the originally oriented text box.
            var labelEntities = new List<TextEntity>(profile.Labels.Length);
            // Category label height is 0.56 localHeight, and the title uses twice that.
            double labelHeight = localHeight * 0.28 * 2.0;
            // The title sits centered over the whole bar, 0.85 localHeight above its top edge.
            Point3d titlePoint = plane.PointAt(legendWidth * 0.5, blockHeight + localHeight * 0.85);
            var titlePlane = plane;
            titlePlane.Origin = titlePoint;
            labelEntities.Add(new TextEntity
            {
                Plane = titlePlane,
                PlainText = profile.Title,
                TextHeight = labelHeight * 2.0,
                Justification = TextJustification.Center | TextJustification.Middle
            });
            // Iterates Labels but reads labelPoints by the same index, so Labels must not be
            // longer than Categories.
            for (int i = 0; i < profile.Labels.Length; i++)
            {
                var labelPlane = plane;
                labelPlane.Origin = labelPoints[i];
                labelEntities.Add(new TextEntity
                {
                    Plane = labelPlane,
                    PlainText = profile.Labels[i],
                    TextHeight = labelHeight,
                    Justification = TextJustification.Center | TextJustification.Middle
                });
            }

            da.SetDataList(0, colors);
            da.SetDataList(1, categories);
            da.SetData(2, legend);
            // Prepending the title point and title text makes Label Points and Labels match the
            // text entities index for index, with the title first.
            var allLabelPoints = new List<Point3d>(labelPoints.Count + 1) { titlePoint };
            allLabelPoints.AddRange(labelPoints);
            da.SetDataList(3, allLabelPoints);
            var allLabels = new List<string>(profile.Labels.Length + 1) { profile.Title };
            allLabels.AddRange(profile.Labels);
            da.SetDataList(4, allLabels);
            // Passing the colors computed above lets non-smooth mesh coloring reuse the category
            // colors. Any error message becomes a warning only after all outputs are set, so the
            // legend outputs still come through.
            da.SetData(5, BuildColoredMesh(mesh, sensorPoints, values, colors, smooth, radius,
                profile, out string meshError));
            da.SetDataList(6, labelEntities);
            if (meshError != null)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, meshError);
        }

        /// <summary>
        /// Finds where a category id sits in the profile and returns the color at that position;
        /// e.g. UTCI category 0 is at index 5, giving Colors[5].
        /// </summary>
        private static Color ColorForCategory(int category, LegendProfile profile)
        {
            int index = Array.IndexOf(profile.Categories, category);
            // An id not in the profile gives IndexOf -1, which is clamped to 0, so unknown
            // categories take the coldest color.
            index = Math.Max(0, Math.Min(profile.Colors.Length - 1, index));
            return profile.Colors[index];
        }

        /// <summary>
        /// Picks the coloring target in a fixed priority: sensor points whose count equals the
        /// values, then a mesh with one value per vertex, then one value per face. The vertex test
        /// runs first, so a mesh whose vertex and face counts both match is colored by vertex.
        /// </summary>
        private static Mesh BuildColoredMesh(
            Mesh source, IReadOnlyList<Point3d> sensorPoints, IReadOnlyList<double> values,
            IReadOnlyList<Color> categoryColors, bool smooth, double circleRadius,
            LegendProfile profile, out string error)
        {
            error = null;
            // No values yields no mesh and no warning.
            if (values.Count == 0) return null;
            // Matching sensor points take priority even when a Mesh is also connected, and the
            // mesh is then ignored.
            if (sensorPoints.Count == values.Count)
                return BuildPointDisks(sensorPoints, values, categoryColors, smooth, circleRadius, profile);
            if (source == null)
            {
                error = "Connect Sensor Points (one per UTCI value) or a matching Mesh.";
                return null;
            }
            // Vertex mode copies the source so the input mesh is left unchanged, then replaces all
            // its vertex colors. Invalid values keep the transparent color in both smooth and
            // category mode.
            if (values.Count == source.Vertices.Count)
            {
                Mesh colored = source.DuplicateMesh();
                colored.VertexColors.Clear();
                for (int i = 0; i < values.Count; i++)
                    colored.VertexColors.Add(smooth ? ContinuousColor(values[i], profile) : categoryColors[i]);
                return colored;
            }
            if (values.Count == source.Faces.Count)
                return BuildSensorDisks(source, values, categoryColors, smooth, circleRadius, profile);

            error = $"UTCI has {values.Count} values, but Mesh has {source.Faces.Count} faces and {source.Vertices.Count} vertices. Provide one value per face or per vertex.";
            return null;
        }

        /// <summary>
        /// Builds one flat 16-segment disk per point, parallel to the world XY plane at the point's
        /// height. Values that are not finite get no disk, so the output may hold fewer disks than
        /// points.
        /// </summary>
        private static Mesh BuildPointDisks(
            IReadOnlyList<Point3d> points, IReadOnlyList<double> values,
            IReadOnlyList<Color> categoryColors, bool smooth, double radius,
            LegendProfile profile)
        {
            var mesh = new Mesh();
            for (int i = 0; i < points.Count; i++)
            {
                if (!double.IsFinite(values[i])) continue;
                Color color = smooth ? ContinuousColor(values[i], profile) : categoryColors[i];
                int first = mesh.Vertices.Count;
                mesh.Vertices.Add(points[i]);
                mesh.VertexColors.Add(color);
                // Each disk adds a center vertex and then 16 rim vertices at 22.5 degree steps,
                // all in one color, so every disk is a single solid color.
                for (int segment = 0; segment < 16; segment++)
                {
                    double angle = Math.PI * 2.0 * segment / 16.0;
                    mesh.Vertices.Add(points[i].X + radius * Math.Cos(angle),
                        points[i].Y + radius * Math.Sin(angle), points[i].Z);
                    mesh.VertexColors.Add(color);
                }
                // Triangle fan from the center. The modulo links the last rim vertex back to the
                // first; e.g. segment 15 uses rim vertices first + 16 and first + 1.
                for (int segment = 0; segment < 16; segment++)
                    mesh.Faces.AddFace(first, first + 1 + segment, first + 1 + (segment + 1) % 16);
            }
            mesh.Normals.ComputeNormals();
            mesh.Compact();
            return mesh;
        }

        /// <summary>
        /// Same disk construction as BuildPointDisks, but each disk is centered on a mesh face and
        /// lies in the face's plane. Values are matched to faces by index, and faces with
        /// non-finite values are skipped.
        /// </summary>
        private static Mesh BuildSensorDisks(
            Mesh source, IReadOnlyList<double> values, IReadOnlyList<Color> categoryColors,
            bool smooth, double radius, LegendProfile profile)
        {
            var mesh = new Mesh();
            for (int face = 0; face < source.Faces.Count; face++)
            {
                if (!double.IsFinite(values[face])) continue;
                MeshFace faceData = source.Faces[face];
                var a = new Point3d(source.Vertices[faceData.A]);
                var b = new Point3d(source.Vertices[faceData.B]);
                var c = new Point3d(source.Vertices[faceData.C]);
                // Triangles use the centroid of their three corners, while quads average all four
                // corners through Average.
                Point3d center = faceData.IsTriangle
                    ? new Point3d((a.X + b.X + c.X) / 3, (a.Y + b.Y + c.Y) / 3, (a.Z + b.Z + c.Z) / 3)
                    : Average(a, b, c, new Point3d(source.Vertices[faceData.D]));
                // The normal comes from the first three corners only. For a degenerate face whose
                // normal cannot be unitized, the disk falls back to a plane parallel to world XY.
                Vector3d normal = Vector3d.CrossProduct(b - a, c - a);
                if (!normal.Unitize()) normal = Vector3d.ZAxis;
                var plane = new Plane(center, normal);
                Color color = smooth ? ContinuousColor(values[face], profile) : categoryColors[face];
                int first = mesh.Vertices.Count;
                mesh.Vertices.Add(center);
                mesh.VertexColors.Add(color);
                for (int segment = 0; segment < 16; segment++)
                {
                    double angle = Math.PI * 2.0 * segment / 16.0;
                    mesh.Vertices.Add(plane.PointAt(radius * Math.Cos(angle), radius * Math.Sin(angle)));
                    mesh.VertexColors.Add(color);
                }
                for (int segment = 0; segment < 16; segment++)
                    mesh.Faces.AddFace(first, first + 1 + segment, first + 1 + (segment + 1) % 16);
            }
            mesh.Normals.ComputeNormals();
            mesh.Compact();
            return mesh;
        }

        private static Point3d Average(Point3d a, Point3d b, Point3d c, Point3d d)
        {
            return new Point3d((a.X + b.X + c.X + d.X) / 4.0,
                (a.Y + b.Y + c.Y + d.Y) / 4.0, (a.Z + b.Z + c.Z + d.Z) / 4.0);
        }

        /// <summary>
        /// Smooth ramp: blends linearly between the colors of the two categories whose anchors
        /// bracket the value, and clamps to the end colors outside the anchor range.
        /// </summary>
        private static Color ContinuousColor(double value, LegendProfile profile)
        {
            double[] anchors = profile.Anchors;
            if (!double.IsFinite(value)) return InvalidColor;
            // At or below the first anchor, or at or above the last, the end colors are returned
            // unchanged.
            if (value <= anchors[0]) return ColorForCategory(profile.Categories[0], profile);
            if (value >= anchors[anchors.Length - 1])
                return ColorForCategory(profile.Categories[profile.Categories.Length - 1], profile);

            // Scans for the first anchor at or above the value; the anchor just before it starts
            // the segment to blend across.
            for (int i = 0; i < anchors.Length - 1; i++)
            {
                if (value > anchors[i + 1]) continue;
                // Example: UTCI 23 lies between anchors 17.5 and 29, so t = 5.5 / 11.5 ≈ 0.478.
                // That blends (255,255,191) toward (254,224,144), giving about (255,240,169),
                // fully opaque.
                double t = (value - anchors[i]) / (anchors[i + 1] - anchors[i]);
                Color a = ColorForCategory(profile.Categories[i], profile);
                Color b = ColorForCategory(profile.Categories[i + 1], profile);
                return Color.FromArgb((int)Math.Round(a.R + (b.R - a.R) * t),
                    (int)Math.Round(a.G + (b.G - a.G) * t), (int)Math.Round(a.B + (b.B - a.B) * t));
            }
            return ColorForCategory(profile.Categories[profile.Categories.Length - 1], profile);
        }

        /// <summary>
        /// Maps the trimmed, case-insensitive metric text to a profile: exactly "UTCI", or any text
        /// starting with "PET". For PET, text containing "Humid" selects the humid thresholds and
        /// anything else the temperate ones; all other text returns false.
        /// </summary>
        private static bool TryGetProfile(string metric, out LegendProfile profile)
        {
            string normalized = (metric ?? string.Empty).Trim();
            if (normalized.Equals("UTCI", StringComparison.OrdinalIgnoreCase))
            {
                // Interior UTCI anchors sit at the midpoints of the labeled ranges, e.g. -33.5 for
                // -40 to -27, with -50 and 50 as the ends for the open outer categories.
                profile = new LegendProfile(
                    UtciCategories,
                    UtciLabels,
                    Colors,
                    "UTCI",
                    new double[] { -50, -33.5, -20, -6.5, 4.5, 17.5, 29, 35, 42, 50 },
                    Utci.ThermalStressCategory,
                    Utci.CategoryName);
                return true;
            }
            if (normalized.StartsWith("PET", StringComparison.OrdinalIgnoreCase))
            {
                bool humid = normalized.Contains("Humid", StringComparison.OrdinalIgnoreCase);
                // The PET anchors follow the same midpoint pattern, e.g. 16 for humid 14 to 18 and
                // 6 for temperate 4 to 8, with 10 or 0 and 44 as the open ends.
                profile = humid
                    ? new LegendProfile(PetCategories, PetHumidLabels, PetColors, "PET",
                        new double[] { 10, 16, 20, 24, 28, 32, 36, 40, 44 },
                        value => PetCategory(value, true), PetCategoryName)
                    : new LegendProfile(PetCategories, PetTemperateLabels, PetColors, "PET",
                        new double[] { 0, 6, 10.5, 15.5, 20.5, 26, 32, 38, 44 },
                        value => PetCategory(value, false), PetCategoryName);
                return true;
            }
            profile = null;
            return false;
        }

        /// <summary>
        /// Returns a category from -4 to 4 by scanning the eight upper bounds from coldest. The
        /// index of the first bound the value falls under, minus 4, is the category, and a value
        /// above every bound is 4.
        /// </summary>
        private static int PetCategory(double value, bool humid)
        {
            double[] upper = humid
                ? new[] { 14.0, 18.0, 22.0, 26.0, 30.0, 34.0, 38.0, 42.0 }
                : new[] { 4.0, 8.0, 13.0, 18.0, 23.0, 29.0, 35.0, 41.0 };
            for (int i = 0; i < upper.Length; i++)
                if (value < upper[i] || (i > 3 && value <= upper[i])) return i - 4;
            return 4;
        }

        /// <summary>
        /// Lowercase names for PET category ids; ids outside -4 to 4 give "unknown".
        /// </summary>
        private static string PetCategoryName(int category)
        {
            switch (category)
            {
                case -4: return "extreme cold stress";
                case -3: return "strong cold stress";
                case -2: return "moderate cold stress";
                case -1: return "slight cold stress";
                case 0: return "no thermal stress";
                case 1: return "slight heat stress";
                case 2: return "moderate heat stress";
                case 3: return "strong heat stress";
                case 4: return "extreme heat stress";
                default: return "unknown";
            }
        }

        /// <summary>
        /// Bundles one metric's settings. Categories, Labels, Colors and Anchors are parallel
        /// arrays read by the same index throughout, so their lengths must be equal. Category maps
        /// a value to a category id, and CategoryName turns that id into text. The arrays are held
        /// by reference, so every profile and solve shares the static tables.
        /// </summary>
        private sealed class LegendProfile
        {
            public LegendProfile(int[] categories, string[] labels, Color[] colors, string title,
                double[] anchors, Func<double, int> category, Func<int, string> categoryName)
            {
                Categories = categories;
                Labels = labels;
                Colors = colors;
                Title = title;
                Anchors = anchors;
                Category = category;
                CategoryName = categoryName;
            }

            public int[] Categories { get; }
            public string[] Labels { get; }
            public Color[] Colors { get; }
            public string Title { get; }
            public double[] Anchors { get; }
            public Func<double, int> Category { get; }
            public Func<int, string> CategoryName { get; }
        }
    }
}
