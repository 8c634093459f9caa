/*
 * Offers the constructions known to SurfaceTempMaterialLibrary as a dropdown and outputs the
 * chosen one as a SurfaceTempAssembly wrapped in a GH_ObjectWrapper. The library names are read
 * once into a static list shared by every instance. The dropdown's display function turns five
 * known keys into readable labels and shows any other key unchanged. Solve turns the selected key
 * back into an assembly, and SurfaceTemp unwraps the wrapper before checking its type.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GUI;
using Radiance.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Radiance.CMP
{
    public class SurfaceTempMaterialCMP : GH_BeautifulComponent
    {
        // Predefined multi-layer constructions exposed to Grasshopper.
        private static readonly List<string> AssemblyNames = SurfaceTempMaterialLibrary.Names.ToList();

        public SurfaceTempMaterialCMP() : base(
            "SurfaceTemp Material",
            "STMaterial",
            "Predefined multi-layer construction (assembly) for the SurfaceTemp admittance solve.",
            "Eddy3D",
            "12 | MRT · SurfaceTemp")
        {
            UseParamUI();
        }

        public override Guid ComponentGuid => new Guid("6F1B2C3D-4E5F-4061-8A2B-3C4D5E6F7081");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon
        {
            get
            {
                // Prefers the shared icon set looked up by component name, then the embedded
                // resource, and returns null when neither exists.
                Bitmap icon = Eddy3DIcons.For(this.Name);
                if (icon != null) return icon;
                byte[] bytes = Resources.Eddy_SurfaceTempMaterial;
                if (bytes == null) return null;
                // The bitmap reads from the stream for its whole life, so the stream stays open.
                MemoryStream stream = new MemoryStream(bytes);
                return new Bitmap(stream);
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The default selection is the first library name, so the library needs at least one
            // entry when this input is registered.
            pManager.AddParameter(new GH_DropdownParam(
                AssemblyNames, "MaterialList", "MatList",
                "Predefined SurfaceTemp material.", this,
                null, AssemblyNames[0],
                null, false, null,
                s => s switch
                {
                    "concrete_ground" => "Concrete Ground",
                    "brick_ground" => "Brick Ground",
                    "grass_ground" => "Grass Ground",
                    "brick_wall" => "Brick Wall",
                    "concrete_roof" => "Concrete Roof",
                    _ => s
                },
                false, false, GH_ParamAccess.item, false, true, false));
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Material", "Mat", "SurfaceTemp material parameters for the SurfaceTemp component.", GH_ParamAccess.item);
        }

        protected override void Solve(IGH_DataAccess da)
        {
            string sel = "";
            da.GetData(0, ref sel);
            // An empty selection falls back to the same first name the dropdown uses as its
            // default.
            if (string.IsNullOrEmpty(sel)) sel = AssemblyNames[0];
            SurfaceTempAssembly assembly = SurfaceTempMaterialLibrary.Get(sel);
            da.SetData(0, new GH_ObjectWrapper(assembly));
        }
    }
}
