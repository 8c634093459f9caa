/*
 * Turns either a list of points or the face centers of a mesh into sensor probes. It then lifts
 * every probe along its own normal by the Height input. The probes are output wrapped for
 * downstream components, along with their positions for preview. Points win when both inputs carry
 * data. The Normal input is used only on the points path; probes from a mesh come from
 * RadIngest.MeshToProbes, which is called without it.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Radiance.CMP
{
    public class MrtSensorsCMP : GH_Component
    {
        public MrtSensorsCMP() : base(
            "MRT Sensors",
            "Sensors",
            "Create comfort sensor probes from a mesh (face centers) or points.",
            "Eddy3D",
            "11 | MRT · Radiation")
        { }

        public override Guid ComponentGuid => new Guid("C7B2A3D1-4E5F-4061-AB22-2D3E4F5A6B71");
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var icon = GUI.Eddy3DIcons.For(Name);
                if (icon is not null) return icon;
                var bytes = Properties.Resources.Eddy_SensorFromMesh;
                if (bytes is null) return null;
                // The bitmap reads from the stream for its whole life, so the stream stays open.
                var stream = new System.IO.MemoryStream(bytes);
                return new System.Drawing.Bitmap(stream);
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "Sensor mesh; one probe per face center.", GH_ParamAccess.item);
            pManager[0].Optional = true;
            pManager.AddPointParameter("Points", "P", "Explicit sensor points. When connected, these take priority over Mesh.", GH_ParamAccess.list);
            pManager[1].Optional = true;
            // The Normal input is not marked optional but carries a default of world Z, so an
            // unconnected input still yields ZAxis.
            pManager.AddVectorParameter("Normal", "N", "Sensor normal for point input (default world Z).", GH_ParamAccess.item, Vector3d.ZAxis);
            pManager.AddNumberParameter("Height", "Height", "Offset MRT sensors along their Normal vector. Default 1.1 m places the sensor at pedestrian body height and prevents it from being coplanar with the ground.", GH_ParamAccess.item, 1.1);
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Sensors", "S", "Sensor probes for the MRT component.", GH_ParamAccess.list);
            pManager.AddPointParameter("Points", "P", "Sensor positions (preview).", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            Mesh? mesh = null;
            da.GetData(0, ref mesh);

            var pts = new List<Point3d>();
            da.GetDataList(1, pts);

            var normal = Vector3d.ZAxis;
            da.GetData(2, ref normal);

            var height = 1.1;
            da.GetData(3, ref height);

            // Unitize returns false for a zero-length vector, which is the one Normal value
            // rejected outright. Any other vector is scaled to length 1 before it is handed to
            // PointsToProbes.
            if (!normal.Unitize())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Normal must be a non-zero vector.");
                return;
            }

            // A negative height is clamped to 0 with a warning instead of stopping the solve, so
            // the probes stay at their source positions.
            if (height < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Height cannot be negative; using 0.");
                height = 0;
            }

            List<RadProbe> probes;
            // A non-empty point list takes precedence. With no points and an absent or faceless
            // mesh, control falls through to the error branch below.
            if (pts.Count > 0)
            {
                if (mesh is not null && mesh.Faces.Count > 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        "Both Mesh and Points are connected; using Points to preserve their data order.");
                }

                probes = RadIngest.PointsToProbes(pts, normal);
            }
            else if (mesh is not null && mesh.Faces.Count > 0)
            {
                probes = RadIngest.MeshToProbes(mesh);
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Provide a sensor mesh or sensor points.");
                return;
            }

            // Each probe moves by height times its own Normal, so with a probe normal of (0,0,1)
            // and Height 1.1, a point at z = 0 ends at z = 1.1. This changes the probes in place,
            // which is why it runs before they are wrapped.
            foreach (var p in probes)
                p.Point += height * p.Normal;

            var wrapped = new List<GH_ObjectWrapper>(probes.Count);
            var preview = new List<Point3d>(probes.Count);
            foreach (var p in probes)
            {
                wrapped.Add(new GH_ObjectWrapper(p));
                // The preview point is rebuilt from the X, Y, Z of the already offset position, so
                // it shows where the sensor sits after the Height shift.
                preview.Add(new Point3d(p.Point.X, p.Point.Y, p.Point.Z));
            }
            da.SetDataList(0, wrapped);
            da.SetDataList(1, preview);
        }
    }
}
