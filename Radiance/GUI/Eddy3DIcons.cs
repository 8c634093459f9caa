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
            // The bitmap reads from the stream for its whole life, so the stream stays open.
            Stream stream = typeof(Eddy3DIcons).Assembly.GetManifestResourceStream($"GUI.Icons.{componentName}.png");
            return stream == null ? null : new Bitmap(stream);
        }
    }
}
