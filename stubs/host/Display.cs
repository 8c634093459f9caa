// Stand-in for the host's display pipeline (Rhino.Display) and the two menu types of its UI
// toolkit (System.Windows.Forms): no drawing, the pipeline records what it is asked to draw.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class DisplayMaterial
    {
        public DisplayMaterial(Color diffuse, double transparency) { Diffuse = diffuse; Transparency = transparency; }
        public Color Diffuse { get; set; }
        public double Transparency { get; set; }
        public bool IsTwoSided { get; set; }
        public Color BackDiffuse { get; set; }
        public double BackTransparency { get; set; }
    }

    public class DisplayPipeline
    {
        /// <summary>Every shaded mesh drawn, in order, with its material.</summary>
        public List<(Mesh Mesh, DisplayMaterial Material)> ShadedMeshes { get; } = new();

        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => ShadedMeshes.Add((mesh, material));
    }
}

namespace System.Windows.Forms
{
    public abstract class ToolStripItem
    {
        public string Text { get; set; }
        public string ToolTipText { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public class ToolStripSeparator : ToolStripItem { }

    public class ToolStripMenuItem : ToolStripItem
    {
        public bool Checked { get; set; }
        public event EventHandler Click;
        /// <summary>Acts as a user's click.</summary>
        public void PerformClick() { if (Enabled) Click?.Invoke(this, EventArgs.Empty); }
    }

    public class ToolStripDropDown
    {
        public List<ToolStripItem> Items { get; } = new();
    }
}
