namespace Radiance.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Radiance.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static byte[] Eddy_MRT_System {
            get {
                object obj = ResourceManager.GetObject("Eddy_MRT_System", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Eddy_SensorFromMesh {
            get {
                object obj = ResourceManager.GetObject("Eddy_SensorFromMesh", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Eddy_MRT_Sim_Settings {
            get {
                object obj = ResourceManager.GetObject("Eddy_MRT_Sim_Settings", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Eddy_MRT_Surface_Settings {
            get {
                object obj = ResourceManager.GetObject("Eddy_MRT_Surface_Settings", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Eddy_calUTCI {
            get {
                object obj = ResourceManager.GetObject("Eddy_calUTCI", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Eddy3D_install {
            get {
                object obj = ResourceManager.GetObject("Eddy3D_install", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Eddy_MRT_Vegetation {
            get {
                object obj = ResourceManager.GetObject("Eddy_MRT_Vegetation", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Eddy_MRT_Tree_Settings {
            get {
                object obj = ResourceManager.GetObject("Eddy_MRT_Tree_Settings", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Eddy_skyExposure {
            get {
                object obj = ResourceManager.GetObject("Eddy_skyExposure", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Eddy_SurfaceTempMaterial {
            get {
                object obj = ResourceManager.GetObject("Eddy_SurfaceTempMaterial", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Eddy_SurfaceTemp {
            get {
                object obj = ResourceManager.GetObject("Eddy_SurfaceTemp", resourceCulture);
                return ((byte[])(obj));
            }
        }
    }
}
