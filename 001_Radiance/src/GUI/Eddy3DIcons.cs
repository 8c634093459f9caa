using System.Drawing;
using System.IO;

namespace GUI
{
    /// <summary>
    /// The shared icon set: an icon ships as the embedded resource GUI.Icons.&lt;component name&gt;.png.
    /// </summary>
    public static class Eddy3DIcons
    {
        /// <summary>The icon shipped for that component name, or null when none ships.</summary>
        public static Bitmap For(string componentName)
        {
            using Stream stream = typeof(Eddy3DIcons).Assembly.GetManifestResourceStream($"GUI.Icons.{componentName}.png");
            return stream == null ? null : new Bitmap(stream);
        }
    }
}
