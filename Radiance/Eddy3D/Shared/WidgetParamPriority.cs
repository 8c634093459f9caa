/*
 * Registers the widget parameter proxies during Grasshopper's priority load step, then lets
 * assembly loading proceed.
 */
using Grasshopper.Kernel;

namespace Eddy3D.Shared
{
    public class WidgetParamPriority : GH_AssemblyPriority
    {
        public override GH_LoadingInstruction PriorityLoad()
        {
            GUI.WidgetParamProxies.Register();
            return GH_LoadingInstruction.Proceed;
        }
    }
}
