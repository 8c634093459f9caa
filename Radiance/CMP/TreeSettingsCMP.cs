/*
 * Builds a canopy material for an MRT tree surface from a reflectivity, an emissivity and an
 * optional Radiance material string. Solve reads the three item inputs, clamps the reflectivity
 * into 0–1, and emits a RadMaterial wrapped in a GH_ObjectWrapper for the MRT Surface component's
 * Material input.
 */
using System;
using System.IO;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GUI;
using Radiance.CMP;
using Radiance.Properties;

namespace Radiance.CMP
{
    public class TreeSettingsCMP : GH_Component
    {
        public TreeSettingsCMP() : base("Tree Settings", "Tree", "Canopy material properties for an MRT tree surface.", "Eddy3D", "11 | MRT · Radiation") { }
        public override Guid ComponentGuid => new Guid("C3E4A5B6-7283-4940-9C5D-6E7F80A1B2C3");
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // Uses the same icon lookup as the other components: the shared set by name first,
                // then the embedded resource, else null.
                System.Drawing.Bitmap icon = Eddy3DIcons.For(this.Name);
                if (icon != null) return icon;
                byte[] bytes = Resources.Eddy_MRT_Tree_Settings;
                if (bytes == null) return null;
                // The bitmap reads from the stream for its whole life, so the stream stays open.
                MemoryStream stream = new MemoryStream(bytes);
                return new System.Drawing.Bitmap(stream);
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Reflectivity", "R", "Canopy shortwave reflectivity 0–1.", GH_ParamAccess.item, 0.2);
            pManager.AddNumberParameter("Emissivity", "E", "Canopy longwave emissivity 0–1.", GH_ParamAccess.item, 0.95);
            pManager.AddTextParameter("Radiance Material", "RadMat", "Optional custom Radiance material string for the tree canopy.", GH_ParamAccess.item, "");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Material", "Mat", "Tree/canopy material for the MRT Surface component's Material input.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            // These start from the same defaults registered on the inputs, so a failed read leaves
            // those values in place.
            double r = 0.2, e = 0.95;
            string radMat = "";
            da.GetData(0, ref r);
            da.GetData(1, ref e);
            da.GetData(2, ref radMat);
            // Only reflectance is clamped, so 1.3 becomes 1 and -0.1 becomes 0, while emissivity
            // and the material string are stored as read.
            RadMaterial m = new RadMaterial
            {
                Reflectance = Math.Max(0, Math.Min(1, r)),
                Emissivity = e,
                RadianceMaterial = radMat
            };
            da.SetData(0, new GH_ObjectWrapper(m));
        }
    }
}
