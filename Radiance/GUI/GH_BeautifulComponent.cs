using Grasshopper.Kernel;

namespace GUI
{
    /// <summary>
    /// Base of the plug-in's components: SolveInstance hands over to <see cref="Solve"/>, and
    /// inputs may be widget params (dropdowns, toggles) that the canvas draws on the component.
    /// </summary>
    public abstract class GH_BeautifulComponent : GH_Component
    {
        protected GH_BeautifulComponent(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }

        /// <summary>True once the component asked the canvas to draw its widget params on its body.</summary>
        public bool UsesParamUI { get; private set; }

        /// <summary>Text whose width sets the component's resting width; null keeps the default.</summary>
        public virtual string MinWidthText => null;

        /// <summary>Draw the widget params on the component instead of as plain inputs.</summary>
        public void UseParamUI() => UsesParamUI = true;

        protected override void SolveInstance(IGH_DataAccess DA) => Solve(DA);

        protected virtual void Solve(IGH_DataAccess DA)
        {
        }

        protected void Error(string message) => AddRuntimeMessage(GH_RuntimeMessageLevel.Error, message);

        protected void Warning(string message) => AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);

        /// <summary>Turns the named toggle input off, so the next solve reads false; no re-solve is asked for.</summary>
        protected void ResetToggle(string inputName)
        {
            foreach (IGH_Param p in Params.Input)
                if (p is GH_ToggleParam toggle && toggle.Name == inputName)
                    toggle.Value = false;
        }
    }
}
